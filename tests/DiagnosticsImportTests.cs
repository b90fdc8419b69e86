/*
 * Runs the import tool's fixture, validate, export-batch, compat-report and import-db commands on
 * the synthetic fixture in a per-test temporary folder. Most run in-process through DiesTool.Run;
 * import-db runs as its own process through RunProcess against a fresh test database. Tests edit
 * the fixture JSON to cause a single validation or compatibility issue and check its code, and
 * they check the exit codes of bad command lines.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Galvotra.Diagnostics;
using Xunit;
using static Galvotra.Tests.DiesTool;

namespace Galvotra.Tests;

/// <summary>GalvotraDiesImport on the synthetic legacy fixture (in-process; import-db as its own process).</summary>
public class DiagnosticsImportTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("dies-import-").FullName;

    /// <summary>
    /// The legacy export written by the fixture command; tests read it and pass it to the commands.
    /// </summary>
    string ExportPath => Path.Combine(dir, "synthetic-legacy-export.json");

    /// <summary>
    /// Writes the fixture files into the temporary folder and returns the legacy export parsed, so
    /// a test can edit it and save a copy with WriteExport.
    /// </summary>
    JsonNode MakeFixture()
    {
        Assert.Equal(0, Run("make-diagnose-smoke-fixture", "--out-dir", dir).ExitCode);
        Assert.True(File.Exists(Path.Combine(dir, "synthetic-diagnostic-inputs.json")));
        return JsonNode.Parse(File.ReadAllText(ExportPath))!;
    }

    string WriteExport(JsonNode export, string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, export.ToJsonString());
        return path;
    }

    [Fact]
    public void FixtureIsWrittenAndValidates()
    {
        var export = MakeFixture();
        Assert.Equal(9001, (int)export["uid"]!);
        Assert.Equal(3, export["parameters"]!.AsArray().Count);

        // Without --out the report is printed, so it is parsed from standard output.
        var (exitCode, output, _) = Run("validate", "--file", ExportPath);
        Assert.Equal(0, exitCode);
        Assert.True((bool)JsonNode.Parse(output)!["isValid"]!);
    }

    [Fact]
    public void ValidateReportsAMissingField()
    {
        var export = MakeFixture();
        // The second parameter, id 102, loses its name, and the single issue names that id.
        export["parameters"]![1]!.AsObject().Remove("name");
        var (exitCode, output, _) = Run("validate", "--file", WriteExport(export, "no-name.json"));
        Assert.Equal(1, exitCode);
        var issue = JsonNode.Parse(output)!["issues"]!.AsArray().Single()!;
        Assert.Equal("import.parameter.name.required", (string)issue["code"]!);
        Assert.Equal(102, (int)issue["diagnosisParameterId"]!);
    }

    [Fact]
    public void ExportBatchHoldsEveryParameter()
    {
        var export = MakeFixture();
        var batchPath = Path.Combine(dir, "batch.json");
        Assert.Equal(0, Run("export-batch", "--file", ExportPath, "--out", batchPath).ExitCode);
        var batch = JsonNode.Parse(File.ReadAllText(batchPath))!;
        Assert.Equal(export["parameters"]!.AsArray().Count, batch["parameters"]!.AsArray().Count);
        Assert.Equal(3, batch["bindings"]!.AsArray().Count);
        // The third parameter is exported with the kind SignalRms.
        Assert.Equal("SignalRms", (string)batch["parameters"]![2]!["kind"]!);
    }

    [Fact]
    public void CompatReportCountsUnsupportedItems()
    {
        var export = MakeFixture();
        var (exitCode, output, _) = Run("compat-report", "--file", ExportPath);
        Assert.Equal(0, exitCode);
        var report = JsonNode.Parse(output)!;
        Assert.Equal(3, (int)report["parameterCount"]!);
        Assert.Equal(2, (int)report["scriptCount"]!);
        Assert.Empty(report["issues"]!.AsArray());

        // An unknown function in the first parameter's main script yields one unsupported-script
        // issue; with --out the report goes to the file instead of standard output.
        export["parameters"]![0]!["processor"]!["mainDPScript"] = "frobnicate(value)";
        var reportPath = Path.Combine(dir, "compat.json");
        Assert.Equal(0, Run("compat-report", "--file", WriteExport(export, "unsupported.json"), "--out", reportPath).ExitCode);
        var issue = JsonNode.Parse(File.ReadAllText(reportPath))!["issues"]!.AsArray().Single()!;
        Assert.Equal("legacy.script.unsupported", (string)issue["code"]!);
        Assert.Equal("MainDPScript", (string)issue["field"]!);
    }

    [Fact]
    public void ImportDbStoresTheBatchAndItReadsBack()
    {
        MakeFixture();
        // This test uses a database of its own, disposed at the end, instead of a class fixture.
        using var testDb = new TestDb();
        using var database = testDb.Open();
        // The unit, the routes and the items 11, 12 and 13 that the fixture's bindings refer to.
        testDb.Exec("INSERT INTO unit (id, name) VALUES (9001, 'synthetic')");
        testDb.Exec("INSERT INTO measure_route (id, uid) VALUES (7001, 9001)");
        testDb.Exec("INSERT INTO diagnosis_route (id, uid, measure_route_id) VALUES (7001, 9001, 7001)");
        testDb.Exec("INSERT INTO diagnosis_route_item (id, diagnosis_route_id, tag_addr) VALUES (11, 7001, 'Unit 9001 Ch 1'), (12, 7001, 'Unit 9001 Ch 2'), (13, 7001, 'Unit 9001 Ch 3')");

        // The connection options come from the TestDb constants, and the config file is read from
        // the test output folder.
        var (exitCode, output, error) = RunProcess("import-db", "--file", ExportPath, "--config", Path.Combine(AppContext.BaseDirectory, "galvotra.ini"),
            "--address", TestDb.Host, "--dbname", testDb.Name, "--login", TestDb.Login, "--password", TestDb.Password);
        Assert.True(exitCode == 0, error);
        var result = JsonNode.Parse(output)!;
        Assert.Equal(3, (int)result["parametersSaved"]!);
        Assert.Equal(3, (int)result["bindingsSaved"]!);

        var parameters = database.GetDiagnosisParameters(9001, 7001);
        // Parameters read back in id order; 102 keeps kind and scheme A, its binding to item 12
        // and its high limit of 25.
        Assert.Equal([101, 102, 103], parameters.Select(x => x.Id));
        Assert.Equal(DiagnosisParameterKind.A, parameters[1].Kind);
        Assert.Equal(LegacyProcScheme.A, parameters[1].Processor!.ProcScheme);
        Assert.Equal(12, parameters[1].RouteItemId);
        Assert.Equal(25, parameters[1].HiLimit);
    }

    [Fact]
    public void ImportDbIntoADatabaseThatDoesNotExistExitsWithItsError()
    {
        MakeFixture();
        // A random database name that cannot exist.
        var (exitCode, _, error) = RunProcess("import-db", "--file", ExportPath, "--config", Path.Combine(AppContext.BaseDirectory, "galvotra.ini"),
            "--address", TestDb.Host, "--dbname", $"nosuch_{Guid.NewGuid():N}", "--login", TestDb.Login, "--password", TestDb.Password);
        Assert.True(exitCode == 1, error);
        // 3D000 is the PostgreSQL code for a database that does not exist; the tool prefixes it
        // with the command name.
        Assert.Contains("import-db: 3D000", error);
    }

    [Theory]
    [InlineData("cli.command.unknown", "frobnicate", "--file", "x.json")]
    [InlineData("cli.path.out.required", "export-batch", "--file", "x.json")]
    public void BadCommandLineExitsNonZero(string code, params string[] args)
    {
        var (exitCode, _, error) = Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.Contains(code, error);
    }

    /// <summary>
    /// Removes the temporary folder.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);
}
