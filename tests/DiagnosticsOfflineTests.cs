/*
 * Each test makes a synthetic fixture in its own temporary directory with the in-process tool
 * runner, edits the generated export or inputs JSON, and writes it back. It then runs tool
 * commands, and each one's output file feeds the next: diagnose-file results go into analysis or
 * comparison, and a compat report plus an analysis go into the unsupported export. MakeFixture
 * must run before the helpers that read the fixed fixture file names from dir. Dispose removes the
 * whole directory.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Galvotra.Tests.DiesTool;

namespace Galvotra.Tests;

/// <summary>GalvotraDiesImport offline diagnosis on the synthetic fixture: diagnose-file, analysis, comparison, self-check, unsupported report.</summary>
public class DiagnosticsOfflineTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test gets a fresh directory and the fixed
    /// names such as result.json never collide between tests.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("dies-offline-").FullName;

    string PathOf(string name) => Path.Combine(dir, name);

    (JsonNode Export, JsonNode Input) MakeFixture(params string[] options)
    {
        // The collection expression appends the extra options after the fixed ones, so
        // MakeFixture("--uid", "42") runs make-diagnose-smoke-fixture --out-dir dir --uid 42. A
        // non-zero exit fails the test before any file is read.
        Assert.Equal(0, Run(["make-diagnose-smoke-fixture", "--out-dir", dir, .. options]).ExitCode);
        // Reads back the two files the command is expected to have written; a missing file throws,
        // and a JSON null fails at the first indexing.
        return (JsonNode.Parse(File.ReadAllText(PathOf("synthetic-legacy-export.json")))!,
                JsonNode.Parse(File.ReadAllText(PathOf("synthetic-diagnostic-inputs.json")))!);
    }

    /// <summary>
    /// Returns the full path so the result can be passed straight as a --file or --input argument;
    /// an existing file of that name is overwritten.
    /// </summary>
    string Write(JsonNode node, string name)
    {
        File.WriteAllText(PathOf(name), node.ToJsonString());
        return PathOf(name);
    }

    JsonNode Diagnose(string export, string input, string name)
    {
        // Standard output is discarded because the result is read from the --out file; the error
        // text becomes the assertion message if the exit code is non-zero.
        var (exitCode, _, error) = Run("diagnose-file", "--file", export, "--input", input, "--out", PathOf(name));
        Assert.True(exitCode == 0, error);
        return JsonNode.Parse(File.ReadAllText(PathOf(name)))!;
    }

    /// <summary>
    /// Single throws if no state, or more than one, carries the id, so a duplicated parameter also
    /// fails the lookup.
    /// </summary>
    static JsonNode State(JsonNode result, int parameterId)
        => result["result"]!["states"]!.AsArray().Single(x => (int)x!["diagnosisParameterId"]! == parameterId)!;

    [Fact]
    public void TheFixtureOfAnotherUnitNamesItsTagsInThatUnit()
    {
        // With --uid 42 every binding and every scalar, spectrum and signal input must be
        // addressed to unit 42 rather than the default unit.
        var (export, input) = MakeFixture("--uid", "42");
        Assert.All(export["bindings"]!.AsArray(), b => Assert.StartsWith("Unit 42 Ch ", (string)b!["sourceTagAddr"]!));
        Assert.All(new[] { "scalars", "spectra", "signals" }.SelectMany(k => input[k]!.AsArray()),
            x => Assert.StartsWith("Unit 42 Ch ", (string)x!["tagAddr"]!));
    }

    [Fact]
    public void DiagnoseFileGivesTheStatesItsInputsImply()
    {
        var (_, input) = MakeFixture();
        input["scalars"]![0]!["value"] = 35.0;       // HiLimit 10: exceed 3.5
        input["signals"] = new JsonArray();          // the signal parameter loses its input
        var result = Diagnose(PathOf("synthetic-legacy-export.json"), Write(input, "inputs.json"), "result.json");

        var scalar = State(result, 101);
        Assert.Equal("Calculated", (string)scalar["status"]!);
        Assert.Equal("High", (string)scalar["state"]!);
        // The expected exceed is the value over HiLimit: 35 / 10 = 3.5.
        Assert.Equal(3.5, (double)scalar["exceed"]!, 6);

        var spectrum = State(result, 102);          // peak 7.5 under HiLimit 25
        Assert.Equal("Calculated", (string)spectrum["status"]!);
        Assert.Equal("None", (string)spectrum["state"]!);
        Assert.Equal(7.5, (double)spectrum["value"]!, 6);

        Assert.Equal("MissingData", (string)State(result, 103)["status"]!);
        // The overall state is expected to be High: p101 is High, p102 is None and p103 has no
        // calculated state.
        Assert.Equal("High", (string)result["result"]!["state"]!);
        Assert.Equal("Synthetic scalar vibration", (string)result["result"]!["technicalConclusion"]!["primaryDefectName"]!);

        // analyze-diagnose-result prints its JSON to standard output and also writes the markdown
        // file that is checked below.
        var (exitCode, output, _) = Run("analyze-diagnose-result", "--file", PathOf("result.json"), "--markdown", PathOf("analysis.md"));
        Assert.Equal(0, exitCode);
        var analysis = JsonNode.Parse(output)!;
        Assert.Equal(1, (int)analysis["stateMissingCount"]!);
        // Preflight is not ready because p103's signal input was removed above.
        Assert.False((bool)analysis["preflight"]!["isReadyForLiveDiagnosis"]!);
        Assert.Equal(1, (int)analysis["preflight"]!["missingSignalInputCount"]!);
        Assert.Contains(analysis["issues"]!.AsArray(), x => (string)x!["code"]! == "diagnose.state.missing" && (int)x["diagnosisParameterId"]! == 103);
        Assert.Contains("Synthetic scalar vibration", File.ReadAllText(PathOf("analysis.md")));
    }

    [Fact]
    public void UserScriptWaitsForTheParameterItNames()
    {
        var (export, input) = MakeFixture();
        // Listed first, evaluated after p101: half the scalar value against HiLimit 1.
        export["parameters"]!.AsArray().Insert(0, JsonNode.Parse("""
            {"id": 104, "name": "Half of scalar", "kind": "User", "hiLimit": 1, "diagnosticRouteId": 7001,
             "processor": {"name": "HalfDP", "channelId": "Ch 9", "mainDPScript": "p101 / 2", "procScheme": 1}}
            """));
        var result = Diagnose(Write(export, "export.json"), PathOf("synthetic-diagnostic-inputs.json"), "result.json");

        var user = State(result, 104);
        Assert.Equal("Calculated", (string)user["status"]!);
        // p101 / 2 = 2.1 means the unmodified fixture scalar is 4.2, and 2.1 against HiLimit 1 is
        // expected to be Medium.
        Assert.Equal(2.1, (double)user["value"]!, 6);
        Assert.Equal("Medium", (string)user["state"]!);
        // The overall state is Medium because p101 at 4.2 under HiLimit 10 is None in the default
        // fixture.
        Assert.Equal("Medium", (string)result["result"]!["state"]!);
    }

    [Fact]
    public void SelfCheckPasses()
    {
        var outDir = PathOf("self-check");
        // The self-check writes into its own subdirectory, so its artifact names are checked
        // there.
        var (exitCode, output, error) = Run("self-check-diagnose-offline", "--out-dir", outDir);
        Assert.True(exitCode == 0, output + error);
        Assert.Contains("success=True", output);
        var check = JsonNode.Parse(File.ReadAllText(Path.Combine(outDir, "offline-self-check-result.json")))!;
        Assert.True((bool)check["isSuccess"]!);
        Assert.True((bool)check["comparison"]!["isEquivalent"]!);
        // Three calculated states correspond to the fixture's three parameters, 101 to 103.
        Assert.Equal(3, (int)check["expectedAnalysis"]!["stateCalculatedCount"]!);
        foreach (var name in check["generatedArtifactNames"]!.AsArray())
            Assert.True(File.Exists(Path.Combine(outDir, (string)name!)), (string)name!);
    }

    [Fact]
    public void CompareReportsTheChangedState()
    {
        var (_, input) = MakeFixture();
        // The left result uses the unmodified inputs, where p101 is None.
        Diagnose(PathOf("synthetic-legacy-export.json"), PathOf("synthetic-diagnostic-inputs.json"), "left.json");
        input["scalars"]![0]!["value"] = 12.0;       // HiLimit 10: exceed 1.2, Low
        Diagnose(PathOf("synthetic-legacy-export.json"), Write(input, "inputs.json"), "right.json");

        // The comparison JSON comes from standard output; the CSV file must contain the same
        // difference code.
        var (exitCode, output, _) = Run("compare-diagnose-results", "--left", PathOf("left.json"), "--right", PathOf("right.json"), "--csv", PathOf("diff.csv"));
        Assert.Equal(0, exitCode);
        var comparison = JsonNode.Parse(output)!;
        Assert.False((bool)comparison["isEquivalent"]!);
        var changed = comparison["differences"]!.AsArray().Single(x => (string)x!["code"]! == "state.fault.changed")!;
        Assert.Equal(101, (int)changed["diagnosisParameterId"]!);
        Assert.Equal("None", (string)changed["leftValue"]!);
        Assert.Equal("Low", (string)changed["rightValue"]!);
        // No other parameter may report a changed fault state, so only p101's edit shows up.
        Assert.DoesNotContain(comparison["differences"]!.AsArray(), x => (string)x!["code"]! == "state.fault.changed" && (int)x["diagnosisParameterId"]! != 101);
        Assert.Contains("state.fault.changed", File.ReadAllText(PathOf("diff.csv")));
    }

    [Fact]
    public void ExportUnsupportedListsTheFixtureItems()
    {
        var (export, _) = MakeFixture();
        // The first parameter is p101, so its script becomes one that the assertions below expect
        // to be reported as unsupported.
        export["parameters"]![0]!["processor"]!["mainDPScript"] = "frobnicate(value)";
        var exportPath = Write(export, "export.json");
        Assert.Equal(0, Run("compat-report", "--file", exportPath, "--out", PathOf("compat.json")).ExitCode);
        Diagnose(exportPath, PathOf("synthetic-diagnostic-inputs.json"), "result.json");
        Assert.Equal(0, Run("analyze-diagnose-result", "--file", PathOf("result.json"), "--out", PathOf("analysis.json")).ExitCode);

        // The unsupported export merges items from the compat report and the analysis into a JSON
        // file and a markdown file.
        var (exitCode, _, _) = Run("export-unsupported-legacy", "--compat", PathOf("compat.json"), "--analysis", PathOf("analysis.json"),
            "--out", PathOf("unsupported.json"), "--markdown", PathOf("unsupported.md"));
        Assert.Equal(0, exitCode);
        var items = JsonNode.Parse(File.ReadAllText(PathOf("unsupported.json")))!["items"]!.AsArray();
        Assert.Contains(items, x => (string)x!["code"]! == "legacy.script.unsupported" && (int)x["diagnosisParameterId"]! == 101);
        Assert.Contains(items, x => (string)x!["code"]! == "diagnose.state.unsupported" && (int)x["diagnosisParameterId"]! == 101);
        // Each of the three fixture parameters is expected to report an algorithm fallback.
        foreach (var id in new[] { 101, 102, 103 })
            Assert.Contains(items, x => (string)x!["code"]! == "diagnose.algorithm.fallback" && (int)x["diagnosisParameterId"]! == id);
        Assert.Contains("frobnicate", File.ReadAllText(PathOf("unsupported.md")));
    }

    /// <summary>
    /// Recursive delete removes every file the tool commands wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);
}
