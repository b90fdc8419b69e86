/*
 * Finds diagnostic parameters in a legacy SQL dump report whose latest value is at, above or near
 * the upper limit, and ranks them as candidates for limit-sensitivity checks. AnalyzeJson
 * deserializes the dump and passes it to Analyze. Analyze matches each latest parameter to a
 * reference parameter by a normalized name-and-scheme key, pulls identifiers out of that
 * reference's scripts, and builds a suggested command-line override. BuildVariableSummary
 * separately counts how many reference parameters mention each fixed variable name. The only
 * shared state is the static regex and variable list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyLimitSensitivityAnalyzer
{
    /// <summary>
    /// An identifier is a Latin or Cyrillic letter or underscore, followed by letters, digits or
    /// underscores.
    /// </summary>
    private static readonly Regex IdentifierRegex = new("[A-Za-zА-Яа-я_][A-Za-zА-Яа-я0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Latin and Cyrillic spellings are separate entries, so each is counted on its own; their
    /// order here is irrelevant because the summary is re-sorted.
    /// </summary>
    private static readonly string[] ImportantVariables =
    [
        "Smax",
        "Fo",
        "F0",
        "Fzub",
        "Fзуб",
        "Fu",
        "Fск"
    ];

    public static DiagnosticLegacyLimitSensitivityReport AnalyzeJson(
        string json,
        DiagnosticLegacyLimitSensitivityOptions? options = null)
    {
        // The JSON literal null passes this check and then fails with InvalidOperationException
        // below.
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON отчёта dump пустой.", nameof(json));

        // Web defaults expect camelCase names; the case-insensitive flag also accepts PascalCase
        // names.
        var report = JsonSerializer.Deserialize<DiagnosticLegacySqlDumpReport>(
                         json,
                         new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true })
                     ?? throw new InvalidOperationException("JSON не содержит DiagnosticLegacySqlDumpReport.");

        return Analyze(report, options);
    }

    public static DiagnosticLegacyLimitSensitivityReport Analyze(
        DiagnosticLegacySqlDumpReport report,
        DiagnosticLegacyLimitSensitivityOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        options ??= new DiagnosticLegacyLimitSensitivityOptions();

        var warnings = new List<string>();
        // This is only a warning: the report is still built, with no candidates.
        if (report.LatestDParams.Count == 0)
            warnings.Add("В dump report нет latest dparams: нечего анализировать по уставкам.");

        // When several reference parameters share a key, the first one wins.
        var referenceByName = report.ReferenceParameters
            .GroupBy(x => NormalizeKey(x.Name, x.ProcSchemeName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        var variableSummary = BuildVariableSummary(report.ReferenceParameters);

        var candidates = new List<LegacyLimitSensitivityCandidate>();
        foreach (var param in report.LatestDParams)
        {
            // A zero limit is skipped because the ratio would divide by zero.
            if (param.Value is null || param.HiLimit is null) continue;
            if (Math.Abs(param.HiLimit.Value) <= double.Epsilon) continue;

            var ratio = param.Value.Value / param.HiLimit.Value;
            // A negative value under a positive limit is dropped even though its ratio was
            // computed, e.g. value -5 with limit 10.
            if (param.Value.Value < 0 && param.HiLimit.Value > 0) continue;

            // Exceeded includes values equal within tolerance: value 100 with limit 100.00000005
            // differs by 5e-8, which is within 1e-7, so it is exceeded.
            var isExceeded = param.Value.Value > param.HiLimit.Value || NearlyEqual(param.Value.Value, param.HiLimit.Value);
            // The range is inclusive, and a parameter can be both exceeded and near.
            var isNear = ratio >= options.NearRatioLow && ratio <= options.NearRatioHigh;
            if (!isExceeded && !isNear) continue;

            // If no reference matches, it stays null, ExtractVariables yields nothing and the
            // reference fields in the candidate are null.
            referenceByName.TryGetValue(NormalizeKey(param.Name, param.ProcSchemeName), out var reference);
            var variables = ExtractVariables(reference).ToArray();

            // The override sets hi to the current value; G17 and the invariant culture give a
            // round-trippable number with a dot as the decimal point.
            var suggested = $"--limit-override \"{param.DpId.ToString(CultureInfo.InvariantCulture)}:hi={param.Value.Value.ToString("G17", CultureInfo.InvariantCulture)}\"";
            if (variables.Any(x => string.Equals(x, "Smax", StringComparison.OrdinalIgnoreCase)))
                suggested += " или --legacy-var \"Smax=<новое значение>\"";

            var kind = isExceeded
                ? "значение уже выше/на HiLimit: изменение предела должно изменить силу/состояние"
                : "значение близко к HiLimit: хороший кандидат для ручной проверки старый DIES ↔ Backend";

            // The margin is HiLimit minus Value and is negative when exceeded, e.g. value 12 and
            // limit 10 give margin -2 and ratio 1.2.
            candidates.Add(new LegacyLimitSensitivityCandidate(
                param.DpId,
                param.Name,
                param.ProcSchemeName,
                param.PointNo,
                param.TargetNo,
                param.Value,
                param.LoLimit,
                param.HiLimit,
                ratio,
                param.HiLimit.Value - param.Value.Value,
                isExceeded,
                isNear,
                reference?.Name,
                reference?.HiLimitScript,
                reference?.LoLimitScript,
                variables,
                suggested,
                kind));
        }

        // Exceeded candidates come first, then those closest to ratio 1 (0.98 before 0.95), then
        // by id. A TopCount below 1 still keeps one candidate.
        candidates = candidates
            .OrderByDescending(x => x.IsExceeded)
            .ThenBy(x => Math.Abs((x.HiRatio ?? 0) - 1))
            .ThenBy(x => x.ParameterId)
            .Take(Math.Max(1, options.TopCount))
            .ToList();

        // These counts are dump totals, not candidate counts.
        return new DiagnosticLegacyLimitSensitivityReport(
            report.SelectedDiagnosisId,
            report.UnitId,
            report.LatestDParams.Count,
            report.LatestDStates.Count,
            variableSummary,
            candidates,
            warnings);
    }

    /// <summary>
    /// The count is the number of parameters whose scripts mention the variable, not the number of
    /// scripts. Examples are capped at five per variable, in discovery order.
    /// </summary>
    private static IReadOnlyList<LegacyLimitVariableSummary> BuildVariableSummary(IReadOnlyList<LegacyDiesDumpReferenceParameter> referenceParameters)
    {
        var result = new List<LegacyLimitVariableSummary>();
        foreach (var variable in ImportantVariables)
        {
            var examples = new List<string>();
            var count = 0;
            foreach (var param in referenceParameters)
            {
                var scripts = EnumerateScripts(param).Where(x => ContainsIdentifier(x, variable)).ToArray();
                if (scripts.Length == 0) continue;
                count++;
                foreach (var script in scripts.Take(5))
                {
                    if (examples.Count < 5) examples.Add($"{param.Name}: {script}");
                }
            }

            if (count > 0)
                result.Add(new LegacyLimitVariableSummary(variable, count, examples));
        }

        // The most-referenced variables come first; ties are ordered by name.
        return result
            .OrderByDescending(x => x.ReferenceParameterCount)
            .ThenBy(x => x.Variable)
            .ToArray();
    }

    /// <summary>
    /// Yields distinct identifiers lazily in script order, ignoring case and keeping the first
    /// spelling seen.
    /// </summary>
    private static IEnumerable<string> ExtractVariables(LegacyDiesDumpReferenceParameter? parameter)
    {
        if (parameter is null) yield break;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in EnumerateScripts(parameter))
        {
            foreach (Match match in IdentifierRegex.Matches(script))
            {
                var value = match.Value;
                if (IsFunctionOrConstant(value)) continue;
                if (!seen.Add(value)) continue;
                yield return value;
            }
        }
    }

    /// <summary>
    /// The comparison ignores case, so a variable named e or PI is dropped as well.
    /// </summary>
    private static bool IsFunctionOrConstant(string value)
    {
        return value.Equals("Pi", StringComparison.OrdinalIgnoreCase)
               || value.Equals("E", StringComparison.OrdinalIgnoreCase)
               || value.Equals("min", StringComparison.OrdinalIgnoreCase)
               || value.Equals("max", StringComparison.OrdinalIgnoreCase)
               || value.Equals("sqrt", StringComparison.OrdinalIgnoreCase)
               || value.Equals("abs", StringComparison.OrdinalIgnoreCase)
               || value.Equals("sin", StringComparison.OrdinalIgnoreCase)
               || value.Equals("cos", StringComparison.OrdinalIgnoreCase)
               || value.Equals("tan", StringComparison.OrdinalIgnoreCase)
               || value.Equals("log", StringComparison.OrdinalIgnoreCase)
               || value.Equals("ln", StringComparison.OrdinalIgnoreCase)
               || value.Equals("exp", StringComparison.OrdinalIgnoreCase)
               || value.Equals("pow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank scripts are skipped; the yield order sets the order of both variables and examples.
    /// </summary>
    private static IEnumerable<string> EnumerateScripts(LegacyDiesDumpReferenceParameter parameter)
    {
        if (!string.IsNullOrWhiteSpace(parameter.HiLimitScript)) yield return parameter.HiLimitScript;
        if (!string.IsNullOrWhiteSpace(parameter.LoLimitScript)) yield return parameter.LoLimitScript;
        if (!string.IsNullOrWhiteSpace(parameter.MainScript)) yield return parameter.MainScript;
        if (!string.IsNullOrWhiteSpace(parameter.Algorithm)) yield return parameter.Algorithm;
        if (!string.IsNullOrWhiteSpace(parameter.LeftBoundScript)) yield return parameter.LeftBoundScript;
        if (!string.IsNullOrWhiteSpace(parameter.RightBoundScript)) yield return parameter.RightBoundScript;
        if (!string.IsNullOrWhiteSpace(parameter.GearMeshFrequencyScript)) yield return parameter.GearMeshFrequencyScript;
    }

    /// <summary>
    /// Matches whole identifiers only, so Fo is not found inside Fout.
    /// </summary>
    private static bool ContainsIdentifier(string expression, string variable)
    {
        return IdentifierRegex.Matches(expression).Any(x => string.Equals(x.Value, variable, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, name " Smax 1" with scheme "Scheme" gives "smax1|scheme".
    /// </summary>
    private static string NormalizeKey(string? name, string? scheme)
    {
        return NormalizeText(name) + "|" + NormalizeText(scheme);
    }

    private static string NormalizeText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
    }

    private static bool NearlyEqual(double left, double right)
    {
        // The tolerance is an absolute 1e-9 when |right| is 1 or less, and relative (1e-9 times
        // |right|) above that.
        return Math.Abs(left - right) <= Math.Max(1e-9, Math.Abs(right) * 1e-9);
    }
}
