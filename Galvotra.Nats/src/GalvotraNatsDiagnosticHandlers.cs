/*
 * Registers every diagnostic NATS handler from one hub data source. The data handlers are always
 * registered. The diagnosis parameter handlers are added when the source implements that
 * interface, and the history handlers when a history source is passed or the hub source implements
 * it.
 */
using Galvotra.Diagnostics;

namespace Galvotra.Nats {

    public static class GalvotraNatsDiagnosticHandlers {
        public static void RegisterDiagnosticHandlers(this GalvotraNats nats, IHubDataSource dataSource, IDiagnosticHistoryDataSource? historyDataSource = null) {
            if (nats is null)
                throw new ArgumentNullException(nameof(nats));
            if (dataSource is null)
                throw new ArgumentNullException(nameof(dataSource));

            GalvotraNatsDiagnosticDataHandlers.RegisterDiagnosticDataHandlers(nats, dataSource);
            if (dataSource is IDiagnosisParameterDataSource diagnosisParameterDataSource)
                GalvotraNatsDiagnosisParameterHandlers.RegisterDiagnosisParameterHandlers(nats, diagnosisParameterDataSource, dataSource as IDiagnosisParameterImportDataSource);

            historyDataSource ??= dataSource as IDiagnosticHistoryDataSource;
            if (historyDataSource is not null)
                GalvotraNatsDiagnosticHistoryHandlers.RegisterDiagnosticHistoryHandlers(nats, historyDataSource);
        }
    }
}
