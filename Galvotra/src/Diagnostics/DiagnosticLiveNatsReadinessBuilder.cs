/*
 * Describes what each live NATS command needs before it runs: the hub API methods that must be
 * registered, the commands to run first, and notes for the operator. Build normalizes the command
 * text and picks one of six fixed entries, returning null for anything else. Create filters and
 * deduplicates the lists. IsApiMethodUnavailable recognizes server error text that signals an
 * unregistered method, and BuildApiMethodUnavailableMessage calls Build so its message can name
 * every method the command requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

public static class DiagnosticLiveNatsReadinessBuilder
{
    /// <summary>
    /// The query and cleanup pair used by the smoke command. It is also appended to each live
    /// request command's method list, so those commands require the smoke methods as well.
    /// </summary>
    private static readonly string[] RunMaintenanceSmokeMethods =
    {
        "queryDiagnosticRuns",
        "cleanupDiagnosticRuns"
    };

    private static readonly string[] DiagnosisDataMethods =
    {
        "getDiagnosticRoutes",
        "getMeasureRoutes",
        "getDiagnosisParameters",
        "getArchive",
        "getMeasurementSamples",
        "putDiagnosticHistory"
    };

    /// <summary>
    /// Shares queryDiagnosticRuns with RunMaintenanceSmokeMethods; Create's Distinct removes the
    /// repeat, so each method is listed once in the required set.
    /// </summary>
    private static readonly string[] PrognosisDataMethods =
    {
        "getDiagnosticHistory",
        "queryDiagnosticRuns",
        "getDiagnosticRoutes",
        "getDiagnosisParameters"
    };

    /// <summary>
    /// Matching ignores case and surrounding whitespace: " Query-Runs-NATS " selects the
    /// query-runs-nats entry, and the stored Command is the normalized form. Null or blank input
    /// becomes an empty string and yields null.
    /// </summary>
    public static DiagnosticLiveNatsReadiness? Build(string command)
    {
        var normalized = Normalize(command);

        // Worked example for request-prognosis-date-nats: Prepend yields prognosisForDateRequest,
        // the 4 prognosis methods, then the 2 smoke methods. That is 7 items with
        // queryDiagnosticRuns twice, so Create keeps 6. For request-diagnosis-nats the 9 items
        // have no repeats.
        return normalized switch
        {
            "smoke-nats-diagnostics" => Create(
                normalized,
                primaryApiMethod: "queryDiagnosticRuns",
                methods: RunMaintenanceSmokeMethods,
                recommendedPreflightCommands: Array.Empty<string>(),
                notes: new[]
                {
                    "Безопасный smoke: cleanupDiagnosticRuns вызывается только с dryRun=true.",
                    "Этот smoke надо прогнать до request-diagnosis-nats/prognosis live-команд."
                }),

            "query-runs-nats" => Create(
                normalized,
                primaryApiMethod: "queryDiagnosticRuns",
                methods: new[] { "queryDiagnosticRuns" },
                recommendedPreflightCommands: new[] { "smoke-nats-diagnostics" },
                notes: new[] { "Метод только читает нормализованные diagnosis_run/diagnosis_state." }),

            "cleanup-runs-nats" => Create(
                normalized,
                primaryApiMethod: "cleanupDiagnosticRuns",
                methods: new[] { "cleanupDiagnosticRuns" },
                recommendedPreflightCommands: new[] { "smoke-nats-diagnostics --dry-run true" },
                notes: new[] { "Перед реальным удалением обязательно сначала выполнить dryRun=true." }),

            "request-diagnosis-nats" => Create(
                normalized,
                primaryApiMethod: "diagnosisRequest",
                methods: Prepend("diagnosisRequest", DiagnosisDataMethods, RunMaintenanceSmokeMethods),
                recommendedPreflightCommands: new[]
                {
                    "smoke-nats-diagnostics",
                    "analyze-diagnose-result --file <dry-run-result.json> --markdown preflight.md"
                },
                notes: new[]
                {
                    "Команда запускает live-диагностику, а не dry-run.",
                    "Если API Server ещё не зарегистрировал diagnosisRequest, команда должна завершиться понятной apiMethodUnavailable ошибкой.",
                    "Сначала подготовьте offline diagnostic-inputs.json и убедитесь, что preflight readyForLive=true."
                }),

            "request-prognosis-date-nats" => Create(
                normalized,
                primaryApiMethod: "prognosisForDateRequest",
                methods: Prepend("prognosisForDateRequest", PrognosisDataMethods, RunMaintenanceSmokeMethods),
                recommendedPreflightCommands: new[]
                {
                    "smoke-nats-diagnostics",
                    "analyze-prognosis-result --file <diagnostics-result-or-prognosis.json> --markdown prognosis.md"
                },
                notes: new[]
                {
                    "Команда строит прогноз на дату через live Hub/API контур.",
                    "Для качества прогноза нужна доступная история диагностики."
                }),

            "request-prognosis-state-nats" => Create(
                normalized,
                primaryApiMethod: "prognosisForStateRequest",
                methods: Prepend("prognosisForStateRequest", PrognosisDataMethods, RunMaintenanceSmokeMethods),
                recommendedPreflightCommands: new[]
                {
                    "smoke-nats-diagnostics",
                    "analyze-prognosis-result --file <diagnostics-result-or-prognosis.json> --markdown prognosis.md"
                },
                notes: new[]
                {
                    "Команда строит прогноз даты достижения состояния через live Hub/API контур.",
                    "Для качества прогноза нужна доступная история диагностики."
                }),

            _ => null
        };
    }

    /// <summary>
    /// Does a case-insensitive substring match against known markers of a missing method, and
    /// returns false for null or whitespace. Any error containing "not a function" anywhere in its
    /// text counts as a match.
    /// </summary>
    public static bool IsApiMethodUnavailable(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return false;

        return error.Contains("baseCRUD[method] is not a function", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("unknown sys method", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("unknown method", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("not a function", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("apiMethodUnavailable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the operator message for a command whose method was not found on the server.
    /// </summary>
    public static string BuildApiMethodUnavailableMessage(
        string command,
        string primaryApiMethod,
        string? originalError)
    {
        var readiness = Build(command);
        // If the command is unknown or has no required methods, only primaryApiMethod is listed.
        // Otherwise every required method is joined with ", ". The command is shown exactly as
        // passed, not normalized, and a null originalError interpolates as empty text.
        var methods = readiness is null || readiness.RequiredApiMethods.Count == 0
            ? primaryApiMethod
            : string.Join(", ", readiness.RequiredApiMethods);

        return
            $"API Server не готов к live NATS-команде '{command}': метод '{primaryApiMethod}' не зарегистрирован или не подключен. " +
            $"Проверьте регистрацию прямых hub-методов: {methods}. " +
            "Сначала прогоните smoke-nats-diagnostics и убедитесь, что hub.queryDiagnosticRuns/hub.cleanupDiagnosticRuns доступны. " +
            $"Исходная ошибка: {originalError}";
    }

    /// <summary>
    /// Null and whitespace entries are dropped from all three lists. Methods and preflight commands
    /// are also deduplicated with ordinal comparison, while notes are not. ToArray is what actually
    /// enumerates Prepend's lazy sequence.
    /// </summary>
    private static DiagnosticLiveNatsReadiness Create(
        string command,
        string primaryApiMethod,
        IEnumerable<string> methods,
        IEnumerable<string> recommendedPreflightCommands,
        IEnumerable<string> notes)
    {
        return new DiagnosticLiveNatsReadiness(
            command: command,
            primaryApiMethod: primaryApiMethod,
            requiredApiMethods: methods.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray(),
            recommendedPreflightCommands: recommendedPreflightCommands.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray(),
            notes: notes.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
    }

    /// <summary>
    /// Lazy iterator that yields first, then each group's items in turn. Nothing runs until the
    /// sequence is enumerated, which happens in Create.
    /// </summary>
    private static IEnumerable<string> Prepend(string first, params IEnumerable<string>[] groups)
    {
        yield return first;

        foreach (var group in groups)
        {
            foreach (var item in group)
            {
                yield return item;
            }
        }
    }

    private static string Normalize(string? command)
    {
        return command?.Trim().ToLowerInvariant() ?? string.Empty;
    }
}
