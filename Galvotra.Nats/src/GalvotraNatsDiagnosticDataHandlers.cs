/*
 * Registers four NATS read handlers over a hub data source: diagnostic routes, measure routes,
 * archive records and measurement samples. Each handler decodes its filter, builds the result
 * through a private loader or a direct data-source call, and replies. On any exception it logs the
 * error and replies with the exception message instead. The route loaders look up each distinct id
 * one at a time and drop missing routes or routes of another unit. The archive loader queries each
 * channel, can filter the rows by quality, and merges them newest first.
 */
using Microsoft.Extensions.Logging;
using Galvotra.Diagnostics;
using Galvotra.Tags;
namespace Galvotra.Nats {

    public static class GalvotraNatsDiagnosticDataHandlers {
        static readonly ILogger logger = AppConfig.GetLogger(nameof(GalvotraNatsDiagnosticDataHandlers));

        /// <summary>
        /// Both arguments are checked before any subscription, so a null argument leaves no handler
        /// registered.
        /// </summary>
        public static void RegisterDiagnosticDataHandlers(this GalvotraNats nats, IHubDataSource dataSource) {
            if (nats is null)
                throw new ArgumentNullException(nameof(nats));
            if (dataSource is null)
                throw new ArgumentNullException(nameof(dataSource));

            nats.ListenOn<DiagnosticRouteFilter>("getDiagnosticRoutes", (nr) => {
                try {
                    var result = LoadDiagnosticRoutes(dataSource, nr.Request);
                    nr.Bouncer?.Reply(result, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to load diagnostic routes through NATS");
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            nats.ListenOn<MeasureRouteFilter>("getMeasureRoutes", (nr) => {
                try {
                    var result = LoadMeasureRoutes(dataSource, nr.Request);
                    nr.Bouncer?.Reply(result, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to load measure routes through NATS");
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            nats.ListenOn<ArchiveFilter>("getArchive", (nr) => {
                try {
                    var result = LoadArchive(dataSource, nr.Request);
                    nr.Bouncer?.Reply(result, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to load archive records through NATS");
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });

            nats.ListenOn<MeasurementSamplesFilter>("getMeasurementSamples", (nr) => {
                try {
                    var filter = nr.Request;
                    // All filter fields pass through unchanged; unlike getArchive, nothing here
                    // checks that From and Till are present.
                    var result = dataSource.GetMeasurementSamples(filter.Uid, filter.UnitChannelNo, filter.From, filter.Till, filter.AcsType, filter.Limit);
                    nr.Bouncer?.Reply(result, 100);
                } catch (Exception ex) {
                    logger.LogError(ex, "Failed to load measurement samples through NATS");
                    nr.Bouncer?.ReplyError(ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns routes for the requested ids in first-seen order. A null id list gives an empty
        /// result, a duplicate id is looked up once and an id with no route is skipped. When Uid is
        /// set, routes of other units are dropped. Example: Ids [5, 5, 7] with Uid 2, where route 7
        /// belongs to unit 3, returns only route 5.
        /// </summary>
        private static IReadOnlyList<DiagnosticRouteRecord> LoadDiagnosticRoutes(IHubDataSource dataSource, DiagnosticRouteFilter filter) {
            if (filter.Ids is null)
                return Array.Empty<DiagnosticRouteRecord>();

            var result = new List<DiagnosticRouteRecord>();
            foreach (var id in filter.Ids.Distinct()) {
                var route = dataSource.GetDiagnosticRoute(id);
                if (route is null)
                    continue;
                if (filter.Uid.HasValue && route.Uid != filter.Uid.Value)
                    continue;
                result.Add(route);
            }
            return result;
        }

        /// <summary>
        /// Follows the same rules as LoadDiagnosticRoutes, applied to measure routes through
        /// GetMeasureRoute.
        /// </summary>
        private static IReadOnlyList<MeasureRouteRecord> LoadMeasureRoutes(IHubDataSource dataSource, MeasureRouteFilter filter) {
            if (filter.Ids is null)
                return Array.Empty<MeasureRouteRecord>();

            var result = new List<MeasureRouteRecord>();
            foreach (var id in filter.Ids.Distinct()) {
                var route = dataSource.GetMeasureRoute(id);
                if (route is null)
                    continue;
                if (filter.Uid.HasValue && route.Uid != filter.Uid.Value)
                    continue;
                result.Add(route);
            }
            return result;
        }

        private static IReadOnlyList<ArchiveRecord> LoadArchive(IHubDataSource dataSource, ArchiveFilter filter) {
            // A missing bound throws, so the handler sends this message as an error reply rather
            // than an empty list.
            if (!filter.From.HasValue || !filter.Till.HasValue)
                throw new InvalidOperationException("Archive filter must include both From and Till.");
            // Null or empty channel numbers mean no data-source calls and an empty reply.
            if (filter.UnitChannelNos is null || filter.UnitChannelNos.Length == 0)
                return Array.Empty<ArchiveRecord>();

            var result = new List<ArchiveRecord>();
            foreach (var unitChannelNo in filter.UnitChannelNos.Distinct()) {
                // Limit is applied to each channel call, not to the merged list, so the total
                // number of rows can exceed it.
                var unitResult = dataSource.GetArchive(filter.Uid, unitChannelNo, filter.From.Value, filter.Till.Value, null, filter.Limit);
                if (filter.Statuses is not null) {
                    // A status comes over JSON as its DA word only (UaStatus reads back as its base quality): rows are kept by its quality.
                    var qualities = filter.Statuses.Select(x => TagQuality.FromDa(x.DaStatus)).ToHashSet();
                    // Each row's numeric quality is mapped through FromUa and kept only if it is
                    // in the requested set. An empty Statuses array therefore removes every row,
                    // while a null one keeps all rows.
                    unitResult = unitResult.Where(x => qualities.Contains(TagQuality.FromUa((uint)x.Quality))).ToList();
                }
                result.AddRange(unitResult);
            }
            // Rows from all channels are merged and sorted by timestamp, newest first, so the
            // order of channels in the request does not affect the order of the output.
            return result.OrderByDescending(x => x.Ts).ToList();
        }
    }
}
