/*
 * Checks a diagnostic CLI command name and its options against per-command rules before the
 * command runs, and reports the outcome as a list of coded issues instead of throwing. Validate
 * normalizes the command, looks up the output contract it should produce, then a switch applies
 * the required-option and format checks for that command. Every check appends Error, Warning or
 * Info entries to one shared list, and no check stops the others, so one call reports every
 * problem it finds. Build then counts the issues by severity, marks the result valid only when
 * there are no errors, and attaches a readiness value built from the command.
 */
using System.Globalization;
using Galvotra.Diagnostics;

namespace Galvotra.Diagnostics;

/// <summary>
/// Проверка CLI-контрактов диагностического инструмента до фактического запуска команды.
/// </summary>
public static class DiagnosticCliContractValidator
{
    /// <summary>
    /// Option keys are names without the leading dashes, such as "uid" or "route", and the messages
    /// add "--" back. Lookups use the comparer of the dictionary the caller passes, so whether key
    /// case matters depends on that dictionary. The result always comes from Build, with issues in
    /// the order the checks ran.
    /// </summary>
    public static DiagnosticCliContractValidationResult Validate(
        string? command,
        IReadOnlyDictionary<string, string>? options = null)
    {
        // Normalizing first lets " Diagnose-DB " match the lowercase case labels below. A null or
        // blank command becomes the empty string.
        var normalized = NormalizeCommand(command);
        // A null options map becomes an empty one, so every optional check is skipped and every
        // required check reports its error. For example, "diagnose-db" with options = null yields
        // errors for both uid and route.
        var source = options ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<DiagnosticCliContractValidationIssue>();

        // The contract is looked up before the emptiness check because Build needs it on every
        // path. For a blank command it is Unknown.
        var expectedOutput = GetExpectedOutputContract(normalized);

        // A blank command ends validation here with a single error, so the unknown-command error
        // below is not added on top of it. On this path the raw command argument, not the
        // normalized text, goes into the result.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            AddError(issues, "cli.command.empty", "Команда не указана.", "Передайте имя команды через --command.");
            return Build(command, expectedOutput, issues);
        }

        // An unrecognized command gets an error, but execution continues into the switch. Every
        // name the contract map knows also has a case below, so an unknown name matches no case
        // and this error stays its only issue.
        if (expectedOutput == DiagnosticCliOutputContract.Unknown)
        {
            AddError(
                issues,
                "cli.command.unknown",
                "Неизвестная команда.",
                $"Команда '{command}' не входит в диагностические CLI-контракты.");
        }

        // Each case lists the checks for one command, or for a group of commands that share rules.
        // Require helpers add an error when an option is missing or blank. Validate helpers look
        // only at options that are present, so absent optional options never produce issues. A new
        // command needs both a case here and an entry in GetExpectedOutputContract, or it is
        // reported as unknown.
        switch (normalized)
        {
            case "diagnose-db":
            case "diagnose-nats":
                // A missing uid gets the required error, while a non-numeric one such as "abc"
                // gets only cli.uid.invalidInt. This is because Require sees the value as present
                // and ValidateInt rejects it.
                RequireInt(source, issues, "uid", "cli.diagnose.uid.required");
                // Either --route or --diagnostic-route satisfies the requirement, and any value
                // given is still checked as an integer.
                RequireRoute(source, issues);
                ValidateDate(source, issues, "date");
                ValidateBool(source, issues, "no-store");
                break;

            case "request-diagnosis-nats":
                // The three request commands share the code cli.request.uid.required, distinct
                // from the diagnose commands' code.
                RequireInt(source, issues, "uid", "cli.request.uid.required");
                RequireRoute(source, issues);
                ValidateDate(source, issues, "date");
                ValidateInt(source, issues, "author");
                break;

            case "request-prognosis-date-nats":
                RequireInt(source, issues, "uid", "cli.request.uid.required");
                RequireRoute(source, issues);
                // The prognosis date may come under either name, and only one of them has to be
                // present. Each value that is given is then checked as a date on the next two
                // lines.
                if (!Has(source, "prognosis-date") && !Has(source, "date"))
                {
                    AddError(issues, "cli.prognosisDate.required", "Не указана дата прогноза.", "Передайте --prognosis-date или --date.");
                }

                ValidateDate(source, issues, "prognosis-date");
                ValidateDate(source, issues, "date");
                ValidateInt(source, issues, "author");
                break;

            case "request-prognosis-state-nats":
                RequireInt(source, issues, "uid", "cli.request.uid.required");
                RequireRoute(source, issues);
                // Only the presence of the state is checked; its text is not parsed or matched
                // against any set of states.
                Require(source, issues, "state", "cli.prognosisState.required", "Не указано целевое состояние прогноза.");
                ValidateInt(source, issues, "author");
                break;

            case "smoke-nats-diagnostics":
                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                // --from and --till are each checked as dates. When both parse, from must not be
                // later than till; equal values pass.
                ValidateDateRange(source, issues, "from", "till");
                ValidateDate(source, issues, "older-than");
                ValidateDate(source, issues, "till");
                // Bounds are inclusive: --limit 500 passes, while 0 and 501 are out of range.
                ValidatePositiveInt(source, issues, "limit", 1, 500);
                ValidatePositiveInt(source, issues, "cleanup-limit", 1, 100000);
                ValidatePositiveInt(source, issues, "timeout", 1, 600);
                break;

            case "query-runs-db":
            case "query-runs-nats":
                // Query commands require nothing; every option here is an optional filter that is
                // checked only when given.
                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateDateRange(source, issues, "from", "till");
                ValidatePositiveInt(source, issues, "limit", 1, 500);
                ValidateBool(source, issues, "latest-first");
                ValidateBool(source, issues, "include-states");
                ValidateBool(source, issues, "include-trace");
                break;

            case "cleanup-runs-db":
            case "cleanup-runs-nats":
                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "older-than");
                ValidateDateRange(source, issues, "from", "till");
                // A cleanup must be bounded in time by --older-than or --till. --from alone does
                // not satisfy this rule.
                if (!Has(source, "older-than") && !Has(source, "till"))
                {
                    AddError(
                        issues,
                        "cli.cleanup.timeBoundary.required",
                        "Очистка требует ограничения по времени.",
                        "Передайте --older-than или --till.");
                }

                // Leaving out every scope option is allowed but reported as a warning. The warning
                // does not make the result invalid, but it does prevent the final info entry.
                if (!Has(source, "uid") && !Has(source, "route") && !Has(source, "diagnostic-route"))
                {
                    AddWarning(
                        issues,
                        "cli.cleanup.scope.broad",
                        "Широкая область очистки.",
                        "Не указан --uid или --route; cleanup затронет все маршруты в заданной временной области.");
                }

                // Cleanup allows a much larger limit (1..100000) than the query commands (1..500).
                ValidatePositiveInt(source, issues, "limit", 1, 100000);
                ValidateBool(source, issues, "dry-run");
                ValidateBool(source, issues, "include-history");
                break;

            case "import-nats":
            case "compat-report":
            case "import-db":
            case "validate":
                // These four commands need only a non-blank --file; no other option is checked for
                // them.
                RequirePath(source, issues, "file");
                break;

            case "export-batch":
                RequirePath(source, issues, "file");
                RequirePath(source, issues, "out");
                break;

            case "build-dv8-fixture-import":
            case "import-dv8-fixture-nats":
                // --dat1 works as an alias for --file here. Only presence is checked, and neither
                // value is checked as a path afterwards.
                if (!Has(source, "file") && !Has(source, "dat1"))
                {
                    AddError(
                        issues,
                        "cli.dat1.file.required",
                        "Не указан DAT1-файл.",
                        "Передайте --file <dv-8.dat1> или --dat1 <dv-8.dat1>.");
                }

                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                // A range of 1..int.MaxValue accepts any positive integer and rejects zero and
                // negatives.
                ValidatePositiveInt(source, issues, "measure-route", 1, int.MaxValue);
                ValidatePositiveInt(source, issues, "measure-route-id", 1, int.MaxValue);
                ValidateDate(source, issues, "date");
                ValidateBool(source, issues, "latest-only");
                ValidateBool(source, issues, "metadata-only");
                ValidateBool(source, issues, "include-velocities");
                ValidateBool(source, issues, "no-parameters");
                ValidateBool(source, issues, "no-samples");
                ValidateBool(source, issues, "no-measurements");
                ValidateDouble(source, issues, "rpm");
                ValidateDouble(source, issues, "fo");
                ValidateOptionalPath(source, issues, "out");
                ValidateOptionalPath(source, issues, "route-fixture-out");
                ValidateOptionalPath(source, issues, "parameters-out");
                ValidateOptionalPath(source, issues, "batch-out");
                ValidateOptionalPath(source, issues, "samples-out");
                ValidateOptionalPath(source, issues, "measurements-out");
                ValidatePositiveInt(source, issues, "max-samples-per-record", 1, int.MaxValue);
                // A minimum of 0 lets zero through for this and the other 0-based limits, unlike
                // the 1-based ones such as max-strings.
                ValidatePositiveInt(source, issues, "max-non-finite-examples", 0, 100000);
                ValidatePositiveInt(source, issues, "max-strings", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acsmodes", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acoustics", 1, 100000);
                // Every DAT1 command that takes max-string-length bounds it to 8..65536.
                ValidatePositiveInt(source, issues, "max-string-length", 8, 65536);
                break;

            case "inspect-dies-dat1":
                // Inspection needs only the DAT1 file, plus the same parser limits the other DAT1
                // commands check.
                RequirePath(source, issues, "file");
                ValidatePositiveInt(source, issues, "max-strings", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acsmodes", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acoustics", 1, 100000);
                ValidatePositiveInt(source, issues, "max-string-length", 8, 65536);
                break;

            case "export-dies-dat1-config":
                // The config export needs both a source file and an output path, each reported
                // separately when missing.
                RequirePath(source, issues, "file");
                RequirePath(source, issues, "out");
                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateOptionalPath(source, issues, "markdown");
                ValidateOptionalPath(source, issues, "legacy-export-out");
                ValidateOptionalPath(source, issues, "legacy-out");
                ValidatePositiveInt(source, issues, "max-text-hits", 0, 100000);
                ValidatePositiveInt(source, issues, "max-marker-windows", 0, 100000);
                // marker-window-context may be 0, which passes the check, and is capped at 8192.
                ValidatePositiveInt(source, issues, "marker-window-context", 0, 8192);
                ValidatePositiveInt(source, issues, "max-strings", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acsmodes", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acoustics", 1, 100000);
                ValidatePositiveInt(source, issues, "max-string-length", 8, 65536);
                break;

            case "export-dies-dat1-measurements":
                RequirePath(source, issues, "file");
                RequirePath(source, issues, "out");
                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "date");
                ValidateBool(source, issues, "latest-only");
                ValidateBool(source, issues, "metadata-only");
                ValidatePositiveInt(source, issues, "max-samples-per-record", 1, int.MaxValue);
                ValidatePositiveInt(source, issues, "max-non-finite-examples", 0, 100000);
                ValidateOptionalPath(source, issues, "route-map");
                ValidateOptionalPath(source, issues, "route-index");
                ValidatePositiveInt(source, issues, "max-raw-dump-items", 0, 100000);
                // raw-dump-context is capped lower, at 4096, than the other 0-based limits.
                ValidatePositiveInt(source, issues, "raw-dump-context", 0, 4096);
                ValidatePositiveInt(source, issues, "max-strings", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acsmodes", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acoustics", 1, 100000);
                ValidatePositiveInt(source, issues, "max-string-length", 8, 65536);
                break;

            case "scan-dies-acoustic-scalars":
                RequirePath(source, issues, "file");
                ValidateOptionalPath(source, issues, "out");
                // Both --markdown and --md are accepted, and each is checked only for an
                // explicitly empty value.
                ValidateOptionalPath(source, issues, "markdown");
                ValidateOptionalPath(source, issues, "md");
                ValidateOptionalPath(source, issues, "csv");
                ValidateDouble(source, issues, "tolerance");
                ValidateDouble(source, issues, "value-tolerance");
                ValidatePositiveInt(source, issues, "max-raw-hits", 0, 100000);
                ValidatePositiveInt(source, issues, "max-strings", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acsmodes", 1, 100000);
                ValidatePositiveInt(source, issues, "max-acoustics", 1, 100000);
                ValidatePositiveInt(source, issues, "max-string-length", 8, 65536);
                break;

            case "analyze-dies-rms-parameters":
                // This command reads its source from --input rather than --file.
                RequirePath(source, issues, "input");
                ValidateOptionalPath(source, issues, "out");
                ValidateOptionalPath(source, issues, "markdown");
                ValidateOptionalPath(source, issues, "md");
                ValidateOptionalPath(source, issues, "csv");
                ValidateDouble(source, issues, "left");
                ValidateDouble(source, issues, "right");
                ValidateDouble(source, issues, "window-koef");
                ValidateDouble(source, issues, "tolerance");
                ValidateOptionalPath(source, issues, "route-map");
                ValidateOptionalPath(source, issues, "route-index");
                // Integer lists accept comma or semicolon separators, for example "1,2;3".
                ValidateIntList(source, issues, "target-points");
                ValidateIntList(source, issues, "targets");
                ValidatePositiveInt(source, issues, "required-upper-freq", 1, int.MaxValue);
                break;

            case "build-dv8-diagnosis-export":
            case "build-dv8-defp-diagnosis-export":
                // Only --out is required for the diagnosis export; every other option is optional.
                RequirePath(source, issues, "out");
                ValidateOptionalPath(source, issues, "route-map");
                ValidateOptionalPath(source, issues, "route-index");
                // Here uid and both route options must be positive when given. Elsewhere,
                // ValidateInt and ValidateRoute accept zero and negatives.
                ValidatePositiveInt(source, issues, "uid", 1, int.MaxValue);
                ValidatePositiveInt(source, issues, "route", 1, int.MaxValue);
                ValidatePositiveInt(source, issues, "diagnostic-route", 1, int.MaxValue);
                ValidatePositiveInt(source, issues, "required-upper-freq", 1, int.MaxValue);
                ValidateDouble(source, issues, "rpm");
                ValidateDouble(source, issues, "fo");
                ValidateDouble(source, issues, "left");
                ValidateDouble(source, issues, "right");
                ValidateDouble(source, issues, "velocity-left");
                ValidateDouble(source, issues, "velocity-right");
                // ValidateBoolean accepts the same values as ValidateBool and differs only in the
                // issue code suffix and title.
                ValidateBoolean(source, issues, "include-velocities");
                ValidateIntList(source, issues, "target-points");
                ValidateIntList(source, issues, "targets");
                break;

            case "link-dies-dat1-measurements":
                RequirePath(source, issues, "file");
                // Any one of the four sources is enough. Each one given is then checked below for
                // an explicitly empty value.
                if (!Has(source, "measurements") && !Has(source, "manifest") && !Has(source, "route-map") && !Has(source, "route-index"))
                {
                    AddError(
                        issues,
                        "cli.dat1Link.measurements.required",
                        "Не указан manifest/route-map измерений .dat1.",
                        "Передайте --measurements, --manifest, --route-map или --route-index.");
                }

                ValidateOptionalPath(source, issues, "measurements");
                ValidateOptionalPath(source, issues, "manifest");
                ValidateOptionalPath(source, issues, "route-map");
                ValidateOptionalPath(source, issues, "route-index");
                ValidateOptionalPath(source, issues, "out");
                ValidateRoute(source, issues);
                // Both the suggestion count and the match threshold are limited to 1..1000.
                ValidatePositiveInt(source, issues, "max-suggestions", 1, 1000);
                ValidatePositiveInt(source, issues, "match-threshold", 1, 1000);
                break;

            case "diagnose-file":
                // diagnose-file needs both --file and --input, each reported as its own error when
                // missing.
                RequirePath(source, issues, "file");
                RequirePath(source, issues, "input");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "date");
                break;

            case "make-diagnose-input-template":
                RequirePath(source, issues, "file");
                RequirePath(source, issues, "out");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "date");
                // The template allows a sample count from 1. The smoke-fixture and offline
                // self-check commands below need at least 8 samples and an upper frequency of at
                // least 10.
                ValidatePositiveInt(source, issues, "sample-count", 1, 65536);
                ValidatePositiveInt(source, issues, "upper-freq", 1, int.MaxValue);
                break;

            case "make-diagnose-smoke-fixture":
                // --out is accepted in place of --out-dir, though the hint text names only
                // --out-dir.
                if (!Has(source, "out-dir") && !Has(source, "out"))
                {
                    AddError(
                        issues,
                        "cli.syntheticFixture.outDir.required",
                        "Не указан каталог synthetic fixture.",
                        "Передайте --out-dir <dir>.");
                }

                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "date");
                ValidatePositiveInt(source, issues, "sample-count", 8, 65536);
                ValidatePositiveInt(source, issues, "upper-freq", 10, int.MaxValue);
                ValidateBool(source, issues, "include-scalar");
                ValidateBool(source, issues, "include-spectrum");
                ValidateBool(source, issues, "include-signal");
                ValidateBool(source, issues, "run");
                break;

            case "self-check-diagnose-offline":
                if (!Has(source, "out-dir") && !Has(source, "out"))
                {
                    AddError(
                        issues,
                        "cli.offlineSelfCheck.outDir.required",
                        "Не указан каталог offline self-check.",
                        "Передайте --out-dir <dir>.");
                }

                ValidateInt(source, issues, "uid");
                ValidateRoute(source, issues);
                ValidateDate(source, issues, "date");
                ValidatePositiveInt(source, issues, "sample-count", 8, 65536);
                ValidatePositiveInt(source, issues, "upper-freq", 10, int.MaxValue);
                ValidateBool(source, issues, "include-scalar");
                ValidateBool(source, issues, "include-spectrum");
                ValidateBool(source, issues, "include-signal");
                ValidateDouble(source, issues, "tolerance");
                ValidateBool(source, issues, "include-trace");
                break;

            case "make-dv8-expected-report":
                // The expected-report command needs only an output path.
                RequirePath(source, issues, "out");
                break;

            case "compare-expected-report":
                // The expected report may come from --expected, --report or --file, and the actual
                // result from --actual or --result. Each group gets its own error when it is
                // missing.
                if (!Has(source, "expected") && !Has(source, "report") && !Has(source, "file"))
                {
                    AddError(
                        issues,
                        "cli.expectedReport.expected.required",
                        "Не указан expected-report старого ДИЭС.",
                        "Передайте --expected, --report или --file.");
                }

                if (!Has(source, "actual") && !Has(source, "result"))
                {
                    AddError(
                        issues,
                        "cli.expectedReport.actual.required",
                        "Не указан результат diagnose-file.",
                        "Передайте --actual или --result.");
                }

                // Has treats an empty value as absent, so these checks add a separate error for an
                // alias that is present but empty. For example, expected="" alongside
                // report="r.json" passes the presence rule but still gets cli.path.expected.empty.
                ValidateOptionalPath(source, issues, "expected");
                ValidateOptionalPath(source, issues, "report");
                ValidateOptionalPath(source, issues, "file");
                ValidateOptionalPath(source, issues, "actual");
                ValidateOptionalPath(source, issues, "result");
                ValidateOptionalPath(source, issues, "out");
                ValidateOptionalPath(source, issues, "markdown");
                ValidateOptionalPath(source, issues, "md");
                ValidateOptionalPath(source, issues, "csv");
                ValidateDouble(source, issues, "velocity-tolerance");
                ValidateDouble(source, issues, "defect-match-threshold");
                ValidateBool(source, issues, "include-candidates");
                break;

            case "analyze-expected-velocity-calibration":
                if (!Has(source, "expected") && !Has(source, "report") && !Has(source, "file"))
                {
                    AddError(
                        issues,
                        "cli.velocityCalibration.expected.required",
                        "Не указан expected-report старого ДИЭС.",
                        "Передайте --expected, --report или --file.");
                }

                // Velocity calibration needs three inputs: an expected-report alias, --input, and
                // a route map or route index. Each is reported separately.
                RequirePath(source, issues, "input");
                if (!Has(source, "route-map") && !Has(source, "route-index"))
                {
                    AddError(
                        issues,
                        "cli.velocityCalibration.routeMap.required",
                        "Не указан route-map .dat1.",
                        "Передайте --route-map или --route-index.");
                }

                ValidateOptionalPath(source, issues, "expected");
                ValidateOptionalPath(source, issues, "report");
                ValidateOptionalPath(source, issues, "file");
                ValidateOptionalPath(source, issues, "route-map");
                ValidateOptionalPath(source, issues, "route-index");
                ValidateOptionalPath(source, issues, "out");
                ValidateOptionalPath(source, issues, "markdown");
                ValidateOptionalPath(source, issues, "md");
                ValidateOptionalPath(source, issues, "csv");
                // --top is limited to 1..1000.
                ValidatePositiveInt(source, issues, "top", 1, 1000);
                break;

            case "compare-diagnose-results":
            case "analyze-run-query-result":
            case "analyze-prognosis-result":
            case "analyze-diagnose-result":
            case "analyze-run-cleanup-result":
            case "analyze-datasource-diagnosis-result":
                // The six grouped cases share one break. This inner test separates the comparison
                // command, which takes two results, from the analyzers, which each need only
                // --file.
                if (normalized == "compare-diagnose-results")
                {
                    // The left side may be given as --left or --expected, and the right side as
                    // --right or --actual.
                    if (!Has(source, "left") && !Has(source, "expected"))
                    {
                        AddError(issues, "cli.compare.left.required", "Не указан левый dry-run result.", "Передайте --left или --expected.");
                    }

                    if (!Has(source, "right") && !Has(source, "actual"))
                    {
                        AddError(issues, "cli.compare.right.required", "Не указан правый dry-run result.", "Передайте --right или --actual.");
                    }

                    ValidateDouble(source, issues, "tolerance");
                    ValidateBool(source, issues, "include-trace");
                }
                else
                {
                    RequirePath(source, issues, "file");
                }

                break;

            case "export-unsupported-legacy":
                // Any of the five names counts as a source, although the hint mentions only the
                // two short forms.
                if (!Has(source, "compat") && !Has(source, "compatibility") && !Has(source, "compat-report") &&
                    !Has(source, "analysis") && !Has(source, "dry-run-analysis"))
                {
                    AddError(
                        issues,
                        "cli.unsupportedLegacy.input.required",
                        "Не указан источник unsupported legacy report.",
                        "Передайте --compat и/или --analysis.");
                }

                break;
        }

        // The info entry is added only for a known command with no issues of any severity. So a
        // cleanup that only drew the broad-scope warning gets no info line.
        if (expectedOutput != DiagnosticCliOutputContract.Unknown && issues.Count == 0)
        {
            AddInfo(
                issues,
                "cli.contract.valid",
                "CLI-контракт команды корректен.",
                $"Ожидаемый результат: {expectedOutput}.");
        }

        // Unlike the early return for a blank command, this path stores the normalized command
        // text.
        return Build(normalized, expectedOutput, issues);
    }

    /// <summary>
    /// Callers can use this to learn a command's output contract without validating it. It
    /// normalizes its argument itself, so " Import-DB " maps to ImportBatchOrResult, and null or
    /// blank maps to Unknown. Several commands share one contract, such as the db and nats variants
    /// of the same operation.
    /// </summary>
    public static DiagnosticCliOutputContract GetExpectedOutputContract(string? command) =>
        NormalizeCommand(command) switch
        {
            "validate" => DiagnosticCliOutputContract.ValidationReport,
            "export-batch" or "import-db" or "import-nats" or "build-dv8-fixture-import" or "import-dv8-fixture-nats" =>
                DiagnosticCliOutputContract.ImportBatchOrResult,
            "compat-report" => DiagnosticCliOutputContract.LegacyCompatibilityReport,
            "make-diagnose-input-template" => DiagnosticCliOutputContract.DiagnosticInputTemplate,
            "make-diagnose-smoke-fixture" => DiagnosticCliOutputContract.DiagnosticSmokeFixture,
            "self-check-diagnose-offline" => DiagnosticCliOutputContract.OfflineSelfCheckResult,
            "inspect-dies-dat1" => DiagnosticCliOutputContract.LegacyDat1Inspection,
            "export-dies-dat1-config" => DiagnosticCliOutputContract.LegacyDat1ConfigExport,
            "export-dies-dat1-measurements" => DiagnosticCliOutputContract.LegacyDat1MeasurementsExport,
            "scan-dies-acoustic-scalars" => DiagnosticCliOutputContract.LegacyAcousticScalarScanReport,
            "analyze-dies-rms-parameters" => DiagnosticCliOutputContract.LegacyRmsParameterAnalysisReport,
            "build-dv8-diagnosis-export" or "build-dv8-defp-diagnosis-export" =>
                DiagnosticCliOutputContract.LegacyDiagnosisParameterExport,
            "link-dies-dat1-measurements" => DiagnosticCliOutputContract.LegacyDat1MeasurementLinkReport,
            "diagnose-file" => DiagnosticCliOutputContract.LegacyDryRunResult,
            "analyze-diagnose-result" => DiagnosticCliOutputContract.LegacyDryRunAnalysis,
            "make-dv8-expected-report" => DiagnosticCliOutputContract.LegacyExpectedReport,
            "compare-expected-report" => DiagnosticCliOutputContract.LegacyExpectedReportComparison,
            "analyze-expected-velocity-calibration" => DiagnosticCliOutputContract.LegacyVelocityCalibrationReport,
            "compare-diagnose-results" => DiagnosticCliOutputContract.LegacyDryRunComparison,
            "analyze-datasource-diagnosis-result" => DiagnosticCliOutputContract.DataSourceRunAnalysis,
            "diagnose-db" or "diagnose-nats" => DiagnosticCliOutputContract.DataSourceRunResult,
            "request-prognosis-state-nats" or "request-prognosis-date-nats" or "request-diagnosis-nats" =>
                DiagnosticCliOutputContract.DiagnosticsResult,
            "smoke-nats-diagnostics" => DiagnosticCliOutputContract.NatsSmokeTestResult,
            "query-runs-db" or "query-runs-nats" => DiagnosticCliOutputContract.DiagnosticRunQueryResult,
            "cleanup-runs-nats" or "cleanup-runs-db" => DiagnosticCliOutputContract.DiagnosticRunCleanupResult,
            "analyze-run-query-result" or "analyze-run-cleanup-result" => DiagnosticCliOutputContract.RunMaintenanceAnalysis,
            "analyze-prognosis-result" => DiagnosticCliOutputContract.PrognosisAnalysis,
            "export-unsupported-legacy" => DiagnosticCliOutputContract.UnsupportedLegacyReport,
            _ => DiagnosticCliOutputContract.Unknown
        };

    /// <summary>
    /// Counts issues by severity in three passes over the list, and the validity flag depends on
    /// the error count alone. For example, one warning and no errors gives a valid result with
    /// counts 0, 1 and 0. The readiness value is built from the same command string that the result
    /// stores.
    /// </summary>
    private static DiagnosticCliContractValidationResult Build(
        string command,
        DiagnosticCliOutputContract expectedOutput,
        List<DiagnosticCliContractValidationIssue> issues)
    {
        var errors = issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);
        var warnings = issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);
        var info = issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

        return new DiagnosticCliContractValidationResult(
            command,
            errors == 0,
            expectedOutput,
            errors,
            warnings,
            info,
            issues,
            DiagnosticLiveNatsReadinessBuilder.Build(command));
    }

    /// <summary>
    /// Null becomes the empty string. Otherwise the command is trimmed and lowercased with the
    /// invariant culture, so "  Query-Runs-DB " becomes "query-runs-db" under any current culture.
    /// </summary>
    private static string NormalizeCommand(string? command) => command?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// An option counts as given only when its key exists and its value contains a non-whitespace
    /// character. A key mapped to "" or "  " is treated as absent.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Returns the raw value, whitespace included, or null when the key is missing. Each validator
    /// then skips null or blank values itself.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Adds one error with the caller's code and title when the option is missing or blank, and the
    /// detail line names the option as --name.
    /// </summary>
    private static void Require(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name,
        string code,
        string title)
    {
        if (!Has(values, name))
        {
            AddError(issues, code, title, $"Передайте --{name}.");
        }
    }

    /// <summary>
    /// The issue code is derived from the option name, so a missing --out gives
    /// cli.path.out.required. Only presence is checked, not whether the path exists.
    /// </summary>
    private static void RequirePath(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name) =>
        Require(values, issues, name, $"cli.path.{name}.required", $"Не указан обязательный путь --{name}.");

    /// <summary>
    /// Absent options pass. Only a present key whose value is exactly the empty string is reported,
    /// so a whitespace-only value does not raise this error.
    /// </summary>
    private static void ValidateOptionalPath(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        if (values.TryGetValue(name, out var value) && value is not null && value.Length == 0)
        {
            AddError(issues, $"cli.path.{name}.empty", $"Путь --{name} пустой.", $"Передайте непустой --{name} или уберите параметр.");
        }
    }

    /// <summary>
    /// A missing or blank value gets the required error from Require, and ValidateInt then skips
    /// it. So each input produces at most one of the two errors.
    /// </summary>
    private static void RequireInt(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name,
        string code)
    {
        Require(values, issues, name, code, $"Не указан обязательный числовой параметр --{name}.");
        ValidateInt(values, issues, name);
    }

    /// <summary>
    /// Either alias satisfies the requirement, and both values are still checked as integers when
    /// present.
    /// </summary>
    private static void RequireRoute(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues)
    {
        if (!Has(values, "route") && !Has(values, "diagnostic-route"))
        {
            AddError(
                issues,
                "cli.route.required",
                "Не указан обязательный маршрут диагностики.",
                "Передайте --route или --diagnostic-route.");
        }

        ValidateRoute(values, issues);
    }

    /// <summary>
    /// Route values only need to parse as integers here; zero and negative numbers pass.
    /// </summary>
    private static void ValidateRoute(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues)
    {
        ValidateInt(values, issues, "route");
        ValidateInt(values, issues, "diagnostic-route");
    }

    /// <summary>
    /// Accepts what int.TryParse takes under NumberStyles.Integer and the invariant culture:
    /// optional surrounding whitespace and a leading sign. Values outside the Int32 range, such as
    /// 2147483648, get the invalidInt error, as do decimals like 1.5.
    /// </summary>
    private static void ValidateInt(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        var value = Get(values, name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            AddError(issues, $"cli.{name}.invalidInt", $"Параметр --{name} должен быть целым числом.", $"Получено: {value}.");
        }
    }

    /// <summary>
    /// The range is whatever min and max the caller passes, both inclusive, and callers pass 0 as
    /// min to allow zero. A non-integer gets invalidInt and returns, so it never also gets
    /// outOfRange. For limit=0 with 1..500, the detail reports the range 1..500 and the received 0.
    /// </summary>
    private static void ValidatePositiveInt(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name,
        int min,
        int max)
    {
        var text = Get(values, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            AddError(issues, $"cli.{name}.invalidInt", $"Параметр --{name} должен быть целым числом.", $"Получено: {text}.");
            return;
        }

        if (value < min || value > max)
        {
            AddError(issues, $"cli.{name}.outOfRange", $"Параметр --{name} вне допустимого диапазона.", $"Допустимо: {min}..{max}, получено: {value}.");
        }
    }

    /// <summary>
    /// Three forms are accepted, tried in order. First, true or false in any case via
    /// bool.TryParse. Second, any integer such as 0, 1 or 2. Third, the words yes, y, on, no, n or
    /// off after trimming and lowercasing. Only a value matching none of these, such as "maybe",
    /// gets invalidBool.
    /// </summary>
    private static void ValidateBool(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        var text = Get(values, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (bool.TryParse(text, out _))
        {
            return;
        }

        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return;
        }

        var normalized = text.Trim().ToLowerInvariant();
        var boolLike = normalized is "yes" or "y" or "on" or "no" or "n" or "off";
        if (!boolLike)
        {
            AddError(issues, $"cli.{name}.invalidBool", $"Параметр --{name} должен быть boolean.", $"Получено: {text}.");
        }
    }

    /// <summary>
    /// Splits on commas and semicolons, trims each piece and drops empty pieces, so "1,,2; 3"
    /// passes. The first non-integer piece adds one error quoting the whole text and then stops, so
    /// "1,x,y" gives a single error.
    /// </summary>
    private static void ValidateIntList(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        if (!values.TryGetValue(name, out var text) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach (var item in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                AddError(issues, $"cli.{name}.invalidIntList", $"Параметр --{name} должен быть списком целых чисел.", $"Получено: {text}");
                return;
            }
        }
    }

    /// <summary>
    /// Parses with NumberStyles.Float and the invariant culture. A decimal point and an exponent
    /// such as 1.5e-3 are accepted, but a decimal comma such as 0,5 is not. A parsed value below
    /// zero gets outOfRange, so every option checked here must be non-negative; -0.0 is not below
    /// zero and passes.
    /// </summary>
    private static void ValidateDouble(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        var text = Get(values, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            AddError(issues, $"cli.{name}.invalidDouble", $"Параметр --{name} должен быть числом.", $"Получено: {text}.");
            return;
        }

        if (value < 0)
        {
            AddError(issues, $"cli.{name}.outOfRange", $"Параметр --{name} должен быть неотрицательным.", $"Получено: {text}.");
        }
    }

    /// <summary>
    /// Accepts exactly the same values as ValidateBool. Only the issue code suffix invalidBoolean
    /// and the title text differ.
    /// </summary>
    private static void ValidateBoolean(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        var text = Get(values, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (bool.TryParse(text, out _))
        {
            return;
        }

        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return;
        }

        var normalized = text.Trim().ToLowerInvariant();
        if (normalized is "yes" or "y" or "on" or "no" or "n" or "off")
        {
            return;
        }

        AddError(issues, $"cli.{name}.invalidBoolean", $"Параметр --{name} должен быть boolean: true/false.", $"Получено: {text}.");
    }

    /// <summary>
    /// Accepts any text that DateTimeOffset.TryParse understands with the invariant culture.
    /// AssumeLocal makes a value without an offset count as local time rather than UTC. The parsed
    /// value is discarded, since only parseability matters here.
    /// </summary>
    private static void ValidateDate(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string name)
    {
        var text = Get(values, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out _))
        {
            AddError(issues, $"cli.{name}.invalidDate", $"Параметр --{name} должен быть датой/временем.", $"Получено: {text}.");
        }
    }

    /// <summary>
    /// Each bound is first checked on its own. The order check runs only when both are present and
    /// both parse, so an unparseable bound yields its invalidDate error but no range error. Equal
    /// bounds pass; only a from later than till is an error, and the detail prints both values in
    /// the round-trip "o" format.
    /// </summary>
    private static void ValidateDateRange(
        IReadOnlyDictionary<string, string> values,
        List<DiagnosticCliContractValidationIssue> issues,
        string fromName,
        string tillName)
    {
        ValidateDate(values, issues, fromName);
        ValidateDate(values, issues, tillName);

        var from = Get(values, fromName);
        var till = Get(values, tillName);
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(till))
        {
            return;
        }

        if (DateTimeOffset.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var fromValue) &&
            DateTimeOffset.TryParse(till, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var tillValue) &&
            fromValue > tillValue)
        {
            AddError(issues, "cli.dateRange.invalid", "Начало периода позже конца периода.", $"{fromName}={fromValue:o}, {tillName}={tillValue:o}.");
        }
    }

    /// <summary>
    /// Each of these three helpers only appends an issue with a fixed severity. None of them stops
    /// validation, and Build counts the entries later.
    /// </summary>
    private static void AddError(
        List<DiagnosticCliContractValidationIssue> issues,
        string code,
        string title,
        string? details) =>
        issues.Add(new DiagnosticCliContractValidationIssue(DiagnosisParameterImportIssueSeverity.Error, code, title, details));

    /// <summary>
    /// Warnings are counted in the result but never make it invalid.
    /// </summary>
    private static void AddWarning(
        List<DiagnosticCliContractValidationIssue> issues,
        string code,
        string title,
        string? details) =>
        issues.Add(new DiagnosticCliContractValidationIssue(DiagnosisParameterImportIssueSeverity.Warning, code, title, details));

    /// <summary>
    /// Info entries are counted separately and do not affect validity. Validate adds one only when
    /// no other issue exists.
    /// </summary>
    private static void AddInfo(
        List<DiagnosticCliContractValidationIssue> issues,
        string code,
        string title,
        string? details) =>
        issues.Add(new DiagnosticCliContractValidationIssue(DiagnosisParameterImportIssueSeverity.Info, code, title, details));
}
