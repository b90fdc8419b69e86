/*
 * Builds a small DV-8 .dat1 in a temporary folder for each test, runs GalvotraDiesImport commands
 * on it through Run and checks the JSON files they write. Most tests pass data between commands
 * through files in that folder. ExportMeasurements writes measurements.json, route-map.json and
 * input.json, and the diagnosis export, diagnose-file, comparison and calibration commands read
 * them, so it has to run first. The last test starts a local nats-server and the API server as
 * child processes. It checks that a NATS import followed by a diagnosis request gives the same
 * values as the offline diagnosis of the same file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Galvotra.Diagnostics;
using Xunit;
using static Galvotra.Tests.DiesTool;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

/// <summary>
/// The DV-8 commands of GalvotraDiesImport on a small DV-8 .dat1 written here (the layout of DiagnosticsDat1Tests):
/// points 3 and 4 Vert High 10000 Hz acceleration spectra, and Low 1000 Hz spectra at the ten support velocity
/// points of the DV-8 report, each of half that report's velocity.
/// </summary>
public class DiagnosticsDv8Tests : IDisposable
{
    /// <summary>
    /// Point, direction code and report velocity of each Low spectrum. WriteDat1 stores each
    /// velocity halved, so the calibration test expects a multiplier of 2 and the comparison test
    /// expects no velocity within tolerance.
    /// </summary>
    static readonly (short Pt, byte Dir, double Velocity)[] Supports =
        [(1, 1, 1.42), (1, 2, 1.03), (2, 1, 1.23), (2, 2, 1.78), (2, 4, 2.71), (3, 1, 3.49), (3, 2, 2.63), (3, 4, 2.12), (4, 1, 5.14), (4, 2, 3.97)];

    /// <summary>
    /// xUnit creates a new instance for each test, so each Fact gets its own folder, and Dispose
    /// deletes it with everything the commands wrote there.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("dies-dv8-").FullName;

    /// <summary>
    /// Code page 1251, used by CString, is not available on .NET Core until this provider is
    /// registered, so GetEncoding(1251) would throw without it.
    /// </summary>
    static DiagnosticsDv8Tests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    string PathOf(string name) => Path.Combine(dir, name);

    /// <summary>
    /// The --out option is appended to the given arguments, and the error text of a failed run
    /// becomes the assertion message. The output file is then parsed from the test folder.
    /// </summary>
    JsonNode RunToJson(string outName, params string[] args)
    {
        var (exitCode, _, error) = Run([.. args, "--out", PathOf(outName)]);
        Assert.True(exitCode == 0, error);
        return Read(outName);
    }

    JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(PathOf(name)))!;

    /// <summary>
    /// Writes two header strings, then twelve records: two High records and one Low record per
    /// entry of Supports. That count is the 12 measure items, route items and samples the later
    /// tests expect.
    /// </summary>
    string WriteDat1()
    {
        var w = new BinaryWriter(new MemoryStream());
        CString(w, "CElement");
        CString(w, "Дымосос ДВ-8");
        // Point 3 gets samples [1.5, 3, 0.75] and point 4 gets [2, 4, 1];
        // FixtureImportPlanListsTheRoutesAndItemsOfItsInput finds the point 3 array among the
        // saved samples.
        foreach (short pt in new short[] { 3, 4 })
            AcousticRecord(w, pt, direction: 1, upperFreq: 10000, lowHigh: 2, [0.5f * pt, pt, 0.25f * pt]);
        // Each Low record has four equal samples of half the report velocity; for example, point 1
        // direction 1 gets four values of 0.71.
        foreach (var (pt, dir, velocity) in Supports)
            AcousticRecord(w, pt, dir, upperFreq: 1000, lowHigh: 1, Enumerable.Repeat((float)(velocity / 2), 4).ToArray());
        File.WriteAllBytes(PathOf("dv8.dat1"), ((MemoryStream)w.BaseStream).ToArray());
        return PathOf("dv8.dat1");
    }

    /// <summary>
    /// The length prefix is a single byte, so a text must stay under 256 encoded bytes; in code
    /// page 1251 each Cyrillic letter takes one byte.
    /// </summary>
    static void CString(BinaryWriter w, string text)
    {
        var bytes = Encoding.GetEncoding(1251).GetBytes(text);
        w.Write((byte)bytes.Length);
        w.Write(bytes);
    }

    /// <summary>An Ordinary acceleration spectrum (type 1, mode 1, units 1) taken 03.08.2019 13:35:01.</summary>
    static void AcousticRecord(BinaryWriter w, short pt, byte direction, int upperFreq, byte lowHigh, float[] samples)
    {
        // Fields are written in a fixed order with fixed widths. Any change here changes the
        // layout every command reads, so the record must match the reader byte for byte.
        CString(w, "CAcsMode");
        CString(w, "DV-8");
        w.Write(pt);
        w.Write(1);
        w.Write(new byte[] { 1, 1, direction, 1, 0, 1 });
        w.Write((short)7);
        w.Write(samples.Length);
        w.Write(upperFreq);
        w.Write(0f);
        w.Write((short)1);
        w.Write((short)0);
        w.Write((byte)0);
        CString(w, $"точка {pt}");
        w.Write(new DateTime(2019, 8, 3, 13, 35, 1).ToOADate());
        w.Write(pt);
        w.Write(lowHigh);
        w.Write(0f);
        w.Write(1f);
        // The data length is given in bytes, four per float, so three samples give 12. It is a
        // ushort, which caps a record at 16383 samples.
        w.Write((ushort)(samples.Length * 4));
        foreach (var sample in samples)
            w.Write(sample);
    }

    /// <summary>The measurements export of the .dat1, its route map, and its dry-run input apart.</summary>
    void ExportMeasurements()
    {
        // The command writes the route map through --route-map as a side file. DefpExport and the
        // comparison and calibration tests read that file later.
        var export = RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", WriteDat1(), "--uid", "8", "--route", "7001",
            "--route-map", PathOf("route-map.json"));
        // Only the "input" part of the export is saved, because diagnose-file takes it on its own
        // through --input.
        File.WriteAllText(PathOf("input.json"), export["input"]!.ToJsonString());
    }

    [Fact]
    public void DefpExportHoldsItsParameters()
    {
        ExportMeasurements();
        // This export reads the route map written by ExportMeasurements; without that call first,
        // the file would not exist.
        var export = RunToJson("defp.json", "build-dv8-defp-diagnosis-export", "--route-map", PathOf("route-map.json"), "--include-velocities", "true");
        var parameters = export["parameters"]!.AsArray();
        // Fourteen parameters: the four СКЗ-А and ДефП parameters of points 3 and 4, as the run
        // without velocities shows, plus one for each of the ten support velocities.
        Assert.Equal(14, parameters.Count);
        Assert.Equal(14, export["bindings"]!.AsArray().Count);
        JsonNode Parameter(int id) => parameters.Single(x => (int)x!["id"]! == id)!;

        var skz = Parameter(83004);
        Assert.Equal("СКЗ-А 4-1", (string)skz["name"]!);
        Assert.Equal("R", (string)skz["kind"]!);
        Assert.Equal("DV-8 Pt4 Vert Ordinary High 10000Hz", (string)skz["sourceTagAddr"]!);
        Assert.Equal(("1", "10000"), ((string)skz["processor"]!["leftBoundScript"]!, (string)skz["processor"]!["rightBoundScript"]!));
        // Fo is the speed divided by 60. The --rpm 1200 run below gives 1200 / 60 = 20, and this
        // default gives 994.18 / 60 ≈ 16.57.
        Assert.Equal(994.18 / 60, (double)skz["legacyVariables"]!["Fo"]!, 9);

        var defp = Parameter(84004);
        Assert.Equal("ДефП 4-1 / Дефект подшипника 4", (string)defp["name"]!);
        // With the default Fo of about 16.57, this script gives 10 × (1 + 16.57 / 50) ≈ 13.31.
        Assert.Equal("10 * (1 + Fo / 50)", (string)defp["processor"]!["mainDPScript"]!);
        Assert.Equal("p83004", (string)defp["processor"]!["dpSetScript"]!);
        Assert.Equal(2, (double)defp["weight"]!);
        // The ДефП parameter of a point shares the route item of that point's СКЗ-А parameter.
        Assert.Equal((int)skz["routeItemId"]!, (int)defp["routeItemId"]!);
        Assert.Equal(0.5, (double)Parameter(84003)["weight"]!);
        Assert.Equal("DV-8 Pt2 Axial Ordinary Low 1000Hz", (string)Parameter(853002)["sourceTagAddr"]!);

        // Without a route map the parameters get synthetic route items; --rpm moves Fo.
        var synthetic = RunToJson("defp-synthetic.json", "build-dv8-diagnosis-export", "--rpm", "1200", "--uid", "9", "--route", "7002");
        Assert.Equal(9, (int)synthetic["uid"]!);
        Assert.Equal(4, synthetic["parameters"]!.AsArray().Count);
        Assert.All(synthetic["bindings"]!.AsArray(), x => Assert.Equal(7002, (int)x!["diagnosticRouteId"]!));
        // Traced: 1200 rpm / 60 = 20, compared to nine decimal places.
        Assert.Equal(20, (double)synthetic["parameters"]![0]!["legacyVariables"]!["Fo"]!, 9);
    }

    [Fact]
    public void DependencyIdTokenIsRenderedWhole()
    {
        // Template "base" has id 1 and "user" has id 2; both are bound to route point 5, and
        // "user" depends on "base".
        var export = DiagnosticLegacyReferenceExportBuilder.Build(new DiagnosticLegacyReferenceExportDefinition(1, 2, 600, 10,
            [new("base", 1, "Base {point}", DiagnosisParameterKind.R, LegacyProcScheme.Rms, LegacyProcFlags.None),
             new("user", 2, "User of {dependencyId} and {dependency}", DiagnosisParameterKind.User, LegacyProcScheme.User, LegacyProcFlags.None, DependencyTemplateKey: "base")],
            [new("base", 5), new("user", 5)]));
        // The name holds both {dependencyId} and {dependency}. Expanding the shorter token inside
        // the longer one would leave "1005Id"; here both tokens become the dependency's id, 1005.
        Assert.Equal("User of 1005 and 1005", export.Parameters[1].Name);
    }

    [Fact]
    public void ExpectedReportComparisonReportsTheDefectThatDiffers()
    {
        ExportMeasurements();
        RunToJson("defp.json", "build-dv8-defp-diagnosis-export", "--route-map", PathOf("route-map.json"), "--include-velocities", "true");
        // The DefP export must exist before diagnose-file reads it, and input.json comes from
        // ExportMeasurements.
        var result = RunToJson("result.json", "diagnose-file", "--file", PathOf("defp.json"), "--input", PathOf("input.json"));
        var expected = RunToJson("expected.json", "make-dv8-expected-report");
        Assert.Equal("ДВ-8", (string)expected["unit"]!);
        Assert.Equal(10, expected["supportVelocities"]!.AsArray().Count);

        // The result shows the defect of bearing 3 only; the report expects bearings 3 and 4.
        result["result"]!["states"]!.AsArray().Single(x => (int)x!["diagnosisParameterId"]! == 84003)!["state"] = "High";
        // The edited result is written back so that compare-expected-report reads the state set
        // above.
        File.WriteAllText(PathOf("result.json"), result.ToJsonString());
        var comparison = RunToJson("comparison.json", "compare-expected-report", "--expected", PathOf("expected.json"), "--actual", PathOf("result.json"),
            "--markdown", PathOf("comparison.md"), "--csv", PathOf("comparison.csv"));

        var summary = comparison["summary"]!;
        // Two defects expected, bearings 3 and 4: one matched by 84003, one missing, none
        // unexpected.
        Assert.Equal((2, 1, 1, 0), ((int)summary["expectedDefectCount"]!, (int)summary["matchedDefectCount"]!, (int)summary["missingDefectCount"]!,
            (int)summary["unexpectedDefectCount"]!));
        var missing = comparison["defects"]!.AsArray().Single(x => !(bool)x!["isMatched"]!)!;
        Assert.Equal("Дефект подшипника 4", (string)missing["expected"]!["name"]!);
        Assert.Equal(84003, (int)comparison["defects"]![0]!["actual"]!["diagnosisParameterId"]!);
        // Every support velocity finds its spectrum; none is within 0.05 mm/s of the report.
        Assert.Equal(10, (int)summary["preferredVelocityMatchCount"]!);
        // Traced: for point 1 direction 1 the report says 1.42 and the spectrum holds 0.71, a gap
        // far above 0.05, and the same halving holds for all ten.
        Assert.Equal(0, (int)summary["velocityWithinToleranceCount"]!);
        Assert.Contains("Дефект подшипника 4", File.ReadAllText(PathOf("comparison.md")));
        Assert.True(File.Exists(PathOf("comparison.csv")));

        // An RMS of point 4 in High scores below the threshold for bearing 4: the report still misses that defect,
        // and the RMS counts as unexpected.
        result["result"]!["states"]!.AsArray().Single(x => (int)x!["diagnosisParameterId"]! == 83004)!["state"] = "High";
        // Marking 83004 High as well does not fill the missing bearing 4 defect. The assertion
        // below counts it as one unexpected defect instead.
        File.WriteAllText(PathOf("result.json"), result.ToJsonString());
        summary = RunToJson("comparison.json", "compare-expected-report", "--expected", PathOf("expected.json"), "--actual", PathOf("result.json"))["summary"]!;
        Assert.Equal((1, 1), ((int)summary["missingDefectCount"]!, (int)summary["unexpectedDefectCount"]!));
    }

    [Fact]
    public void VelocityCalibrationGivesTheRatioOfTheMadePairs()
    {
        ExportMeasurements();
        RunToJson("expected.json", "make-dv8-expected-report");
        var report = RunToJson("calibration.json", "analyze-expected-velocity-calibration", "--expected", PathOf("expected.json"),
            "--input", PathOf("measurements.json"), "--route-map", PathOf("route-map.json"), "--markdown", PathOf("calibration.md"));

        Assert.Equal(10, (int)report["summary"]!["expectedVelocityCount"]!);
        // The selector string names the Low 1000 Hz spectra of the file; Mean is the metric that
        // averages their samples.
        var mean = report["selectorResults"]!.AsArray().Single(x => (string)x!["metric"]! == "Mean" && (string)x["selector"]! == "Ordinary|Low|1000Hz|Accel|Lin")!;
        Assert.Equal(10, (int)mean["matchCount"]!);
        // Each Low record has four samples of velocity / 2, so its mean is velocity / 2 and the
        // fitted multiplier is 2; for example, 0.71 × 2 = 1.42.
        Assert.Equal(2, (double)mean["scaleFit"]!["multiplier"]!, 6);
        // Because every pair has the same exact ratio, the best fit leaves almost no error.
        Assert.True((double)report["summary"]!["bestScaleFit"]!["scaleFit"]!["meanAbsError"]! < 1e-5);
        Assert.Contains("Mean", File.ReadAllText(PathOf("calibration.md")));
    }

    [Fact]
    public void FixtureImportPlanListsTheRoutesAndItemsOfItsInput()
    {
        // The route fixture and the samples are also written as side files; the assertions below
        // compare them with the plan.
        var plan = RunToJson("plan.json", "build-dv8-fixture-import", "--file", WriteDat1(), "--uid", "8", "--route", "7001", "--measure-route", "7100",
            "--route-fixture-out", PathOf("route-fixture.json"), "--samples-out", PathOf("samples.json"));

        var fixture = plan["routeFixture"]!;
        var measureItems = fixture["measureRoute"]!["items"]!.AsArray();
        Assert.Equal(7100, (int)fixture["measureRoute"]!["id"]!);
        // One measure item per record of the .dat1: two High and ten Low.
        Assert.Equal(12, measureItems.Count);
        Assert.Contains(measureItems, x => ((string)x!["tagAddr"]!).EndsWith("DV-8 Pt4 Vert Ordinary High 10000Hz"));
        Assert.Equal((7001, 7100), ((int)fixture["diagnosticRoute"]!["id"]!, (int)fixture["diagnosticRoute"]!["measureRouteId"]!));
        Assert.Equal(12, fixture["diagnosticRoute"]!["items"]!.AsArray().Count);
        Assert.Equal(14, plan["parameters"]!["parameters"]!.AsArray().Count);
        // The side file must hold exactly the routeFixture part of the plan, compared as JSON
        // text.
        Assert.Equal(fixture.ToJsonString(), Read("route-fixture.json").ToJsonString());

        var samples = Read("samples.json").AsArray();
        Assert.Equal(12, samples.Count);
        Assert.All(samples, x => Assert.Equal(8, (int)x!["unitId"]!));
        // This is the point 3 High record: [0.5 × 3, 3, 0.25 × 3] with upper frequency 10000.
        Assert.Contains(samples, x => x!["samples"]!.AsArray().Select(v => (float)v!).SequenceEqual([1.5f, 3f, 0.75f]) && (int)x["upperFreq"]! == 10000);

        // Without velocities only the two СКЗ-А / ДефП points are bound to the diagnostic route.
        var small = RunToJson("plan-small.json", "build-dv8-fixture-import", "--dat1", PathOf("dv8.dat1"), "--include-velocities", "false");
        // Without velocities, only the four СКЗ-А and ДефП parameters remain. The measure route
        // still lists all twelve records, but the diagnostic route drops to the two High points.
        Assert.Equal(4, small["parameters"]!["parameters"]!.AsArray().Count);
        Assert.Equal(2, small["routeFixture"]!["diagnosticRoute"]!["items"]!.AsArray().Count);
        Assert.Equal(12, small["routeFixture"]!["measureRoute"]!["items"]!.AsArray().Count);
    }

    [Fact]
    public void FixtureImportOverNatsIsStoredAndDiagnosedByTheApiServer()
    {
        // Uses a free port so that a nats-server already running elsewhere does not clash with
        // this one.
        var port = FreePort();
        var url = $"nats://127.0.0.1:{port}";
        var store = PathOf("store.json");
        // The API server starts from an empty JSON store, so everything asserted in it below comes
        // from this import.
        File.WriteAllText(store, "{}");
        using var nats = Process.Start(new ProcessStartInfo("nats-server", ["-a", "127.0.0.1", "-p", port.ToString()]) { RedirectStandardError = true })!;
        // Polls every 50 ms for up to 10 s until the port accepts a connection. A server still not
        // listening after that makes the API server start fail later.
        for (var until = DateTime.UtcNow.AddSeconds(10); !Listening(port) && DateTime.UtcNow < until;)
            Thread.Sleep(50);
        using var api = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Galvotra.ApiServer.dll"), store, "--nats", url])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // The API server says " serving " once it listens.
            var line = api.StandardError.ReadLineAsync();
            // The first stderr line of the API server must arrive within 15 s and contain "
            // serving " before the import is sent.
            Assert.True(line.Wait(15_000) && line.Result!.Contains(" serving "), line.Result);

            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GalvotraDiesImport"),
                ["import-dv8-fixture-nats", "--file", WriteDat1(), "--server", url, "--out", PathOf("import.json")])
                { RedirectStandardError = true };
            using var import = Process.Start(psi)!;
            // Stderr is read asynchronously before WaitForExit, so a child that writes a lot
            // cannot block on a full pipe while the test waits for it.
            var error = import.StandardError.ReadToEndAsync();
            Assert.True(import.WaitForExit(60_000));
            Assert.True(import.ExitCode == 0, error.Result);

            var result = Read("import.json");
            Assert.Equal(26, (int)result["routeFixture"]!["totalSaved"]!);
            Assert.Equal(14, (int)result["parameters"]!["parametersSaved"]!);
            Assert.Equal(12, (int)result["samplesSaved"]!);
            var stored = Read("store.json");
            Assert.Equal(12, stored["diagnosticRoutes"]![0]!["items"]!.AsArray().Count);
            Assert.Equal(7001, (int)stored["measureRoutes"]![0]!["id"]!);
            Assert.Equal(8, (int)stored["diagnosisParameters"]![0]!["uid"]!);
            Assert.Equal(12, stored["measurementSamples"]!.AsArray().Count);

            // Its RMS and velocity parameters are calculated from the stored spectra as the offline diagnosis of the .dat1 does;
            // channels 31 and 41 hold a High and a Low spectrum each, and each route item takes its own.
            var psiDiagnosis = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GalvotraDiesImport"),
                ["request-diagnosis-nats", "--uid", "8", "--route", "7001", "--date", "2019-08-03T12:00:00Z", "--server", url, "--out", PathOf("diagnosis.json")])
                { RedirectStandardError = true };
            using var diagnosis = Process.Start(psiDiagnosis)!;
            error = diagnosis.StandardError.ReadToEndAsync();
            Assert.True(diagnosis.WaitForExit(60_000));
            Assert.True(diagnosis.ExitCode == 0, error.Result);
            // The offline path needs the same .dat1-based files as the other tests, so they are
            // rebuilt here after the NATS run.
            ExportMeasurements();
            RunToJson("defp.json", "build-dv8-defp-diagnosis-export", "--route-map", PathOf("route-map.json"), "--include-velocities", "true");
            var offline = RunToJson("offline.json", "diagnose-file", "--file", PathOf("defp.json"), "--input", PathOf("input.json"))["result"]!["states"]!.AsArray();
            var states = Read("diagnosis.json")["states"]!.AsArray();
            Assert.Equal(14, states.Count(x => (string)x!["status"]! == "Calculated"));
            // Parameter ids and values are compared as JSON text and in order, so the two paths
            // must list states in the same order and format numbers the same way.
            Assert.Equal(offline.Select(x => (x!["diagnosisParameterId"]!.ToJsonString(), x["value"]!.ToJsonString())),
                states.Select(x => (x!["diagnosisParameterId"]!.ToJsonString(), x["value"]!.ToJsonString())));
        }
        finally
        {
            // Both servers are killed even when an assertion fails, so no child process outlives
            // the test.
            api.Kill();
            nats.Kill();
        }
    }

    /// <summary>
    /// A successful connection means the port is listening; a refused one raises SocketException
    /// and gives false.
    /// </summary>
    static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the folder recursively, including the .dat1, the JSON outputs and the NATS store.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);
}
