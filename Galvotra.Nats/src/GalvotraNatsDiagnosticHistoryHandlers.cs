/*
 * Registers NATS handlers that save and read diagnostic history, and that list, query and clean up
 * runs when the history source supports them. The two history subjects are always subscribed. Each
 * run subject is added only if the same source object implements the matching interface, checked
 * by type tests at registration. Every handler replies with the data-source result. On failure it
 * logs the unit and route ids and sends the exception message as an error reply.
 */
using Microsoft.Extensions.Logging;
using Galvotra.Diagnostics;

namespace Galvotra.Nats {
    public static class GalvotraNatsDiagnosticHistoryHandlers {
        static readonly ILogger logger = AppConfig.GetLogger(nameof(GalvotraNatsDiagnosticHistoryHandlers));

        public static void RegisterDiagnosticHistoryHandlers(this GalvotraNats nats, IDiagnosticHistoryDataSource historyDataSource) {
            if (nats is null)
                throw new ArgumentNullException(nameof(nats));
            if (historyDataSource is null)
                throw new ArgumentNullException(nameof(historyDataSource));

            // Saving a point yields no result of its own, so success is acknowledged with a small
            // object whose ok field is true.
            nats.ListenOn<DiagnosticHistoryPoint>("putDiagnosticHistory", (nr) => {
                try {
                    historyDataSource.SaveDiagnosticHistoryPoint(nr.Request);
                    nr.Bouncer?.Reply(new { ok = true }, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to save diagnostic history point for unit #{uid}, diagnostic route #{routeId}",
                        nr.Request.Uid, nr.Request.DiagnosticRouteId);
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            nats.ListenOn<DiagnosticHistoryRequestFilter>("getDiagnosticHistory", (nr) => {
                try {
                    var filter = nr.Request;
                    // This handler does no check of its own on From and Till; they go to the data
                    // source as received.
                    var result = historyDataSource.GetDiagnosticHistory(filter.Uid, filter.DiagnosticRouteId, filter.From, filter.Till);
                    nr.Bouncer?.Reply(result, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to load diagnostic history for unit #{uid}, diagnostic route #{routeId}",
                        nr.Request.Uid, nr.Request.DiagnosticRouteId);
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            // These type tests run once, at registration, and are independent of each other, so
            // any subset of the three run subjects may end up subscribed.
            if (historyDataSource is IDiagnosticRunDataSource runDataSource) {
                nats.ListenOn<DiagnosticRunRequestFilter>("getDiagnosticRuns", (nr) => {
                    try {
                        var filter = nr.Request;
                        var result = runDataSource.GetDiagnosticRuns(filter.Uid, filter.DiagnosticRouteId, filter.From, filter.Till);
                        nr.Bouncer?.Reply(result, 100);
                    } catch (Exception ex) {
                        logger.LogError(ex, "Failed to load diagnostic runs for unit #{uid}, diagnostic route #{routeId}",
                            nr.Request.Uid, nr.Request.DiagnosticRouteId);
                        nr.Bouncer?.ReplyError(ex.Message);
                    }
                });
            }

            if (historyDataSource is IDiagnosticRunQueryDataSource runQueryDataSource) {
                // Unlike getDiagnosticRuns, the whole query object goes to the data source rather
                // than selected fields.
                nats.ListenOn<DiagnosticRunQuery>("queryDiagnosticRuns", (nr) => {
                    try {
                        var result = runQueryDataSource.QueryDiagnosticRuns(nr.Request);
                        nr.Bouncer?.Reply(result, 100);
                    } catch (Exception ex) {
                        logger.LogError(ex, "Failed to query diagnostic runs for unit #{uid}, diagnostic route #{routeId}",
                            nr.Request.Uid, nr.Request.DiagnosticRouteId);
                        nr.Bouncer?.ReplyError(ex.Message);
                    }
                });
            }

            if (historyDataSource is IDiagnosticRunCleanupDataSource runCleanupDataSource) {
                // Cleanup replies with whatever the data source returns; a failure is logged with
                // the query's unit and route ids.
                nats.ListenOn<DiagnosticRunCleanupQuery>("cleanupDiagnosticRuns", (nr) => {
                    try {
                        var result = runCleanupDataSource.CleanupDiagnosticRuns(nr.Request);
                        nr.Bouncer?.Reply(result, 100);
                    } catch (Exception ex) {
                        logger.LogError(ex, "Failed to cleanup diagnostic runs for unit #{uid}, diagnostic route #{routeId}",
                            nr.Request.Uid, nr.Request.DiagnosticRouteId);
                        nr.Bouncer?.ReplyError(ex.Message);
                    }
                });
            }
        }
    }
}
