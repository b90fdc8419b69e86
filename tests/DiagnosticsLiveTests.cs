/*
 * Drives the import tool end to end against live data sources, one process per command.
 * DiagnosticsLiveDbTests uses a PostgreSQL test database, and DiagnosticsLiveNatsTests uses a NATS
 * server with the API server process. The shared base builds the synthetic fixture in a temporary
 * folder, adds the source's connection options only to commands that need them, and reads each
 * --out file as JSON. Both tests diagnose known values, check the states, then query the stored
 * runs, clean up old ones and analyse the outputs; the NATS test also asks for prognoses.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

/// <summary>
/// GalvotraDiesImport on live data sources, each command as its own process: the synthetic legacy fixture
/// (unit 9001, route 7001; parameter 101 is a scalar on "Unit 9001 Ch 1", limits 1..10, parameters 102/103 a
/// spectrum and a signal) with its values put into PostgreSQL, or into the API server stand-in over NATS.
/// </summary>
public abstract class DiagnosticsLiveTestBase : IDisposable
{
    protected const string Uid = "9001", Route = "7001";
    protected readonly string dir = Directory.CreateTempSubdirectory("dies-live-").FullName;

    protected string PathOf(string name) => Path.Combine(dir, name);

    protected JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(PathOf(name)))!;

    /// <summary>
    /// Connection options for the data source; empty here and overridden by each subclass.
    /// </summary>
    protected virtual string[] SourceOptions => [];

    /// <summary>The command with the data source options; its --out file when it has one.</summary>
    protected (int ExitCode, string Error) Run(params string[] args)
    {
        // Options are appended only to commands ending in -db or -nats or starting with smoke.
        var (exitCode, output, error) = DiesTool.RunProcess([.. args.Concat(args[0].EndsWith("-db") || args[0].EndsWith("-nats") || args[0].StartsWith("smoke") ? SourceOptions : [])]);
        // Standard output and error are joined, so an assertion message shows everything the
        // command printed.
        return (exitCode, output + error);
    }

    protected JsonNode RunToJson(string outName, params string[] args)
    {
        var (exitCode, error) = Run([.. args, "--out", PathOf(outName)]);
        Assert.True(exitCode == 0, error);
        return Read(outName);
    }

    protected void MakeFixture(params string[] args)
        => Assert.Equal(0, DiesImport.Program.Run(["make-diagnose-smoke-fixture", "--out-dir", dir, .. args], new StringWriter(), new StringWriter()));

    protected static JsonNode State(JsonNode result, int parameterId)
        => result["states"]!.AsArray().Single(x => (int?)x!["diagnosisParameterId"] == parameterId)!;

    /// <summary>
    /// Removes the temporary folder; the NATS subclass stops its processes first.
    /// </summary>
    public virtual void Dispose() => Directory.Delete(dir, recursive: true);
}

public sealed class DiagnosticsLiveDbTests(TestDb testDb) : DiagnosticsLiveTestBase, IClassFixture<TestDb>
{
    protected override string[] SourceOptions => ["--config", Path.Combine(AppContext.BaseDirectory, "galvotra.ini"),
        "--address", TestDb.Host, "--dbname", testDb.Name, "--login", TestDb.Login, "--password", TestDb.Password];

    [Fact]
    public void DiagnosisOfStoredDataIsStoredQueriedAndCleanedUp()
    {
        testDb.Open().Dispose();
        MakeFixture();
        var input = Read("synthetic-diagnostic-inputs.json");
        testDb.Exec("INSERT INTO unit (id, name) VALUES (9001, 'u')");
        var measureRoute = testDb.Scalar<int>("INSERT INTO measure_route (uid) VALUES (9001) RETURNING id");
        testDb.Exec("INSERT INTO diagnosis_route (id, uid, measure_route_id, name) VALUES (7001, 9001, $1, 'r')", measureRoute);
        // Route items 11, 12 and 13 on the three channel addresses the fixture parameters use.
        foreach (var (item, addr) in new[] { (11, "Unit 9001 Ch 1"), (12, "Unit 9001 Ch 2"), (13, "Unit 9001 Ch 3") })
            testDb.Exec("INSERT INTO diagnosis_route_item (id, diagnosis_route_id, tag_addr) VALUES ($1, 7001, $2)", item, addr);
        // Parameter 101's value comes from a script over its legacy variables (x * 2 / 2), which are stored with it.
        var export = Read("synthetic-legacy-export.json");
        // With k = 2 the script x * k / 2 returns x unchanged, so parameter 101 takes the channel
        // reading 25 as its value.
        export["parameters"]![0]!["legacyVariables"] = new JsonObject { ["k"] = 2 };
        export["parameters"]![0]!["processor"]!["mainDPScript"] = "x * k / 2";
        File.WriteAllText(PathOf("synthetic-legacy-export.json"), export.ToJsonString());
        Assert.Equal(0, Run("import-db", "--file", PathOf("synthetic-legacy-export.json")).ExitCode);

        // The day of the fixture: channel 1 reads 25 (2.5 times its limit), channels 2 and 3 hold the fixture's
        // spectrum and signal; the day before holds nothing.
        var day = DateTimeOffset.Parse((string)input["date"]!);
        // One reading of channel 1, one hour into the fixture's day, stored as the text '25'.
        testDb.Exec("INSERT INTO archive (uid, \"unitChannelNo\", ts, value, quality) VALUES (9001, 1, $1, '25', 0)", day.AddHours(1));
        // The fixture's spectrum goes in with acs type 1 and mode 1, its signal with acs type 0
        // and the SigImpluse mode. $1 fills both channel columns with the sample's channel number.
        foreach (var (kind, acsType, mode) in new[] { ("spectra", 1, 1), ("signals", 0, (int)AcsMode.SigImpluse) })
        {
            var samples = input[kind]![0]!;
            testDb.Exec("""
                INSERT INTO "measurementSamples" ("measurementId", uid, "unitChannelNo", "deviceId", "deviceChannelNo", "usedDeviceProfileId",
                    ts, duration, "acsType", "acsMode", "acsId", "upperFreq", "filterFreq", "avgCount", "spectrumVariant", samples)
                VALUES (0, 9001, $1, 0, $1, 0, $2, '1 second', $3, $4, 0, $5, 0, 1, 'Undefined', $6)
                """, (int)samples["channelNo"]!, day.AddHours(1), (short)acsType, mode, (int)samples["upperFreq"]!,
                samples["samples"]!.AsArray().Select(x => (float)x!).ToArray());
        }

        // Diagnosing twelve hours after the day's start picks up the readings stored one hour
        // after it.
        var run = RunToJson("run.json", "diagnose-db", "--uid", Uid, "--route", Route, "--date", day.AddHours(12).ToString("O"));
        Assert.True((bool)run["stored"]!);
        Assert.Equal("Medium", (string)run["result"]!["state"]!);
        // 25 is 2.5 times the upper limit of 10, which gives Medium; the run's overall state is
        // Medium as well.
        Assert.Equal(("Calculated", "Medium", 25.0), ((string)State(run["result"]!, 101)["status"]!, (string)State(run["result"]!, 101)["state"]!, (double)State(run["result"]!, 101)["value"]!));

        // The offline diagnosis of the same values gives the same states.
        input["scalars"]![0]!["value"] = 25;
        File.WriteAllText(PathOf("input-25.json"), input.ToJsonString());
        var offline = RunToJson("offline.json", "diagnose-file", "--file", PathOf("synthetic-legacy-export.json"), "--input", PathOf("input-25.json"));
        // States are compared as JSON text, field by field, for all three parameters.
        foreach (var id in new[] { 101, 102, 103 })
            foreach (var field in new[] { "status", "state", "value" })
                Assert.Equal(State(offline["result"]!, id)[field]!.ToJsonString(), State(run["result"]!, id)[field]!.ToJsonString());

        // Twelve hours before the day nothing is stored, so parameter 101 reports MissingData.
        var before = RunToJson("before.json", "diagnose-db", "--uid", Uid, "--route", Route, "--date", day.AddHours(-12).ToString("O"));
        Assert.Equal("MissingData", (string)State(before["result"]!, 101)["status"]!);
        // A run with --no-store and no date adds no stored run, so the query below lists two runs.
        Assert.Equal(0, Run("diagnose-db", "--uid", Uid, "--route", Route, "--no-store", "true", "--out", PathOf("unstored.json")).ExitCode);

        var query = RunToJson("query.json", "query-runs-db", "--uid", Uid, "--route", Route);
        // The run twelve hours after the day's start comes first, then the MissingData run with
        // state None.
        Assert.Equal(["Medium", "None"], query["runs"]!.AsArray().Select(x => (string)x!["state"]!));
        Assert.Equal(3, query["runs"]![0]!["states"]!.AsArray().Count);

        // Older than the day's start matches only the earlier run; its three trace items, one per
        // parameter, are deleted with it.
        var cleanup = RunToJson("cleanup.json", "cleanup-runs-db", "--uid", Uid, "--route", Route, "--older-than", day.ToString("O"));
        Assert.Equal((1, 1, 3), ((int)cleanup["matchedRuns"]!, (int)cleanup["deletedRuns"]!, (int)cleanup["deletedTraceItems"]!));
        query = RunToJson("query2.json", "query-runs-db", "--uid", Uid, "--route", Route);
        Assert.Equal([day.AddHours(12)], query["runs"]!.AsArray().Select(x => DateTimeOffset.Parse((string)x!["date"]!)));

        // Analyses the diagnose-db output and writes a Markdown summary; all three states count as
        // calculated.
        var analysis = RunToJson("analysis.json", "analyze-datasource-diagnosis-result", "--file", PathOf("run.json"), "--markdown", PathOf("analysis.md"));
        Assert.Equal(3, (int)analysis["stateCalculatedCount"]!);
        Assert.True(File.Exists(PathOf("analysis.md")));
        // Each stored run is read back with its calculation trace.
        var queryAnalysis = RunToJson("query-analysis.json", "analyze-run-query-result", "--file", PathOf("query.json"));
        Assert.DoesNotContain(queryAnalysis["issues"]!.AsArray(), x => (string)x!["code"]! == "maintenance.query.traceMissing");
        Assert.Equal(0, Run("analyze-run-cleanup-result", "--file", PathOf("cleanup.json"), "--out", PathOf("cleanup-analysis.json")).ExitCode);
    }
}

public sealed class DiagnosticsLiveNatsTests : DiagnosticsLiveTestBase
{
    /// <summary>
    /// The started processes, stopped in reverse order by Dispose.
    /// </summary>
    readonly List<Process> processes = [];
    readonly string url;

    protected override string[] SourceOptions => ["--server", url];

    /// <summary>nats-server on a free port and the API server stand-in on a store with route 7001 and channel 1 readings
    /// of 4.2, 15 and 25 on 1, 5 and 9 January 2026.</summary>
    public DiagnosticsLiveNatsTests()
    {
        var port = FreePort();
        url = $"nats://127.0.0.1:{port}";
        // nats-server listens on the loopback address only; its standard error is redirected
        // rather than inherited.
        processes.Add(Process.Start(new ProcessStartInfo("nats-server", ["-a", "127.0.0.1", "-p", port.ToString()]) { RedirectStandardError = true })!);
        // Polls every 50 ms, for up to 10 seconds, until the server accepts a TCP connection. If
        // it never does, the loop just ends and later steps fail.
        for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; Thread.Sleep(50))
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; } catch (SocketException) { }
        }
        // The store holds route 7001 with item 11 on channel 1, and three channel 1 readings four
        // days apart: 4.2, 15 and 25.
        File.WriteAllText(PathOf("store.json"), """
            {"diagnosticRoutes":[{"id":7001,"uid":9001,"measureRouteId":0,"name":"r","items":[{"id":11,"tagAddr":"Unit 9001 Ch 1"}]}],
             "archive":[{"id":1,"uid":9001,"unitChannelNo":1,"ts":"2026-01-01T01:00:00Z","value":"4.2","quality":0},
                        {"id":2,"uid":9001,"unitChannelNo":1,"ts":"2026-01-05T01:00:00Z","value":"15","quality":0},
                        {"id":3,"uid":9001,"unitChannelNo":1,"ts":"2026-01-09T01:00:00Z","value":"25","quality":0}]}
            """);
        var api = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Galvotra.ApiServer.dll"), PathOf("store.json"), "--nats", url])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        processes.Add(api);
        var line = api.StandardError.ReadLineAsync();
        // Waits up to 15 seconds for the first standard error line and requires it to contain "
        // serving " before any test uses the server.
        Assert.True(line.Wait(15_000) && line.Result!.Contains(" serving "), line.Result);
        // Keeps draining standard error so the API server does not block once the pipe buffer
        // fills.
        _ = api.StandardError.ReadToEndAsync();
    }

    [Fact]
    public void DiagnosisAndPrognosisRequestsAreAnsweredOverNats()
    {
        // Spectrum and signal parameters are left out of the fixture; the store holds readings for
        // channel 1 only.
        MakeFixture("--include-spectrum", "false", "--include-signal", "false");
        Assert.Equal(0, Run("import-nats", "--file", PathOf("synthetic-legacy-export.json"), "--server", url).ExitCode);
        var smoke = Run("smoke-nats-diagnostics", "--out", PathOf("smoke.json"), "--markdown", PathOf("smoke.md"));
        Assert.True(smoke.ExitCode == 0, smoke.Error);

        var first = RunToJson("d1.json", "request-diagnosis-nats", "--uid", Uid, "--route", Route, "--date", "2026-01-01T12:00:00Z");
        // 4.2 lies within the limits 1..10, giving the state None with the reading as the value.
        Assert.Equal(("None", 4.2), ((string)first["state"]!, (double)State(first, 101)["value"]!));
        var second = RunToJson("d2.json", "request-diagnosis-nats", "--uid", Uid, "--route", Route, "--date", "2026-01-05T12:00:00Z");
        // 15 is 1.5 times the upper limit, giving Low; 25 then gives Medium, and diagnose-nats
        // stores that run.
        Assert.Equal("Low", (string)second["state"]!);
        var third = RunToJson("d3.json", "diagnose-nats", "--uid", Uid, "--route", Route, "--date", "2026-01-09T12:00:00Z");
        Assert.Equal(("Medium", true), ((string)third["result"]!["state"]!, (bool)third["stored"]!));

        // Severity 0, 1.5, 2.5 on days 0, 4, 8 rise by 0.3125 a day: High (3) on day 10, above 3.8 on day 12.
        var byDate = RunToJson("p-date.json", "request-prognosis-date-nats", "--uid", Uid, "--route", Route, "--prognosis-date", "2026-01-13T00:00:00Z");
        var prognosis = byDate["prognosis"]!;
        // The three diagnoses above form the history; the slope equals (2.5 - 0) / 8 days =
        // 0.3125.
        Assert.Equal(("High", 3), ((string)prognosis["state"]!, (int)prognosis["historyCount"]!));
        Assert.Equal(0.3125, (double)prognosis["slopePerDay"]!, 6);
        // Asks instead when High is reached; the answer is midnight UTC ten days after the first
        // reading's day.
        var byState = RunToJson("p-state.json", "request-prognosis-state-nats", "--uid", Uid, "--route", Route, "--state", "High");
        Assert.Equal(new DateTimeOffset(2026, 1, 11, 0, 0, 0, TimeSpan.Zero), DateTimeOffset.Parse((string)byState["date"]!));
        Assert.Equal(0, Run("analyze-prognosis-result", "--file", PathOf("p-state.json"), "--markdown", PathOf("p-state.md")).ExitCode);
        Assert.True(File.Exists(PathOf("p-state.md")));

        var query = RunToJson("query.json", "query-runs-nats", "--uid", Uid, "--route", Route);
        // Runs are listed newest first: Medium, Low, None.
        Assert.Equal(["Medium", "Low", "None"], query["runs"]!.AsArray().Select(x => (string)x!["state"]!));
        // The cut-off falls between the runs of the first and second readings, so only the first
        // run is deleted.
        var cleanup = RunToJson("cleanup.json", "cleanup-runs-nats", "--uid", Uid, "--route", Route, "--older-than", "2026-01-05T00:00:00Z");
        Assert.Equal(1, (int)cleanup["deletedRuns"]!);
        query = RunToJson("query2.json", "query-runs-nats", "--uid", Uid, "--route", Route);
        Assert.Equal(["Medium", "Low"], query["runs"]!.AsArray().Select(x => (string)x!["state"]!));
    }

    [Fact]
    public async Task TheToolTakesNotTheNodeGuidOfItsConfigOnNats()
    {
        var hub = Guid.NewGuid();
        // A random node guid, written into a config file that is handed to the tool.
        File.WriteAllText(PathOf("hub.ini"), $"[local]\nnode_guid = {hub}\n");
        await using var conn = new NATS.Client.Core.NatsConnection(new NATS.Client.Core.NatsOpts { Url = url });
        // Listens on the hub subject of that guid.
        await using var sub = await conn.SubscribeCoreAsync<byte[]>($"galvotra.hub.{hub:D}");
        // This ping round trip lets the server register the subscription before the tool runs; the
        // ping after the tool lets any message it sent on that subject arrive before the check.
        await conn.PingAsync();
        var (exitCode, error) = Run("query-runs-nats", "--uid", Uid, "--route", Route, "--config", PathOf("hub.ini"));
        Assert.True(exitCode == 0, error);
        await conn.PingAsync();
        Assert.False(sub.Msgs.TryRead(out _));   // that hub would answer the tool's requests as well
    }

    public override void Dispose()
    {
        // Reverse start order stops the API server before nats-server. Each process still running
        // is killed with its child processes and given five seconds to exit.
        foreach (var process in Enumerable.Reverse(processes))
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            process.Dispose();
        }
        base.Dispose();
    }
}
