/*
 * Registers NATS request handlers that read diagnosis parameters and, when an import source
 * exists, save imported batches. Each handler takes the decoded request, calls the data source and
 * replies with the result. On any exception it logs the error and sends the exception message back
 * as an error reply. The read subject is always subscribed. The write subject is subscribed only
 * if an import source is passed or the read source also implements the import interface.
 */
namespace Galvotra.Nats
{
    using Microsoft.Extensions.Logging;
    using Galvotra.Diagnostics;
    using System;

    /// <summary>
    /// Diagnosis parameter NATS handler registration
    /// </summary>
    public static class GalvotraNatsDiagnosisParameterHandlers
    {
        /// <summary>
        /// Logger for diagnosis parameter handlers
        /// </summary>
        static readonly ILogger logger = AppConfig.GetLogger(nameof(GalvotraNatsDiagnosisParameterHandlers));

        /// <summary>
        /// Register diagnosis parameter handlers
        /// </summary>
        /// <param name="nats">NATS connector</param>
        /// <param name="dataSource">Diagnosis parameter data source</param>
        /// <param name="importDataSource">Diagnosis parameter import data source; inferred from dataSource when not given</param>
        public static void RegisterDiagnosisParameterHandlers(this GalvotraNats nats, IDiagnosisParameterDataSource dataSource, IDiagnosisParameterImportDataSource? importDataSource = null)
        {
            ArgumentNullException.ThrowIfNull(nats);
            ArgumentNullException.ThrowIfNull(dataSource);

            // Only the filter's Uid and DiagnosticRouteId reach the data source; no other filter
            // field is read here.
            nats.ListenOn<DiagnosisParameterFilter>("getDiagnosisParameters", nr =>
            {
                try
                {
                    var filter = nr.Request;
                    var result = dataSource.GetDiagnosisParameters(filter.Uid, filter.DiagnosticRouteId);

                    // Bouncer may be null, in which case the result is still computed but no reply
                    // is sent.
                    nr.Bouncer?.Reply(result, 100);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to load diagnosis parameters through NATS");
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            // An import source passed in explicitly wins; otherwise the read source is reused if
            // it also implements the import interface.
            importDataSource ??= dataSource as IDiagnosisParameterImportDataSource;
            // Without an import source the method returns here, so putDiagnosisParameters is never
            // subscribed by this class.
            if (importDataSource is null) return;

            nats.ListenOn<DiagnosisParameterImportBatch>("putDiagnosisParameters", nr =>
            {
                try
                {
                    var result = importDataSource.SaveDiagnosisParameters(nr.Request);
                    nr.Bouncer?.Reply(result, 100);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to import diagnosis parameters through NATS for unit #{uid}", nr.Request.Uid);
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });
        }
    }
}
