/*
 * Takes only the optional command word and System.CommandLine's own actions from the parser, and
 * reads every other token into a case-insensitive dictionary of --name value options. A contract
 * validator checks the command and options before the command's handler runs. Each handler reads
 * its JSON or .dat1 inputs and calls the diagnostics library. It writes the result through
 * WriteOutputs and a one-line summary to the error writer. Commands that reach the hub's database
 * or NATS go through WithDatabase, WithNats or WithSource. These load the hub's ini, make one
 * probe connection first, and dispose the data source once the callback returns. Run turns a
 * listed set of exception types into a message and exit code 1.
 */
using System.CommandLine;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using NATS.Client.Core;
using Npgsql;
using Galvotra.Db;
using Galvotra.Diagnostics;
using Galvotra.Nats;

namespace Galvotra.DiesImport;

/// <summary>
/// <c>GalvotraDiesImport &lt;command&gt; --option value …</c>: the command line is checked by
/// <see cref="DiagnosticCliContractValidator"/>, then the command runs and writes its JSON to --out
/// (or stdout) and its --markdown / --csv where it has them. Exit codes: 0 done, 1 failed or
/// invalid input, 2 bad command line.
/// </summary>
static class Program
{
    /// <summary>
    /// Starts from a copy of the diagnostic transport options and adds indentation, enums written
    /// by name and relaxed escaping, so non-ASCII text stays readable in the files. The same
    /// options read every input file, so numbers given as JSON strings are accepted on reading as
    /// well.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(DiagnosticTransportJson.Options)
    {
        WriteIndented = true,
        // .dat1 floats read from a file may be NaN or infinite; they are written as "NaN"/"Infinity".
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Main binds the console writers; Run takes them as parameters so the whole command path can
    /// write to any writer.
    /// </summary>
    static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        // Zero-or-one arity lets a call with no command word pass through, in which case the
        // validator receives null.
        var commandArgument = new Argument<string?>("command") { Description = "Command of the diagnostics CLI contract", Arity = ArgumentArity.ZeroOrOne };
        var root = new RootCommand("GALVOTRA legacy DIES diagnostics tool: GalvotraDiesImport <command> --option value ...") { commandArgument };
        // Tokens the parser does not know are kept in UnmatchedTokens instead of failing the
        // parse; the loop below reads them as options.
        root.TreatUnmatchedTokensAsErrors = false;
        var parseResult = root.Parse(args);
        // When the parser has an action of its own, such as help or version, that action runs and
        // its result is the exit code; no option reading or validation happens.
        if (parseResult.Action is not null)
            return parseResult.Invoke(new InvocationConfiguration { Output = output, Error = error });

        // Every unmatched token is "--name" followed by its value; a name followed by another name
        // (or by nothing) is a flag and reads as "true".
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tokens = parseResult.UnmatchedTokens;
        // For --file a.json --dry-run --limit 5 the loop yields file=a.json, dry-run=true and
        // limit=5. A repeated name overwrites its earlier value, and names differing only in case
        // are the same option.
        for (var i = 0; i < tokens.Count; i++)
        {
            // A token without the leading dashes, such as a second positional word or a value
            // after a flag's value, and a bare "--" are refused with code 2 before validation.
            if (!tokens[i].StartsWith("--", StringComparison.Ordinal) || tokens[i].Length == 2)
            {
                error.WriteLine($"unexpected argument '{tokens[i]}'; options are written --name value");
                return 2;
            }

            // A value starting with "--" cannot be given this way; it would be read as the next
            // option name. ++i consumes the value so the next pass starts at the next name.
            var hasValue = i + 1 < tokens.Count && !tokens[i + 1].StartsWith("--", StringComparison.Ordinal);
            options[tokens[i][2..]] = hasValue ? tokens[++i] : "true";
        }

        var command = parseResult.GetValue(commandArgument);
        var validation = DiagnosticCliContractValidator.Validate(command, options);
        // Info issues stay silent; warnings and errors are printed, but only an invalid result
        // stops the run.
        foreach (var issue in validation.Issues.Where(x => x.Severity != DiagnosisParameterImportIssueSeverity.Info))
            error.WriteLine($"{issue.Severity}: {issue.Code}: {issue.Title} {issue.Details}");
        if (!validation.IsValid)
            return 2;

        try
        {
            // The command returned by validation is what the switch matches, not the raw argument.
            return Dispatch(validation.Command, options, output, error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException
                                       or ApplicationException or NotSupportedException or FormatException or TimeoutException
                                       or OverflowException or System.Data.Common.DbException or NatsException)
        {
            // Only the listed exception types become a one-line message prefixed with the command
            // and code 1; other exceptions are not caught here.
            error.WriteLine($"{validation.Command}: {ex.Message}");
            return 1;
        }
    }

    static int Dispatch(string command, Dictionary<string, string> options, TextWriter output, TextWriter error)
    {
        switch (command)
        {
            // validate still writes its full report for an invalid export, then exits 1.
            case "validate":
            {
                var report = DiagnosisParameterImportValidator.Validate(ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]));
                WriteOutputs(options, output, report);
                error.WriteLine($"validate: {(report.IsValid ? "valid" : "invalid")}, errors {report.ErrorCount}, warnings {report.WarningCount}");
                return report.IsValid ? 0 : 1;
            }
            // compat-report exits 0 whatever the report finds; errors and warnings only appear as
            // counts in the summary line.
            case "compat-report":
            {
                var report = DiagnosticLegacyCompatibilityAnalyzer.Analyze(ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]));
                WriteOutputs(options, output, report);
                error.WriteLine($"compat-report: parameters {report.ParameterCount}, scripts {report.ScriptCount}, algorithms {report.AlgorithmCount}, " +
                                $"errors {report.ErrorCount}, warnings {report.WarningCount}, info {report.InfoCount}");
                return 0;
            }
            // The three commands share reading, validation and batch building; only what happens
            // to the batch differs.
            case "export-batch":
            case "import-db":
            case "import-nats":
            {
                // The export is checked as diagnose-file checks it; nothing is written or stored
                // from an export with errors.
                var export = ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]);
                var report = DiagnosisParameterImportValidator.Validate(export);
                // Only Error issues are printed here. The full validation report is not written,
                // unlike in validate.
                foreach (var issue in report.Issues.Where(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error))
                    error.WriteLine($"Error: {issue.Code}: {issue.Message}");
                if (!report.IsValid)
                    return 1;

                // The batch is built only after validation passed, so neither the database nor
                // NATS receives one from an invalid export.
                var batch = LegacyDiesDiagnosisParameterImporter.BuildBatch(export);
                // export-batch writes the batch itself; the two imports write the import result
                // returned by their data source.
                object result = command switch
                {
                    "export-batch" => batch,
                    "import-db" => ImportDb(batch, options),
                    _ => ImportNats(batch, options),
                };
                WriteOutputs(options, output, result);
                error.WriteLine($"{command}: parameters {batch.Parameters.Count}, bindings {batch.Bindings.Count}");
                return 0;
            }
            case "make-diagnose-smoke-fixture":
            {
                // Defaults: uid 9001, diagnostic route 7001, 64 samples, upper frequency 100, and
                // scalar, spectrum and signal parts all included.
                var fixture = DiagnosticLegacySyntheticFixtureBuilder.Build(new DiagnosticLegacySyntheticFixtureOptions(
                    Uid: GetInt(options, "uid") ?? 9001,
                    DiagnosticRouteId: GetRoute(options) ?? 7001,
                    Date: GetDate(options, "date"),
                    SampleCount: GetInt(options, "sample-count") ?? 64,
                    UpperFreq: GetInt(options, "upper-freq") ?? 100,
                    IncludeScalar: GetBool(options, "include-scalar") ?? true,
                    IncludeSpectrum: GetBool(options, "include-spectrum") ?? true,
                    IncludeSignal: GetBool(options, "include-signal") ?? true));
                // Here --out-dir, or --out in its place, names a directory, not the JSON file
                // --out names for other commands.
                var dir = options.GetValueOrDefault("out-dir") ?? options["out"];
                Directory.CreateDirectory(dir);
                // The file names are fixed, so a second run into the same directory overwrites the
                // earlier fixture.
                WriteJson(Path.Combine(dir, "synthetic-legacy-export.json"), fixture.Export);
                WriteJson(Path.Combine(dir, "synthetic-diagnostic-inputs.json"), fixture.Input);
                output.WriteLine(fixture.Description);
                foreach (var line in fixture.RecommendedCommands)
                    output.WriteLine(line);
                // --run also does the diagnose-file step of the printed sequence.
                if (GetBool(options, "run") == true)
                    WriteJson(Path.Combine(dir, "synthetic-dry-run-result.json"), DiagnosticLegacyDryRunRunner.Run(fixture.Export, fixture.Input));
                return 0;
            }
            case "make-diagnose-input-template":
            {
                // The template defaults to 16 samples per item, not the fixture's 64, and to upper
                // frequency 100; route and date are passed as null when not given.
                var input = DiagnosticLegacyDryRunTemplateBuilder.Build(
                    ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]),
                    new DiagnosticLegacyDryRunTemplateOptions(
                        DiagnosticRouteId: GetRoute(options),
                        Date: GetDate(options, "date"),
                        DefaultSampleCount: GetInt(options, "sample-count") ?? 16,
                        DefaultUpperFreq: GetInt(options, "upper-freq") ?? 100));
                WriteOutputs(options, output, input);
                return 0;
            }
            case "export-unsupported-legacy":
            {
                // The compatibility report path has three spellings and the analysis path two.
                // Either may be absent, and the builder then receives null for it.
                var compat = options.GetValueOrDefault("compat") ?? options.GetValueOrDefault("compatibility") ?? options.GetValueOrDefault("compat-report");
                var analysis = options.GetValueOrDefault("analysis") ?? options.GetValueOrDefault("dry-run-analysis");
                var report = DiagnosticLegacyUnsupportedReportBuilder.Build(
                    compat is null ? null : ReadJson<DiagnosticLegacyCompatibilityReport>(compat),
                    analysis is null ? null : ReadJson<DiagnosticLegacyDryRunAnalysis>(analysis));
                // The markdown and CSV renderers are passed as delegates, so they only run when
                // --markdown/--md or --csv is given.
                WriteOutputs(options, output, report,
                    () => DiagnosticLegacyUnsupportedReportExporter.ToMarkdown(report),
                    () => DiagnosticLegacyUnsupportedReportExporter.ToCsv(report));
                return 0;
            }
            case "inspect-dies-dat1":
            {
                // --file is the .dat1 file itself. The summary line gives each count next to how
                // many of those entries were judged plausible.
                var inspection = DiagnosticLegacyDat1Inspector.InspectFile(options["file"], GetDat1InspectionOptions(options));
                WriteOutputs(options, output, inspection, () => DiagnosticLegacyDat1Inspector.ToMarkdown(inspection));
                error.WriteLine($"inspect-dies-dat1: {inspection.FormatHint}; CAcsMode {inspection.Summary.AcsModeCount} (plausible {inspection.Summary.PlausibleAcsModeCount}), " +
                                $"acoustics {inspection.Summary.AcousticCandidateCount} (plausible {inspection.Summary.PlausibleAcousticCandidateCount})");
                return 0;
            }
            case "export-dies-dat1-config":
            {
                // Each with-expression starts from the options record's defaults, so a limit not
                // given keeps its default. Uid and DiagnosticRouteId, which have no fallback,
                // become null when absent.
                var defaults = new DiagnosticLegacyDat1ConfigExportOptions();
                var config = DiagnosticLegacyDat1Inspector.ExportConfigFile(options["file"], defaults with
                {
                    Uid = GetInt(options, "uid"),
                    DiagnosticRouteId = GetRoute(options),
                    MaxDiagnosticTextHits = GetInt(options, "max-text-hits") ?? defaults.MaxDiagnosticTextHits,
                    MaxMarkerWindows = GetInt(options, "max-marker-windows") ?? defaults.MaxMarkerWindows,
                    MarkerWindowContextBytes = GetInt(options, "marker-window-context") ?? defaults.MarkerWindowContextBytes,
                    InspectionOptions = GetDat1InspectionOptions(options),
                });
                WriteOutputs(options, output, config, () => DiagnosticLegacyDat1Inspector.ToMarkdown(config));
                // --legacy-export-out, or --legacy-out, saves the legacy export part on its own;
                // link-dies-dat1-measurements reads such a file as its --file.
                if ((options.GetValueOrDefault("legacy-export-out") ?? options.GetValueOrDefault("legacy-out")) is { } legacyPath)
                    WriteJson(legacyPath, config.LegacyExport);
                error.WriteLine($"export-dies-dat1-config: parameters {config.Summary.ParsedDiagnosticParameterCount}, legacy export parameters/bindings " +
                                $"{config.Summary.LegacyExportParameterCount}/{config.Summary.LegacyExportBindingCount}");
                return 0;
            }
            case "export-dies-dat1-measurements":
            {
                // --out gets the whole export (summary, route index, dry-run input, manifest of
                // records); --route-map / --route-index get the route index alone; a raw PackedData
                // dump goes to stdout when --max-raw-dump-items or --raw-dump-context is given.
                var inspectionOptions = GetDat1InspectionOptions(options);
                var defaults = new DiagnosticLegacyDat1MeasurementExportOptions();
                // The JSON written to --out or the output writer is the whole export, including
                // the route index.
                var export = DiagnosticLegacyDat1Inspector.ExportMeasurementsFile(options["file"], defaults with
                {
                    Uid = GetInt(options, "uid"),
                    DiagnosticRouteId = GetRoute(options),
                    Date = GetDate(options, "date"),
                    LatestOnly = GetBool(options, "latest-only") ?? defaults.LatestOnly,
                    IncludeSamples = GetBool(options, "metadata-only") is { } metadataOnly ? !metadataOnly : defaults.IncludeSamples,
                    MaxSamplesPerRecord = GetInt(options, "max-samples-per-record") ?? defaults.MaxSamplesPerRecord,
                    MaxNonFiniteExamplesPerRecord = GetInt(options, "max-non-finite-examples") ?? defaults.MaxNonFiniteExamplesPerRecord,
                    InspectionOptions = inspectionOptions,
                });
                WriteOutputs(options, output, export);
                // Both spellings are honoured independently; giving both writes the same route
                // index to two paths.
                foreach (var name in new[] { "route-map", "route-index" })
                {
                    if (options.TryGetValue(name, out var routeIndexPath))
                        WriteJson(routeIndexPath, export.RouteIndex);
                }
                // The dump reads the .dat1 file again. It always goes to the output writer, after
                // the export's JSON when --out is absent.
                if (options.ContainsKey("max-raw-dump-items") || options.ContainsKey("raw-dump-context"))
                {
                    var dumpDefaults = new DiagnosticLegacyDat1PackedDataDumpOptions();
                    var dump = DiagnosticLegacyDat1Inspector.DumpPackedDataNonFiniteFile(options["file"], new DiagnosticLegacyDat1PackedDataDumpOptions(
                        GetInt(options, "max-raw-dump-items") ?? dumpDefaults.MaxItems,
                        GetInt(options, "raw-dump-context") ?? dumpDefaults.ContextBytes,
                        inspectionOptions));
                    output.WriteLine(JsonSerializer.Serialize(dump, JsonOptions));
                }
                error.WriteLine($"export-dies-dat1-measurements: records {export.Summary.ExportedCount} (spectra {export.Summary.SpectrumCount}, signals {export.Summary.SignalCount}, " +
                                $"scalars {export.Summary.ScalarCount}), unpacked {export.Summary.UnpackedCount}, route items {export.Summary.RouteItemCount}");
                return 0;
            }
            case "link-dies-dat1-measurements":
            {
                // --file is a legacy export (for example --legacy-export-out of export-dies-dat1-config);
                // --measurements / --manifest is the export of export-dies-dat1-measurements,
                // --route-map / --route-index its route index.
                var legacyExport = ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]);
                var defaults = new DiagnosticLegacyDat1MeasurementLinkOptions();
                // Only the route id, match threshold and suggestion limit can be changed from the
                // command line; the rest keep their defaults.
                var linkOptions = defaults with
                {
                    DiagnosticRouteId = GetRoute(options),
                    MatchThreshold = GetInt(options, "match-threshold") ?? defaults.MatchThreshold,
                    MaxSuggestionsPerBinding = GetInt(options, "max-suggestions") ?? defaults.MaxSuggestionsPerBinding,
                };
                // --measurements or --manifest selects the linker taking a whole measurement
                // export. Otherwise the route index comes from --route-map, else --route-index,
                // and a missing --route-index then throws KeyNotFoundException.
                var report = (options.GetValueOrDefault("measurements") ?? options.GetValueOrDefault("manifest")) is { } measurements
                    ? DiagnosticLegacyDat1MeasurementLinker.Link(legacyExport, ReadJson<DiagnosticLegacyDat1MeasurementExport>(measurements), linkOptions)
                    : DiagnosticLegacyDat1MeasurementLinker.Link(legacyExport, ReadJson<DiagnosticLegacyDat1MeasurementRouteIndex>(options.GetValueOrDefault("route-map") ?? options["route-index"]), linkOptions);
                WriteOutputs(options, output, report);
                error.WriteLine($"link-dies-dat1-measurements: bindings {report.Summary.BindingCount}, matched {report.Summary.MatchedBindingCount}, " +
                                $"route items {report.Summary.RouteItemCount} (covered {report.Summary.CoveredRouteItemCount})");
                return 0;
            }
            case "scan-dies-acoustic-scalars":
            {
                // Expected values (--expected-values 14.666,80.132) are optional; without them no raw
                // value is searched.
                var defaults = new DiagnosticLegacyAcousticScalarScanOptions();
                var scan = DiagnosticLegacyDat1Inspector.ScanAcousticScalarsFile(options["file"], defaults with
                {
                    InspectionOptions = GetDat1InspectionOptions(options),
                    ValueTolerance = GetDouble(options, "value-tolerance") ?? GetDouble(options, "tolerance") ?? defaults.ValueTolerance,
                    MaxRawValueHits = GetInt(options, "max-raw-hits") ?? defaults.MaxRawValueHits,
                    ExpectedValues = options.TryGetValue("expected-values", out var values) ? SplitList(values).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray() : null,
                });
                WriteOutputs(options, output, scan);
                error.WriteLine($"scan-dies-acoustic-scalars: scalar candidates {scan.Summary.ScalarCandidateCount} (unpacked {scan.Summary.UnpackedScalarCount}), raw hits {scan.Summary.RawExpectedValueHitCount}");
                return 0;
            }
            case "analyze-dies-rms-parameters":
            {
                // --input is a dry-run input or a whole export of export-dies-dat1-measurements; the
                // latter also gives the route items unless --route-map / --route-index is given.
                var measurements = ReadJson<DiagnosticLegacyDat1MeasurementExport>(options["input"]);
                // The same file is read twice: first as a whole export, and, when its Input is
                // null, again as a dry-run input itself.
                var input = measurements.Input ?? ReadJson<DiagnosticLegacyDryRunInput>(options["input"]);
                // A given --route-map or --route-index replaces the export's own route index. With
                // neither, and a bare dry-run input, RouteItems is null.
                var routeMap = options.GetValueOrDefault("route-map") ?? options.GetValueOrDefault("route-index");
                var defaults = new DiagnosticLegacyRmsParameterAnalysisOptions();
                var targets = options.GetValueOrDefault("target-points") ?? options.GetValueOrDefault("targets");
                // Frequencies, window coefficient, tolerance and required upper frequency keep the
                // analysis defaults unless given. --target-points 1;2;3 becomes [1, 2, 3].
                var report = DiagnosticLegacyRmsParameterAnalyzer.Analyze(input, defaults with
                {
                    LeftFrequency = GetDouble(options, "left") ?? defaults.LeftFrequency,
                    RightFrequency = GetDouble(options, "right") ?? defaults.RightFrequency,
                    WindowCoefficient = GetDouble(options, "window-koef") ?? defaults.WindowCoefficient,
                    Tolerance = GetDouble(options, "tolerance") ?? defaults.Tolerance,
                    TargetPoints = targets is null ? null : SplitList(targets).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray(),
                    RequiredUpperFreq = GetInt(options, "required-upper-freq") ?? defaults.RequiredUpperFreq,
                    RouteItems = routeMap is null ? measurements.RouteIndex?.RouteItems : ReadJson<DiagnosticLegacyDat1MeasurementRouteIndex>(routeMap).RouteItems,
                });
                WriteOutputs(options, output, report,
                    () => DiagnosticLegacyRmsParameterAnalyzer.ToMarkdown(report),
                    () => DiagnosticLegacyRmsParameterAnalyzer.ToCsv(report));
                error.WriteLine($"analyze-dies-rms-parameters: spectra {report.Summary.SpectrumInputCount}, RMS calculated {report.Summary.CalculatedSpectrumRmsCount}, " +
                                $"metadata candidates {report.Summary.MetadataCandidateCount}");
                return 0;
            }
            case "diagnose-file":
            {
                var input = ReadJson<DiagnosticLegacyDryRunInput>(options["input"]);
                // A given --route or --date replaces the value stored in the input file; otherwise
                // the file's values stand.
                input = input with { DiagnosticRouteId = GetRoute(options) ?? input.DiagnosticRouteId, Date = GetDate(options, "date") ?? input.Date };
                var result = DiagnosticLegacyDryRunRunner.Run(ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]), input);
                WriteOutputs(options, output, result);
                error.WriteLine($"diagnose-file: {result.Result.Comment}");
                return 0;
            }
            case "analyze-diagnose-result":
            {
                // --file is a dry-run result such as diagnose-file writes; the analysis's own text
                // form is the summary line.
                var analysis = DiagnosticLegacyDryRunAnalyzer.Analyze(ReadJson<DiagnosticLegacyDryRunResult>(options["file"]));
                WriteOutputs(options, output, analysis,
                    () => DiagnosticLegacyDryRunAnalysisExporter.ToMarkdown(analysis),
                    () => DiagnosticLegacyDryRunAnalysisExporter.ToCsv(analysis));
                error.WriteLine(analysis.ToString());
                return 0;
            }
            case "compare-diagnose-results":
            {
                // --left or --expected and --right or --actual name the two result files. Their
                // bare file names label the two sides in the comparison.
                var left = options.GetValueOrDefault("left") ?? options["expected"];
                var right = options.GetValueOrDefault("right") ?? options["actual"];
                // Tolerance defaults to 1e-9 and the trace is included unless --include-trace is
                // false.
                var comparison = DiagnosticLegacyDryRunComparer.Compare(
                    ReadJson<DiagnosticLegacyDryRunResult>(left),
                    ReadJson<DiagnosticLegacyDryRunResult>(right),
                    new DiagnosticLegacyDryRunComparisonOptions(
                        Path.GetFileName(left),
                        Path.GetFileName(right),
                        options.TryGetValue("tolerance", out var tolerance) ? double.Parse(tolerance, CultureInfo.InvariantCulture) : 1e-9,
                        GetBool(options, "include-trace") ?? true));
                WriteOutputs(options, output, comparison,
                    () => DiagnosticLegacyDryRunComparisonExporter.ToMarkdown(comparison),
                    () => DiagnosticLegacyDryRunComparisonExporter.ToCsv(comparison));
                error.WriteLine(comparison.ToString());
                return 0;
            }
            case "self-check-diagnose-offline":
            {
                // Same defaults as make-diagnose-smoke-fixture, plus tolerance 1e-9 and trace
                // included.
                var check = DiagnosticLegacyOfflineSelfCheckRunner.Run(new DiagnosticLegacyOfflineSelfCheckOptions(
                    Uid: GetInt(options, "uid") ?? 9001,
                    DiagnosticRouteId: GetRoute(options) ?? 7001,
                    Date: GetDate(options, "date"),
                    SampleCount: GetInt(options, "sample-count") ?? 64,
                    UpperFreq: GetInt(options, "upper-freq") ?? 100,
                    IncludeScalar: GetBool(options, "include-scalar") ?? true,
                    IncludeSpectrum: GetBool(options, "include-spectrum") ?? true,
                    IncludeSignal: GetBool(options, "include-signal") ?? true,
                    Tolerance: options.TryGetValue("tolerance", out var tolerance) ? double.Parse(tolerance, CultureInfo.InvariantCulture) : 1e-9,
                    IncludeTrace: GetBool(options, "include-trace") ?? true));
                // As with the smoke fixture, --out-dir or --out names the directory the artifacts
                // go to.
                var dir = options.GetValueOrDefault("out-dir") ?? options["out"];
                Directory.CreateDirectory(dir);
                // The files the runner plans, in its order: fixture, check, results, analyses, comparison.
                object[] contents =
                [
                    check.Fixture.Export, check.Fixture.Input, check, check.ExpectedResult, check.ActualResult, check.ExpectedAnalysis, check.ActualAnalysis,
                    DiagnosticLegacyDryRunAnalysisExporter.ToMarkdown(check.ExpectedAnalysis), DiagnosticLegacyDryRunAnalysisExporter.ToMarkdown(check.ActualAnalysis),
                    check.Comparison, DiagnosticLegacyDryRunComparisonExporter.ToMarkdown(check.Comparison), DiagnosticLegacyDryRunComparisonExporter.ToCsv(check.Comparison),
                ];
                // Zip pairs each generated artifact name with the content at the same position and
                // stops at the shorter sequence, so the contents above must stay in the runner's
                // name order.
                foreach (var (name, content) in check.GeneratedArtifactNames.Zip(contents))
                {
                    var path = Path.Combine(dir, name);
                    // Markdown and CSV texts are written as they are. Everything else is
                    // serialized by its runtime type, so members of derived types are kept.
                    if (content is string text)
                        File.WriteAllText(path, text);
                    else
                        File.WriteAllText(path, JsonSerializer.Serialize(content, content.GetType(), JsonOptions));
                }
                output.WriteLine(check.ToString());
                foreach (var line in check.RecommendedCommands)
                    output.WriteLine(line);
                // Unlike the fixture command, the self-check's success decides the exit code.
                return check.IsSuccess ? 0 : 1;
            }
            case "build-dv8-diagnosis-export":
            case "build-dv8-defp-diagnosis-export":
            {
                // Both build commands are the same; every option not given reaches the builder as
                // null.
                var routeMap = options.GetValueOrDefault("route-map") ?? options.GetValueOrDefault("route-index");
                var targets = options.GetValueOrDefault("target-points") ?? options.GetValueOrDefault("targets");
                var export = DiagnosticLegacyDv8DefpExportBuilder.Build(new DiagnosticLegacyDv8DefpExportOptions(
                    Uid: GetInt(options, "uid"),
                    DiagnosticRouteId: GetRoute(options),
                    Rpm: GetDouble(options, "rpm"),
                    Fo: GetDouble(options, "fo"),
                    TargetPoints: targets is null ? null : SplitList(targets).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray(),
                    RequiredUpperFreq: GetInt(options, "required-upper-freq"),
                    LeftFrequency: GetDouble(options, "left"),
                    RightFrequency: GetDouble(options, "right"),
                    RouteItems: routeMap is null ? null : ReadJson<DiagnosticLegacyDat1MeasurementRouteIndex>(routeMap).RouteItems,
                    IncludeSupportVelocities: GetBool(options, "include-velocities"),
                    VelocityLeftFrequency: GetDouble(options, "velocity-left"),
                    VelocityRightFrequency: GetDouble(options, "velocity-right")));
                WriteOutputs(options, output, export);
                // A null bindings list is counted as 0.
                error.WriteLine($"{command}: parameters {export.Parameters.Count}, bindings {export.Bindings?.Count ?? 0}");
                return 0;
            }
            case "build-dv8-fixture-import":
            case "import-dv8-fixture-nats":
            {
                // The plan (route fixture, parameter batch, samples) goes to --out; its parts to
                // --route-fixture-out, --parameters-out / --batch-out, --samples-out / --measurements-out.
                var uid = GetInt(options, "uid") ?? DiagnosticLegacyDv8DefpExportBuilder.DefaultUid;
                var route = GetRoute(options) ?? DiagnosticLegacyDv8DefpExportBuilder.DefaultDiagnosticRouteId;
                var defaults = new DiagnosticLegacyDat1MeasurementExportOptions();
                // --file, or --dat1 in its place, names the .dat1 file; the measurement options
                // match those of export-dies-dat1-measurements.
                var measurements = DiagnosticLegacyDat1Inspector.ExportMeasurementsFile(options.GetValueOrDefault("file") ?? options["dat1"], defaults with
                {
                    Uid = uid,
                    DiagnosticRouteId = route,
                    Date = GetDate(options, "date"),
                    LatestOnly = GetBool(options, "latest-only") ?? defaults.LatestOnly,
                    IncludeSamples = GetBool(options, "metadata-only") is { } metadataOnly ? !metadataOnly : defaults.IncludeSamples,
                    MaxSamplesPerRecord = GetInt(options, "max-samples-per-record") ?? defaults.MaxSamplesPerRecord,
                    MaxNonFiniteExamplesPerRecord = GetInt(options, "max-non-finite-examples") ?? defaults.MaxNonFiniteExamplesPerRecord,
                    InspectionOptions = GetDat1InspectionOptions(options),
                });
                // The measure route comes from --measure-route or --measure-route-id, and support
                // velocities are included unless --include-velocities is false.
                var plan = DiagnosticLegacyDv8FixtureImportPlanBuilder.Build(measurements, uid, route,
                    GetInt(options, "measure-route") ?? GetInt(options, "measure-route-id"),
                    GetBool(options, "include-velocities") ?? true, GetDouble(options, "rpm"), GetDouble(options, "fo"));
                // A part is written when its option is given. --parameters-out and --batch-out
                // both name the parameter batch, and --samples-out and --measurements-out both
                // name the samples.
                foreach (var (name, part) in new (string, object)[]
                         {
                             ("route-fixture-out", plan.RouteFixture), ("parameters-out", plan.Parameters), ("batch-out", plan.Parameters),
                             ("samples-out", plan.Samples), ("measurements-out", plan.Samples),
                         })
                {
                    if (options.TryGetValue(name, out var partPath))
                        File.WriteAllText(partPath, JsonSerializer.Serialize(part, part.GetType(), JsonOptions));
                }
                error.WriteLine($"{command}: measure route {plan.RouteFixture.MeasureRoute.Id} items {plan.RouteFixture.MeasureRoute.Items.Count}, diagnostic route " +
                                $"{plan.RouteFixture.DiagnosticRoute.Id} items {plan.RouteFixture.DiagnosticRoute.Items.Count}, parameters {plan.Parameters.Parameters.Count}, samples {plan.Samples.Count}");
                // The build command ends after writing the plan; the NATS command sends its parts
                // instead of writing it.
                if (command == "build-dv8-fixture-import")
                {
                    WriteOutputs(options, output, plan);
                    return 0;
                }

                // --no-parameters / --no-samples (--no-measurements) leave those parts unsent.
                var skipSamples = GetBool(options, "no-samples") == true || GetBool(options, "no-measurements") == true;
                // The route fixture is always saved. SamplesSaved counts the samples whose send
                // returned a positive number: sends returning 1, 0 and 2 count as 2.
                var result = WithNats(options, source => new
                {
                    RouteFixture = source.SaveDiagnosticRouteFixture(plan.RouteFixture),
                    Parameters = GetBool(options, "no-parameters") == true ? null : source.SaveDiagnosisParameters(plan.Parameters),
                    SamplesSaved = skipSamples ? 0 : plan.Samples.Count(x => source.SendMeasurementSamples(x) > 0),
                });
                WriteOutputs(options, output, result);
                return 0;
            }
            case "make-dv8-expected-report":
                // The expected report is built in code, with no input file.
                WriteOutputs(options, output, DiagnosticLegacyExpectedReportFixtures.BuildDv8Pdf20190803());
                return 0;
            case "compare-expected-report":
            {
                var defaults = new DiagnosticLegacyExpectedReportComparisonOptions();
                // --expected, --report or --file names the expected report; --actual or --result
                // names the dry-run result.
                var comparison = DiagnosticLegacyExpectedReportComparer.Compare(
                    ReadJson<DiagnosticLegacyExpectedReport>(GetExpectedReportPath(options)),
                    ReadJson<DiagnosticLegacyDryRunResult>(options.GetValueOrDefault("actual") ?? options["result"]),
                    new DiagnosticLegacyExpectedReportComparisonOptions(
                        GetDouble(options, "velocity-tolerance") ?? defaults.VelocityTolerance,
                        GetDouble(options, "defect-match-threshold") ?? defaults.DefectNameMatchThreshold,
                        GetBool(options, "include-candidates") ?? defaults.IncludeAllVelocityCandidates));
                WriteOutputs(options, output, comparison,
                    () => DiagnosticLegacyExpectedReportComparisonExporter.ToMarkdown(comparison),
                    () => DiagnosticLegacyExpectedReportComparisonExporter.ToCsv(comparison));
                var summary = comparison.Summary;
                error.WriteLine($"compare-expected-report: defects matched {summary.MatchedDefectCount}/{summary.ExpectedDefectCount}, missing {summary.MissingDefectCount}, " +
                                $"unexpected {summary.UnexpectedDefectCount}; velocities within tolerance {summary.VelocityWithinToleranceCount}/{summary.ExpectedVelocityCount}");
                return 0;
            }
            case "analyze-expected-velocity-calibration":
            {
                // --input is a dry-run input or a whole export of export-dies-dat1-measurements.
                var measurements = ReadJson<DiagnosticLegacyDat1MeasurementExport>(options["input"]);
                var report = DiagnosticLegacyVelocityCalibrationAnalyzer.Analyze(
                    ReadJson<DiagnosticLegacyExpectedReport>(GetExpectedReportPath(options)),
                    measurements.Input ?? ReadJson<DiagnosticLegacyDryRunInput>(options["input"]),
                    ReadJson<DiagnosticLegacyDat1MeasurementRouteIndex>(options.GetValueOrDefault("route-map") ?? options["route-index"]),
                    new DiagnosticLegacyVelocityCalibrationOptions(GetInt(options, "top") ?? new DiagnosticLegacyVelocityCalibrationOptions().TopSelectors));
                WriteOutputs(options, output, report,
                    () => DiagnosticLegacyVelocityCalibrationExporter.ToMarkdown(report),
                    () => DiagnosticLegacyVelocityCalibrationExporter.ToCsv(report));
                foreach (var line in report.Recommendations)
                    error.WriteLine(line);
                return 0;
            }
            case "diagnose-db":
            case "diagnose-nats":
            {
                // --uid and a route are required: .Value throws InvalidOperationException when one
                // is missing, which Run reports with code 1. The date defaults to now, and the run
                // is stored unless --no-store is true.
                var request = new DiagnosticDataSourceRunRequest(GetInt(options, "uid")!.Value, GetRoute(options)!.Value,
                    GetDate(options, "date") ?? DateTimeOffset.Now, GetBool(options, "no-store") != true);
                // WithSource picks the database for diagnose-db and NATS for diagnose-nats.
                var run = WithSource(command, options, source => DiagnosticDataSourceRunner.Run(source, request));
                WriteOutputs(options, output, run);
                error.WriteLine($"{command}: state {run.Result.State}, stored {run.Stored}; {run.InputSet}");
                return 0;
            }
            case "analyze-datasource-diagnosis-result":
            {
                // The file is handed to the analysis parser as raw text, not deserialized here.
                var analysis = DiagnosticDataSourceRunAnalysisJson.Analyze(File.ReadAllText(options["file"]));
                WriteOutputs(options, output, analysis,
                    () => DiagnosticDataSourceRunAnalysisExporter.ToMarkdown(analysis),
                    () => DiagnosticDataSourceRunAnalysisExporter.ToCsv(analysis));
                return 0;
            }
            case "query-runs-db":
            case "query-runs-nats":
            {
                // The query is limited to DefaultLimit unless --limit says otherwise; it lists
                // latest first and includes states and trace by default.
                var query = new DiagnosticRunQuery(GetInt(options, "uid"), GetRoute(options), GetDate(options, "from"), GetDate(options, "till"),
                    GetInt(options, "limit") ?? DiagnosticRunQuery.DefaultLimit, GetBool(options, "latest-first") ?? true,
                    GetBool(options, "include-states") ?? true, GetBool(options, "include-trace") ?? true);
                // The hub data source is cast to the query interface to reach QueryDiagnosticRuns.
                var result = WithSource(command, options, source => ((IDiagnosticRunQueryDataSource)source).QueryDiagnosticRuns(query));
                WriteOutputs(options, output, result);
                error.WriteLine($"{command}: runs {result.Count}{(result.IsLimited ? " (limited)" : "")}");
                return 0;
            }
            case "cleanup-runs-db":
            case "cleanup-runs-nats":
            {
                // --dry-run defaults to false, so without it the cleanup deletes what it matches.
                var query = GetCleanupQuery(options, GetBool(options, "dry-run") ?? false);
                var result = WithSource(command, options, source => ((IDiagnosticRunCleanupDataSource)source).CleanupDiagnosticRuns(query));
                WriteOutputs(options, output, result);
                error.WriteLine($"{command}: matched {result.MatchedTotal}, deleted {result.DeletedTotal}{(result.DryRun ? " (dry run)" : "")}");
                return 0;
            }
            case "analyze-run-query-result":
            case "analyze-run-cleanup-result":
            {
                // The result file goes to the transport parser with a default query object, as the
                // file carries only the result.
                var node = JsonNode.Parse(File.ReadAllText(options["file"])) ?? throw new JsonException($"{options["file"]}: empty JSON");
                var analysis = command == "analyze-run-query-result"
                    ? DiagnosticRunMaintenanceAnalyzer.AnalyzeQuery(DiagnosticTransportJson.ParseRunQueryResult(new DiagnosticRunQuery(), node))
                    : DiagnosticRunMaintenanceAnalyzer.AnalyzeCleanup(DiagnosticTransportJson.ParseRunCleanupResult(new DiagnosticRunCleanupQuery(), node));
                WriteOutputs(options, output, analysis,
                    () => DiagnosticRunMaintenanceAnalysisExporter.ToMarkdown(analysis),
                    () => DiagnosticRunMaintenanceAnalysisExporter.ToCsv(analysis));
                return 0;
            }
            case "request-diagnosis-nats":
            case "request-prognosis-date-nats":
            case "request-prognosis-state-nats":
            {
                // --author defaults to 0 and --comment to empty text. --uid and a route are
                // required, their .Value throwing when absent.
                var (uid, route, author, comment) = (GetInt(options, "uid")!.Value, GetRoute(options)!.Value, GetInt(options, "author") ?? 0, options.GetValueOrDefault("comment") ?? "");
                var result = WithNats(options, nats =>
                {
                    try
                    {
                        // The prognosis-date command needs --prognosis-date, or --date in its
                        // place. The state command parses --state case-insensitively against the
                        // FaultState names and lists them all when nothing matches.
                        return command switch
                        {
                            "request-diagnosis-nats" => nats.RequestDiagnosis(new DiagnosisRequest(uid, GetDate(options, "date") ?? DateTimeOffset.Now, route, author, comment)),
                            "request-prognosis-date-nats" => nats.RequestPrognosisForDate(new PrognosisForDateRequest(uid,
                                (GetDate(options, "prognosis-date") ?? GetDate(options, "date"))!.Value, route, author, comment)),
                            _ => nats.RequestPrognosisForState(new PrognosisForStateRequest(uid, Enum.TryParse<FaultState>(options["state"], true, out var state) ? state
                                : throw new FormatException($"--state '{options["state"]}' is none of {string.Join(", ", Enum.GetNames<FaultState>())}"), route, author, comment)),
                        };
                    }
                    catch (InvalidOperationException ex) when (DiagnosticLiveNatsReadinessBuilder.IsApiMethodUnavailable(ex.Message))
                    {
                        // A failure the readiness builder identifies as an unavailable API method
                        // is rethrown with the command and its primary API method named. Being an
                        // InvalidOperationException, it still ends in code 1.
                        throw new InvalidOperationException(DiagnosticLiveNatsReadinessBuilder.BuildApiMethodUnavailableMessage(
                            command, DiagnosticLiveNatsReadinessBuilder.Build(command)!.PrimaryApiMethod, ex.Message), ex);
                    }
                });
                WriteOutputs(options, output, result);
                // The date is printed as year-month-day only.
                error.WriteLine($"{command}: {result.State} on {result.Date:yyyy-MM-dd}: {result.Comment}");
                return 0;
            }
            case "smoke-nats-diagnostics":
            {
                // queryDiagnosticRuns, then cleanupDiagnosticRuns as a dry run only, of runs older than now unless
                // --older-than or --till says; --timeout bounds each request (seconds).
                var startedAt = DateTimeOffset.Now;
                var query = new DiagnosticRunQuery(GetInt(options, "uid"), GetRoute(options), GetDate(options, "from"), GetDate(options, "till"),
                    GetInt(options, "limit") ?? DiagnosticRunQuery.DefaultLimit);
                // The cleanup is always a dry run here, limited by --cleanup-limit rather than
                // --limit.
                var cleanupQuery = GetCleanupQuery(options, true) with { Limit = GetInt(options, "cleanup-limit") ?? DiagnosticRunCleanupQuery.DefaultLimit };
                // A cleanup query with no time boundary is bounded to runs older than the start
                // time.
                if (!cleanupQuery.HasTimeBoundary)
                    cleanupQuery = cleanupQuery with { OlderThan = startedAt };
                var result = WithNats(options, nats =>
                {
                    // --timeout 30 sets every request of this smoke test to 30 seconds.
                    if (GetInt(options, "timeout") is { } timeout)
                        nats.RequestTimeout = TimeSpan.FromSeconds(timeout);
                    DiagnosticRunQueryResult? queryResult = null;
                    DiagnosticRunCleanupResult? cleanupResult = null;
                    // The cleanup error starts as a message saying the cleanup was skipped because
                    // the query failed, and is cleared only once the query has succeeded.
                    string? queryError = null, cleanupError = "cleanupDiagnosticRuns пропущен: queryDiagnosticRuns не прошёл.";
                    try
                    {
                        queryResult = nats.QueryDiagnosticRuns(query);
                        cleanupError = null;
                        cleanupResult = nats.CleanupDiagnosticRuns(cleanupQuery);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // A null queryResult means the query threw; otherwise the cleanup did.
                        // Exceptions of other types leave the lambda and reach Run.
                        if (queryResult is null)
                            queryError = ex.Message;
                        else
                            cleanupError = ex.Message;
                    }
                    return DiagnosticNatsSmokeTestAnalyzer.Analyze(startedAt, DateTimeOffset.Now, query, queryResult, queryError, cleanupQuery, cleanupResult, cleanupError);
                });
                WriteOutputs(options, output, result,
                    () => DiagnosticNatsSmokeTestExporter.ToMarkdown(result),
                    () => DiagnosticNatsSmokeTestExporter.ToCsv(result));
                error.WriteLine(result.ToString());
                // The analyzer's verdict sets the exit code, so a failed query or cleanup gives 1
                // while still writing the report.
                return result.IsSuccess ? 0 : 1;
            }
            case "analyze-prognosis-result":
            {
                // --file holds a prognosis or a diagnostics result with one.
                var node = JsonNode.Parse(File.ReadAllText(options["file"])) ?? throw new JsonException($"{options["file"]}: empty JSON");
                // A document with a top-level prognosis property is unwrapped; otherwise the whole
                // document is read as the prognosis.
                var prognosis = (node["prognosis"] ?? node).Deserialize<DiagnosticPrognosisResult>(JsonOptions)
                                ?? throw new JsonException($"{options["file"]}: no prognosis");
                // An explanation missing from the file is built here, so the summary line has one
                // to read.
                prognosis = prognosis with { Explanation = prognosis.Explanation ?? DiagnosticPrognosisExplanationBuilder.Build(prognosis) };
                WriteOutputs(options, output, prognosis,
                    () => DiagnosticPrognosisExporter.ToMarkdown(prognosis),
                    () => DiagnosticPrognosisExporter.ToCsv(prognosis));
                error.WriteLine($"analyze-prognosis-result: {prognosis.Explanation.Summary}");
                return 0;
            }
            default:
                // The contract's commands are all dispatched above.
                throw new System.Diagnostics.UnreachableException(command);
        }
    }

    /// <summary>
    /// Settings come from the hub's ini (--config, default the hub's path): [db] address, port,
    /// dbname, login, password; an option of the same name wins.
    /// </summary>
    static DiagnosisParameterImportResult ImportDb(DiagnosisParameterImportBatch batch, Dictionary<string, string> options)
        => WithDatabase(options, database => database.SaveDiagnosisParameters(batch));

    static T WithDatabase<T>(Dictionary<string, string> options, Func<Database, T> use)
    {
        var config = LoadConfig(options);
        var db = config.GetSection("db");
        // An option of the same name beats the ini's [db] value, which beats the built-in default.
        // --port 6432, for example, wins over any port in the ini.
        string Setting(string name, string fallback) => options.GetValueOrDefault(name) ?? db.GetValue(name, fallback)!;
        var settings = new NpgsqlConnectionStringBuilder
        {
            Host = Setting("address", "127.0.0.1"), Port = ushort.Parse(Setting("port", "5432"), CultureInfo.InvariantCulture),
            Database = Setting("dbname", "galvotra"), Username = Setting("login", "galvotra"), Password = Setting("password", "galvotra"),
        };
        // The hub's Database reconnects for ever; the command gives up when its first connection fails.
        using (var probe = new NpgsqlConnection(settings.ConnectionString))
            probe.Open();
        // Json.TargetIsPostgres is a shared switch set before the database is created; WithNats
        // sets it to false.
        Json.TargetIsPostgres = true;
        using var database = new Database(settings.Host, (ushort)settings.Port, settings.Database, settings.Username, settings.Password);
        // Init runs before the callback, and the using disposes the database once the callback
        // returns or throws.
        database.Init();
        return use(database);
    }

    static DiagnosisParameterImportResult ImportNats(DiagnosisParameterImportBatch batch, Dictionary<string, string> options)
        => WithNats(options, source => source.SaveDiagnosisParameters(batch));

    /// <summary>
    /// Settings come from the hub's ini [nats] section (server1…, login, password, conn_policy);
    /// --server, --login and --password win.
    /// </summary>
    static T WithNats<T>(Dictionary<string, string> options, Func<GalvotraNats, T> call)
    {
        var nats = LoadConfig(options).GetSection("nats");
        // --server replaces the whole list. Otherwise the ini keys starting with "server" are
        // ordered by length, then by name, so server2 comes before server10.
        List<string> servers = options.TryGetValue("server", out var server)
            ? [server]
            : nats.GetChildren().Where(x => x.Key.StartsWith("server", StringComparison.Ordinal)).OrderBy(x => x.Key.Length).ThenBy(x => x.Key).Select(x => x.Value!).ToList();
        if (servers.Count == 0)
            servers.Add("nats://127.0.0.1:4222");
        var login = options.GetValueOrDefault("login") ?? nats.GetValue("login", "galvotra")!;
        var password = options.GetValueOrDefault("password") ?? nats.GetValue("password", "")!;
        // conn_policy is matched case-insensitively against the ServerConnPolicy names; a name
        // that does not parse throws FormatException.
        if (!Enum.TryParse(nats.GetValue("conn_policy", nameof(ServerConnPolicy.AsDefined)), true, out ServerConnPolicy policy))
            throw new FormatException("invalid NATS server connection policy");
        Json.TargetIsPostgres = false;
        // Login and password are put into each server URI, and the probe joins all of them in one
        // URL list.
        var uris = servers.Select(x => new UriBuilder(x) { UserName = login, Password = password }.Uri).ToList();
        // GalvotraNats reconnects for ever; the command gives up when its first connection (to any of the servers) fails.
        var probe = new NatsConnection(NatsOpts.Default with { Url = string.Join(",", uris) });
        try
        {
            probe.ConnectAsync().AsTask().GetAwaiter().GetResult();
        }
        finally
        {
            // The probe is disposed whether or not it connected; a failed connect propagates to
            // Run, which catches NatsException.
            probe.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        // Init runs before the callback. The source's asynchronous dispose is waited for
        // synchronously afterwards, even when the callback throws.
        var source = new GalvotraNats(uris, policy);
        source.Init();
        try
        {
            return call(source);
        }
        finally
        {
            source.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>The data source of a "-db" command is the database, else NATS.</summary>
    static T WithSource<T>(string command, Dictionary<string, string> options, Func<IHubDataSource, T> use)
        => command.EndsWith("-db", StringComparison.Ordinal) ? WithDatabase(options, use) : WithNats(options, use);

    /// <summary>--uid, --route, --older-than, --from, --till, --limit, --include-history of a cleanup.</summary>
    static DiagnosticRunCleanupQuery GetCleanupQuery(Dictionary<string, string> options, bool dryRun)
        => new(GetInt(options, "uid"), GetRoute(options), GetDate(options, "older-than"), GetDate(options, "from"), GetDate(options, "till"),
            GetInt(options, "limit") ?? DiagnosticRunCleanupQuery.DefaultLimit, GetBool(options, "include-history") ?? true, dryRun);

    static IConfigurationRoot LoadConfig(Dictionary<string, string> options)
    {
        // --config replaces the hub's default ini path; a relative path is resolved against the
        // current directory.
        var config = AppConfig.Load(Path.GetFullPath(options.GetValueOrDefault("config") ?? AppConfig.GetConfigFilePath()));
        // The tool is not the hub of its ini: on NATS under the hub's node_guid the hub would take its requests too.
        AppConfig.NodeGuid = Guid.NewGuid();
        return config;
    }

    /// <summary>
    /// --expected wins over --report, which wins over --file; with none of them the lookup throws
    /// KeyNotFoundException.
    /// </summary>
    static string GetExpectedReportPath(Dictionary<string, string> options)
        => options.GetValueOrDefault("expected") ?? options.GetValueOrDefault("report") ?? options["file"];

    /// <summary>
    /// A file holding only JSON null is turned into a JsonException naming the path.
    /// </summary>
    static T ReadJson<T>(string path)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException($"{path}: empty JSON");

    static void WriteJson<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));

    static void WriteOutputs<T>(Dictionary<string, string> options, TextWriter output, T value, Func<string>? markdown = null, Func<string>? csv = null)
    {
        // JSON goes to the --out file when given, else to the output writer, never to both.
        if (options.TryGetValue("out", out var path))
            WriteJson(path, value);
        else
            output.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
        // Each renderer runs only when it was passed and its path option is present; --markdown
        // wins over --md.
        if (markdown is not null && (options.GetValueOrDefault("markdown") ?? options.GetValueOrDefault("md")) is { } md)
            File.WriteAllText(md, markdown());
        if (csv is not null && options.TryGetValue("csv", out var csvPath))
            File.WriteAllText(csvPath, csv());
    }

    /// <summary>
    /// Parsing uses the invariant culture. A non-number throws FormatException and a value too
    /// large for int throws OverflowException, both reported by Run.
    /// </summary>
    static int? GetInt(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var text) ? int.Parse(text, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// --route wins over --diagnostic-route.
    /// </summary>
    static int? GetRoute(Dictionary<string, string> options) => GetInt(options, "route") ?? GetInt(options, "diagnostic-route");

    /// <summary>
    /// A date given without an offset is taken in the machine's local zone.
    /// </summary>
    static DateTimeOffset? GetDate(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var text) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal) : null;

    /// <summary>The same spellings the contract accepts: true/false, numbers (0 is false), yes/no, y/n, on/off.</summary>
    static bool? GetBool(Dictionary<string, string> options, string name)
    {
        if (!options.TryGetValue(name, out var text))
            return null;
        // Examples: "False" gives false, "2" true, "0" false and " On " true. Any other text, such
        // as "maybe", gives false rather than an error.
        if (bool.TryParse(text, out var value))
            return value;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return number != 0;
        return text.Trim().ToLowerInvariant() is "yes" or "y" or "on";
    }

    /// <summary>
    /// Float style with the invariant culture, so "0.5" parses and "0,5" throws FormatException.
    /// </summary>
    static double? GetDouble(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var text) ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : null;

    /// <summary>A list as the contract writes it: items separated by commas or semicolons.</summary>
    static string[] SplitList(string text) => text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The .dat1 scan limits --max-strings, --max-acsmodes, --max-acoustics, --max-string-length; null when none is given.</summary>
    static DiagnosticLegacyDat1InspectionOptions? GetDat1InspectionOptions(Dictionary<string, string> options)
    {
        // Null tells callers that no limit was given. Once any one limit is given, the others take
        // the record's defaults.
        if (!new[] { "max-strings", "max-acsmodes", "max-acoustics", "max-string-length" }.Any(options.ContainsKey))
            return null;
        var defaults = new DiagnosticLegacyDat1InspectionOptions();
        return new DiagnosticLegacyDat1InspectionOptions(
            GetInt(options, "max-strings") ?? defaults.MaxStringHits,
            GetInt(options, "max-acsmodes") ?? defaults.MaxAcsModeRecords,
            GetInt(options, "max-acoustics") ?? defaults.MaxAcousticCandidates,
            GetInt(options, "max-string-length") ?? defaults.MaxStringLength);
    }
}
