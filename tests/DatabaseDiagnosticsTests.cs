/*
 * Round-trips diagnostic data through Database on the test database. History points saved out of
 * order come back sorted by date, and stored runs are queried by time range and deleted by age,
 * with a dry-run mode. An imported diagnosis parameter reads back with its route binding. NewRoute
 * creates fresh unit and route rows for each test, so the tests share no ids.
 */
using Galvotra.Db;
using Galvotra.Diagnostics;
using Xunit;

namespace Galvotra.Tests;

public sealed class DatabaseDiagnosticsTests(TestDb testDb) : IClassFixture<TestDb>, IDisposable
{
    /// <summary>
    /// A fixed instant keeps run and history timestamps reproducible.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly Database db = testDb.Open();

    public void Dispose() => db.Dispose();

    /// <summary>A unit with a measure route and a diagnostic route of one item (tag "dev1.1.Rms").</summary>
    private (int Uid, int RouteId, int ItemId) NewRoute()
    {
        // Each insert uses the id returned by the one before: the unit, then the measure route and
        // its item, then the diagnosis route pointing at both, then its item with the same tag
        // address.
        var uid = testDb.Scalar<int>("INSERT INTO unit (name) VALUES ('u') RETURNING id");
        var measureRoute = testDb.Scalar<int>("INSERT INTO measure_route (uid) VALUES ($1) RETURNING id", uid);
        testDb.Exec("INSERT INTO measure_route_item (measure_route_id, tag_addr, device_id) VALUES ($1, 'dev1.1.Rms', 1)", measureRoute);
        var route = testDb.Scalar<int>(
            "INSERT INTO diagnosis_route (uid, measure_route_id, name) VALUES ($1, $2, 'r') RETURNING id", uid, measureRoute);
        var item = testDb.Scalar<int>(
            "INSERT INTO diagnosis_route_item (diagnosis_route_id, tag_addr) VALUES ($1, 'dev1.1.Rms') RETURNING id", route);
        return (uid, route, item);
    }

    [Fact]
    public void HistoryPointsAreSavedAndReadBack()
    {
        var (uid, route, item) = NewRoute();
        var state = new DiagnosticStateRecord(item, "dev1.1.Rms", ProcessorInputKind.Scalar, new UnitChannelKey(uid, 1), 2.5,
            FaultState.Medium, DiagnosticStateStatus.Calculated, T0, "over limit");
        var summary = new DiagnosticRunSummary(1, 1, 1, 1, 0, 0, 0, 0, 1, 1, 0, 0, 0, 0);
        // The later point is saved first, so the read-back order below shows sorting by date
        // rather than by insertion.
        db.SaveDiagnosticHistoryPoint(new(uid, route, T0.AddHours(1), FaultState.Medium, [state], summary, "second"));
        db.SaveDiagnosticHistoryPoint(new(uid, route, T0, FaultState.Low, [state], summary, "first"));

        // Both ends of the range are included: the points at T0 and at T0 + 1h are both returned.
        var history = db.GetDiagnosticHistory(uid, route, T0, T0.AddHours(1));

        Assert.Equal(["first", "second"], history.Select(x => x.Comment));
        Assert.Equal([FaultState.Low, FaultState.Medium], history.Select(x => x.State));
        Assert.Equal(T0, history[0].Date);
        Assert.Equal(state, history[1].States.Single());
        Assert.Equal(summary, history[1].Summary);
        // Checks the raw row: status holds the state as an integer, and the first element of the
        // states_json array carries tagAddr.
        Assert.Equal((int)FaultState.Low, testDb.Scalar<int>("""
            SELECT status FROM diagnostic_history_point WHERE uid = $1 AND diagnostic_route_id = $2 AND ts = $3 AND states_json->0->>'tagAddr' = 'dev1.1.Rms'
            """, uid, route, T0));
    }

    [Fact]
    public void RunsAreQueriedAndCleanedUpByTime()
    {
        var (uid, route, item) = NewRoute();
        // Three runs at hours 0, 1 and 2, each with one state on the route item.
        for (var hour = 0; hour < 3; hour++)
        {
            var run = testDb.Scalar<long>("""
                INSERT INTO diagnosis_run (uid, diagnosis_route_id, ts, state, comment) VALUES ($1, $2, $3, 1, 'run') RETURNING id
                """, uid, route, T0.AddHours(hour));
            testDb.Exec("""
                INSERT INTO diagnosis_state (diagnosis_run_id, route_item_id, tag_addr, input_kind, state, status)
                VALUES ($1, $2, 'dev1.1.Rms', 1, 1, 0)
                """, run, (long)item);
        }

        // The range T0 .. T0 + 2h returns hour 1 and then hour 0, newest first; the run exactly at
        // the end of the range is left out.
        var query = db.QueryDiagnosticRuns(new DiagnosticRunQuery(uid, route, T0, T0.AddHours(2)));
        Assert.Equal([T0.AddHours(1), T0], query.Runs.Select(x => x.Date));
        Assert.Equal("dev1.1.Rms", query.Runs[0].States.Single().TagAddr);

        // Older than T0 + 2h matches the runs at hours 0 and 1 and their two states; the dry run
        // counts them but deletes nothing.
        var dryRun = db.CleanupDiagnosticRuns(new DiagnosticRunCleanupQuery(uid, route, OlderThan: T0.AddHours(2), DryRun: true));
        Assert.Equal((2L, 2L, 0L), (dryRun.MatchedRuns, dryRun.MatchedStates, dryRun.DeletedRuns));
        var cleanup = db.CleanupDiagnosticRuns(new DiagnosticRunCleanupQuery(uid, route, OlderThan: T0.AddHours(2)));
        Assert.Equal((2L, 2L), (cleanup.DeletedRuns, cleanup.DeletedStates));

        // Only the run at hour 2 remains after the cleanup.
        Assert.Equal([T0.AddHours(2)], db.GetDiagnosticRuns(uid, route, T0, T0.AddDays(1)).Select(x => x.Date));
    }

    [Fact]
    public void ParameterImportBatchIsSavedAndReadBack()
    {
        var (uid, route, item) = NewRoute();
        var processor = new ProcessorRecord("RMS 10-1000", "ch1", 2, false, false, "7.1", "1.8", null, "x*2", "rms",
            null, null, null, LegacyProcFlags.None, LegacyProcScheme.User, 0, 0);
        var parameter = new DiagnosisParameterRecord(7, "Vibration RMS", DiagnosisParameterKind.Rms, null, null, 1,
            1.8, 7.1, null, null, 1, true, false, processor, []);

        // Saves one parameter, id 7, and one binding of it to the route and its item.
        var saved = db.SaveDiagnosisParameters(new(uid, [parameter], [new(7, route, item)]));

        Assert.Equal(new DiagnosisParameterImportResult(1, 1), saved);
        var read = Assert.Single(db.GetDiagnosisParameters(uid, route));
        // Reading back fills DiagnosticRouteId, RouteItemId and SourceTagAddr from the binding and
        // the item's tag address. SubParameters are copied from the original, so the record
        // equality does not depend on them.
        Assert.Equal(parameter with { DiagnosticRouteId = route, RouteItemId = item, SourceTagAddr = "dev1.1.Rms" },
            read with { SubParameters = parameter.SubParameters });
        var diagnosticRoute = db.GetDiagnosticRoute(route)!;
        Assert.Equal(item, diagnosticRoute.Items.Single().Id);
        Assert.Equal(1, diagnosticRoute.MeasureRoute!.Items.Single().DeviceId);
    }
}
