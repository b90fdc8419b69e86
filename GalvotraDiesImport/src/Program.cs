using System.CommandLine;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Galvotra.Db;
using Galvotra.Diagnostics;
using Galvotra.Nats;

namespace Galvotra.DiesImport;

/// <summary>
/// <c>GalvotraDiesImport &lt;command&gt; --option value …</c>: the command line is checked by
/// <see cref="DiagnosticCliContractValidator"/>, then the command runs and writes its JSON to --out
/// (or stdout) and its --markdown / --csv where it has them. Exit codes: 0 done, 1 failed or
/// invalid input, 2 bad command line, 3 command not available yet.
/// </summary>
static class Program
{
    static readonly JsonSerializerOptions JsonOptions = new(DiagnosticTransportJson.Options)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var commandArgument = new Argument<string?>("command") { Description = "Command of the diagnostics CLI contract", Arity = ArgumentArity.ZeroOrOne };
        var root = new RootCommand("GALVOTRA legacy DIES diagnostics tool: GalvotraDiesImport <command> --option value ...") { commandArgument };
        root.TreatUnmatchedTokensAsErrors = false;
        var parseResult = root.Parse(args);
        if (parseResult.Action is not null)
            return parseResult.Invoke(new InvocationConfiguration { Output = output, Error = error });

        // Every unmatched token is "--name" followed by its value; a name followed by another name
        // (or by nothing) is a flag and reads as "true".
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tokens = parseResult.UnmatchedTokens;
        for (var i = 0; i < tokens.Count; i++)
        {
            if (!tokens[i].StartsWith("--", StringComparison.Ordinal) || tokens[i].Length == 2)
            {
                error.WriteLine($"unexpected argument '{tokens[i]}'; options are written --name value");
                return 2;
            }

            var hasValue = i + 1 < tokens.Count && !tokens[i + 1].StartsWith("--", StringComparison.Ordinal);
            options[tokens[i][2..]] = hasValue ? tokens[++i] : "true";
        }

        var command = parseResult.GetValue(commandArgument);
        var validation = DiagnosticCliContractValidator.Validate(command, options);
        foreach (var issue in validation.Issues.Where(x => x.Severity != DiagnosisParameterImportIssueSeverity.Info))
            error.WriteLine($"{issue.Severity}: {issue.Code}: {issue.Title} {issue.Details}");
        if (!validation.IsValid)
            return 2;

        try
        {
            return Dispatch(validation.Command, options, output, error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException
                                       or ApplicationException or NotSupportedException or FormatException or TimeoutException
                                       or System.Data.Common.DbException)
        {
            error.WriteLine($"{validation.Command}: {ex.Message}");
            return 1;
        }
    }

    static int Dispatch(string command, Dictionary<string, string> options, TextWriter output, TextWriter error)
    {
        switch (command)
        {
            case "validate":
            {
                var report = DiagnosisParameterImportValidator.Validate(ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]));
                WriteOutputs(options, output, report);
                error.WriteLine($"validate: {(report.IsValid ? "valid" : "invalid")}, errors {report.ErrorCount}, warnings {report.WarningCount}");
                return report.IsValid ? 0 : 1;
            }
            case "compat-report":
            {
                var report = DiagnosticLegacyCompatibilityAnalyzer.Analyze(ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]));
                WriteOutputs(options, output, report);
                error.WriteLine($"compat-report: parameters {report.ParameterCount}, scripts {report.ScriptCount}, algorithms {report.AlgorithmCount}, " +
                                $"errors {report.ErrorCount}, warnings {report.WarningCount}, info {report.InfoCount}");
                return 0;
            }
            case "export-batch":
            case "import-db":
            case "import-nats":
            {
                // The export is checked as diagnose-file checks it; nothing is written or stored
                // from an export with errors.
                var export = ReadJson<LegacyDiesDiagnosisParameterExport>(options["file"]);
                var report = DiagnosisParameterImportValidator.Validate(export);
                foreach (var issue in report.Issues.Where(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error))
                    error.WriteLine($"Error: {issue.Code}: {issue.Message}");
                if (!report.IsValid)
                    return 1;

                var batch = LegacyDiesDiagnosisParameterImporter.BuildBatch(export);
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
                var fixture = DiagnosticLegacySyntheticFixtureBuilder.Build(new DiagnosticLegacySyntheticFixtureOptions(
                    Uid: GetInt(options, "uid") ?? 9001,
                    DiagnosticRouteId: GetRoute(options) ?? 7001,
                    Date: GetDate(options, "date"),
                    SampleCount: GetInt(options, "sample-count") ?? 64,
                    UpperFreq: GetInt(options, "upper-freq") ?? 100,
                    IncludeScalar: GetBool(options, "include-scalar") ?? true,
                    IncludeSpectrum: GetBool(options, "include-spectrum") ?? true,
                    IncludeSignal: GetBool(options, "include-signal") ?? true));
                var dir = options.GetValueOrDefault("out-dir") ?? options["out"];
                Directory.CreateDirectory(dir);
                WriteJson(Path.Combine(dir, "synthetic-legacy-export.json"), fixture.Export);
                WriteJson(Path.Combine(dir, "synthetic-diagnostic-inputs.json"), fixture.Input);
                output.WriteLine(fixture.Description);
                foreach (var line in fixture.RecommendedCommands)
                    output.WriteLine(line);
                return GetBool(options, "run") == true ? NotAvailable("make-diagnose-smoke-fixture --run (diagnose-file)", error) : 0;
            }
            case "make-diagnose-input-template":
            {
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
                var compat = options.GetValueOrDefault("compat") ?? options.GetValueOrDefault("compatibility") ?? options.GetValueOrDefault("compat-report");
                var analysis = options.GetValueOrDefault("analysis") ?? options.GetValueOrDefault("dry-run-analysis");
                var report = DiagnosticLegacyUnsupportedReportBuilder.Build(
                    compat is null ? null : ReadJson<DiagnosticLegacyCompatibilityReport>(compat),
                    analysis is null ? null : ReadJson<DiagnosticLegacyDryRunAnalysis>(analysis));
                WriteOutputs(options, output, report,
                    () => DiagnosticLegacyUnsupportedReportExporter.ToMarkdown(report),
                    () => DiagnosticLegacyUnsupportedReportExporter.ToCsv(report));
                return 0;
            }
            default:
                return NotAvailable(command, error);
        }
    }

    static int NotAvailable(string command, TextWriter error)
    {
        error.WriteLine($"{command}: not available yet in this build (its diagnostics engine is not written yet)");
        return 3;
    }

    /// <summary>
    /// Settings come from the hub's ini (--config, default the hub's path): [db] address, port,
    /// dbname, login, password; an option of the same name wins.
    /// </summary>
    static DiagnosisParameterImportResult ImportDb(DiagnosisParameterImportBatch batch, Dictionary<string, string> options)
    {
        var config = LoadConfig(options);
        var db = config.GetSection("db");
        string Setting(string name, string fallback) => options.GetValueOrDefault(name) ?? db.GetValue(name, fallback)!;
        Json.TargetIsPostgres = true;
        using var database = new Database(
            address: Setting("address", "127.0.0.1"),
            port: ushort.Parse(Setting("port", "5432"), CultureInfo.InvariantCulture),
            dbname: Setting("dbname", "galvotra"),
            login: Setting("login", "galvotra"),
            password: Setting("password", "galvotra"));
        database.Init();
        return database.SaveDiagnosisParameters(batch);
    }

    /// <summary>
    /// Settings come from the hub's ini [nats] section (server1…, login, password, conn_policy);
    /// --server, --login and --password win.
    /// </summary>
    static DiagnosisParameterImportResult ImportNats(DiagnosisParameterImportBatch batch, Dictionary<string, string> options)
    {
        var nats = LoadConfig(options).GetSection("nats");
        List<string> servers = options.TryGetValue("server", out var server)
            ? [server]
            : nats.GetChildren().Where(x => x.Key.StartsWith("server", StringComparison.Ordinal)).OrderBy(x => x.Key.Length).ThenBy(x => x.Key).Select(x => x.Value!).ToList();
        if (servers.Count == 0)
            servers.Add("nats://127.0.0.1:4222");
        var login = options.GetValueOrDefault("login") ?? nats.GetValue("login", "galvotra")!;
        var password = options.GetValueOrDefault("password") ?? nats.GetValue("password", "")!;
        if (!Enum.TryParse(nats.GetValue("conn_policy", nameof(ServerConnPolicy.AsDefined)), true, out ServerConnPolicy policy))
            throw new FormatException("invalid NATS server connection policy");
        Json.TargetIsPostgres = false;
        var source = new GalvotraNats(servers.Select(x => new UriBuilder(x) { UserName = login, Password = password }.Uri), policy);
        source.Init();
        try
        {
            return source.SaveDiagnosisParameters(batch);
        }
        finally
        {
            source.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    static IConfigurationRoot LoadConfig(Dictionary<string, string> options)
    {
        var config = AppConfig.Load(Path.GetFullPath(options.GetValueOrDefault("config") ?? AppConfig.GetConfigFilePath()));
        AppConfig.NodeGuid = config.GetSection("local").GetValue("node_guid", Guid.NewGuid());
        return config;
    }

    static T ReadJson<T>(string path)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException($"{path}: empty JSON");

    static void WriteJson<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));

    static void WriteOutputs<T>(Dictionary<string, string> options, TextWriter output, T value, Func<string>? markdown = null, Func<string>? csv = null)
    {
        if (options.TryGetValue("out", out var path))
            WriteJson(path, value);
        else
            output.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
        if (markdown is not null && (options.GetValueOrDefault("markdown") ?? options.GetValueOrDefault("md")) is { } md)
            File.WriteAllText(md, markdown());
        if (csv is not null && options.TryGetValue("csv", out var csvPath))
            File.WriteAllText(csvPath, csv());
    }

    static int? GetInt(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var text) ? int.Parse(text, CultureInfo.InvariantCulture) : null;

    static int? GetRoute(Dictionary<string, string> options) => GetInt(options, "route") ?? GetInt(options, "diagnostic-route");

    static DateTimeOffset? GetDate(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var text) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal) : null;

    /// <summary>The same spellings the contract accepts: true/false, numbers (0 is false), yes/no, y/n, on/off.</summary>
    static bool? GetBool(Dictionary<string, string> options, string name)
    {
        if (!options.TryGetValue(name, out var text))
            return null;
        if (bool.TryParse(text, out var value))
            return value;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return number != 0;
        return text.Trim().ToLowerInvariant() is "yes" or "y" or "on";
    }
}
