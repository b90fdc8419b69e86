/*
 * Compares two offline legacy dry-run results and returns a sorted list of typed differences plus
 * per-category counts. Compare runs fixed passes in order: top-level state and input counts, run
 * summaries, preflight analyses, per-state records, and optionally calculation traces. Each pass
 * appends to one shared list. States and trace items are matched across the two sides by a key
 * built from the parameter id, or from route, kind and tag. An empty list means the runs match,
 * and the list is then ordered by severity and identifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Compares two offline legacy dry-run results.
/// </summary>
public static class DiagnosticLegacyDryRunComparer
{
    /// <summary>
    /// Both results must be non-null, and so must their Result, CompatibilityReport and
    /// ValidationReport, since the passes read these without checks. Any difference at all,
    /// including trace warnings, makes the comparison report a mismatch, because the match flag is
    /// just an empty difference list.
    /// </summary>
    public static DiagnosticLegacyDryRunComparison Compare(
        DiagnosticLegacyDryRunResult left,
        DiagnosticLegacyDryRunResult right,
        DiagnosticLegacyDryRunComparisonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // Without options, a default set is built in place with the labels left and right, a
        // tolerance of 1e-9 and the trace pass enabled.
        options ??= new DiagnosticLegacyDryRunComparisonOptions("left", "right", 0.000000001, true);

        var differences = new List<DiagnosticLegacyDryRunDifference>();
        // A negative tolerance is raised to 0, so values must then match exactly; the clamped
        // value is also the one reported back in the comparison.
        var tolerance = Math.Max(0, options.Tolerance);

        CompareTopLevel(left, right, differences);
        CompareSummaries(left.Result.Summary, right.Result.Summary, differences);
        CompareAnalyses(left, right, differences);
        // Missing state lists are treated as empty, so one null side reports every state on the
        // other side as missing rather than throwing. The return value counts only keys found on
        // both sides.
        var comparedStateCount = CompareStates(left.Result.States ?? Array.Empty<DiagnosticStateRecord>(), right.Result.States ?? Array.Empty<DiagnosticStateRecord>(), tolerance, differences);

        if (options.IncludeTrace)
        {
            CompareTraces(left.Result.CalculationTrace, right.Result.CalculationTrace, differences);
        }

        // The counts are taken by difference code. The fault bucket also takes the top-level
        // result.state.changed difference, and the summary, preflight and trace buckets match by
        // code prefix. For example, trace.item.missingInLeft is counted under trace.
        var summary = new DiagnosticLegacyDryRunComparisonSummary(
            left.Result.States?.Count ?? 0,
            right.Result.States?.Count ?? 0,
            comparedStateCount,
            differences.Count(x => x.Code == "state.missingInLeft"),
            differences.Count(x => x.Code == "state.missingInRight"),
            differences.Count(x => x.Code == "state.status.changed"),
            differences.Count(x => x.Code == "state.fault.changed" || x.Code == "result.state.changed"),
            differences.Count(x => x.Code == "state.value.changed"),
            differences.Count(x => x.Code.StartsWith("summary.", StringComparison.Ordinal)),
            differences.Count(x => x.Code.StartsWith("preflight.", StringComparison.Ordinal)),
            differences.Count(x => x.Code.StartsWith("trace.", StringComparison.Ordinal)));

        // Ordering puts higher severity enum values first, then ascending parameter id, then route
        // item id, then code. Differences without ids sort as int.MaxValue, so top-level, summary
        // and preflight entries fall after keyed ones of the same severity. OrderBy is stable, so
        // exact ties keep the order in which the passes added them.
        return new DiagnosticLegacyDryRunComparison(
            options.LeftName,
            options.RightName,
            tolerance,
            differences.Count == 0,
            left.Result.State,
            right.Result.State,
            summary,
            differences
                .OrderByDescending(x => x.Severity)
                .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
                .ThenBy(x => x.RouteItemId ?? int.MaxValue)
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ToArray());
    }

    /// <summary>
    /// Adds an Error when the aggregate result state differs. Changed input counts are Warnings,
    /// while changed compatibility or validation error counts are Errors. None of these carry a
    /// field except the result state.
    /// </summary>
    private static void CompareTopLevel(
        DiagnosticLegacyDryRunResult left,
        DiagnosticLegacyDryRunResult right,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        // This difference carries no parameter or route id, so it sorts after keyed Errors in the
        // final ordering.
        if (left.Result.State != right.Result.State)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Error,
                "result.state.changed",
                "Итоговое состояние изменилось.",
                "Offline dry-run вернул другое итоговое состояние агрегата.",
                left.Result.State.ToString(),
                right.Result.State.ToString(),
                Field: "Result.State"));
        }

        CompareInt("input.scalar.count", "Количество scalar-входов изменилось.", left.InputScalarCount, right.InputScalarCount, differences, DiagnosisParameterImportIssueSeverity.Warning);
        CompareInt("input.spectrum.count", "Количество spectrum-входов изменилось.", left.InputSpectrumCount, right.InputSpectrumCount, differences, DiagnosisParameterImportIssueSeverity.Warning);
        CompareInt("input.signal.count", "Количество signal-входов изменилось.", left.InputSignalCount, right.InputSignalCount, differences, DiagnosisParameterImportIssueSeverity.Warning);
        CompareInt("compatibility.error.count", "Количество compatibility errors изменилось.", left.CompatibilityReport.ErrorCount, right.CompatibilityReport.ErrorCount, differences, DiagnosisParameterImportIssueSeverity.Error);
        CompareInt("validation.error.count", "Количество validation errors изменилось.", left.ValidationReport.ErrorCount, right.ValidationReport.ErrorCount, differences, DiagnosisParameterImportIssueSeverity.Error);
    }

    /// <summary>
    /// Reports presence once and stops when exactly one side has a summary, so field differences
    /// are only produced when both are present. All field differences here are Warnings.
    /// </summary>
    private static void CompareSummaries(
        DiagnosticRunSummary? left,
        DiagnosticRunSummary? right,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        if (left is null && right is null)
        {
            return;
        }

        if (left is null || right is null)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Error,
                "summary.presence.changed",
                "Наличие summary изменилось.",
                "Один результат содержит DiagnosticRunSummary, второй нет.",
                left is null ? "null" : "present",
                right is null ? "null" : "present",
                Field: "Summary"));
            return;
        }

        CompareSummaryField("summary.inputTotal.changed", "InputTotalCount", left.InputTotalCount, right.InputTotalCount, differences);
        CompareSummaryField("summary.inputReady.changed", "InputReadyCount", left.InputReadyCount, right.InputReadyCount, differences);
        CompareSummaryField("summary.inputMissing.changed", "InputMissingCount", left.InputMissingCount, right.InputMissingCount, differences);
        CompareSummaryField("summary.inputUnsupported.changed", "InputUnsupportedCount", left.InputUnsupportedCount, right.InputUnsupportedCount, differences);
        CompareSummaryField("summary.stateTotal.changed", "StateTotalCount", left.StateTotalCount, right.StateTotalCount, differences);
        CompareSummaryField("summary.stateCalculated.changed", "StateCalculatedCount", left.StateCalculatedCount, right.StateCalculatedCount, differences);
        CompareSummaryField("summary.stateMissing.changed", "StateMissingCount", left.StateMissingCount, right.StateMissingCount, differences);
        CompareSummaryField("summary.stateUnsupported.changed", "StateUnsupportedCount", left.StateUnsupportedCount, right.StateUnsupportedCount, differences);
    }

    /// <summary>
    /// Both sides are run through DiagnosticLegacyDryRunAnalyzer, and only the preflight part of
    /// each analysis is compared. Readiness, blocker counts and missing-input counts give Errors;
    /// only the warning count gives a Warning.
    /// </summary>
    private static void CompareAnalyses(
        DiagnosticLegacyDryRunResult left,
        DiagnosticLegacyDryRunResult right,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        var leftAnalysis = DiagnosticLegacyDryRunAnalyzer.Analyze(left);
        var rightAnalysis = DiagnosticLegacyDryRunAnalyzer.Analyze(right);
        var leftPreflight = leftAnalysis.Preflight;
        var rightPreflight = rightAnalysis.Preflight;

        if (leftPreflight.IsReadyForLiveDiagnosis != rightPreflight.IsReadyForLiveDiagnosis)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Error,
                "preflight.ready.changed",
                "Готовность live preflight изменилась.",
                "Один dry-run готов к request-diagnosis-nats, второй содержит блокеры.",
                leftPreflight.IsReadyForLiveDiagnosis.ToString(CultureInfo.InvariantCulture),
                rightPreflight.IsReadyForLiveDiagnosis.ToString(CultureInfo.InvariantCulture),
                Field: "Preflight.IsReadyForLiveDiagnosis"));
        }

        ComparePreflightField("preflight.blockers.changed", "BlockingIssueCount", leftPreflight.BlockingIssueCount, rightPreflight.BlockingIssueCount, differences, DiagnosisParameterImportIssueSeverity.Error);
        ComparePreflightField("preflight.warnings.changed", "WarningIssueCount", leftPreflight.WarningIssueCount, rightPreflight.WarningIssueCount, differences, DiagnosisParameterImportIssueSeverity.Warning);
        ComparePreflightField("preflight.missingScalar.changed", "MissingScalarInputCount", leftPreflight.MissingScalarInputCount, rightPreflight.MissingScalarInputCount, differences, DiagnosisParameterImportIssueSeverity.Error);
        ComparePreflightField("preflight.missingSpectrum.changed", "MissingSpectrumInputCount", leftPreflight.MissingSpectrumInputCount, rightPreflight.MissingSpectrumInputCount, differences, DiagnosisParameterImportIssueSeverity.Error);
        ComparePreflightField("preflight.missingSignal.changed", "MissingSignalInputCount", leftPreflight.MissingSignalInputCount, rightPreflight.MissingSignalInputCount, differences, DiagnosisParameterImportIssueSeverity.Error);
    }

    /// <summary>
    /// Each side becomes a dictionary keyed case-insensitively. When several records share a key,
    /// only the first in list order is kept, and the rest are neither compared nor reported.
    /// </summary>
    private static int CompareStates(
        IReadOnlyList<DiagnosticStateRecord> left,
        IReadOnlyList<DiagnosticStateRecord> right,
        double tolerance,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        var leftByKey = left
            .GroupBy(BuildStateKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var rightByKey = right
            .GroupBy(BuildStateKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        // The union of keys is sorted so differences are appended in a fixed order. That order
        // decides ties in the final stable sort.
        var keys = leftByKey.Keys
            .Concat(rightByKey.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var compared = 0;

        foreach (var key in keys)
        {
            var hasLeft = leftByKey.TryGetValue(key, out var leftState);
            var hasRight = rightByKey.TryGetValue(key, out var rightState);

            // A key on only one side gives a single Error. The missing side's value is null, and
            // the ids and names come from the side that has the record.
            if (!hasLeft || !hasRight)
            {
                var state = hasLeft ? leftState! : rightState!;
                differences.Add(new DiagnosticLegacyDryRunDifference(
                    DiagnosisParameterImportIssueSeverity.Error,
                    hasLeft ? "state.missingInRight" : "state.missingInLeft",
                    hasLeft ? "Состояние отсутствует справа." : "Состояние отсутствует слева.",
                    $"Ключ состояния: {key}.",
                    hasLeft ? FormatState(leftState!) : null,
                    hasRight ? FormatState(rightState!) : null,
                    state.DiagnosisParameterId,
                    state.DiagnosisParameterName,
                    state.RouteItemId,
                    state.TagAddr,
                    "States"));
                continue;
            }

            // Only pairs present on both sides are counted and compared field by field.
            compared++;
            CompareStatePair(leftState!, rightState!, tolerance, differences);
        }

        return compared;
    }

    /// <summary>
    /// The three checks are independent, so one pair can give up to three differences. Status and
    /// fault changes are Errors, and a value change beyond tolerance is a Warning. Identifying ids,
    /// name and tag are taken from the left record.
    /// </summary>
    private static void CompareStatePair(
        DiagnosticStateRecord left,
        DiagnosticStateRecord right,
        double tolerance,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        if (left.Status != right.Status)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Error,
                "state.status.changed",
                "Статус диагностического состояния изменился.",
                "Calculated/Missing/Unsupported status differs.",
                left.Status.ToString(),
                right.Status.ToString(),
                left.DiagnosisParameterId,
                left.DiagnosisParameterName,
                left.RouteItemId,
                left.TagAddr,
                "Status"));
        }

        if (left.State != right.State)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Error,
                "state.fault.changed",
                "FaultState диагностического состояния изменился.",
                "Это может менять итоговый диагноз.",
                left.State.ToString(),
                right.State.ToString(),
                left.DiagnosisParameterId,
                left.DiagnosisParameterName,
                left.RouteItemId,
                left.TagAddr,
                "State"));
        }

        // Values are compared through the tolerance rule, not exact equality. For example, 2.0
        // against 2.0000000001 at the default 1e-9 gives no difference, while 2.0 against 2.00001
        // does.
        if (!NullableDoubleEquals(left.Value, right.Value, tolerance))
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Warning,
                "state.value.changed",
                "Расчётное значение диагностического состояния изменилось.",
                $"Разница больше tolerance={tolerance:G17}.",
                FormatNullableDouble(left.Value),
                FormatNullableDouble(right.Value),
                left.DiagnosisParameterId,
                left.DiagnosisParameterName,
                left.RouteItemId,
                left.TagAddr,
                "Value"));
        }
    }

    /// <summary>
    /// Mirrors CompareSummaries for presence: nothing when both traces are absent, and one Warning
    /// and a stop when only one is present. Every difference this pass produces is a Warning.
    /// </summary>
    private static void CompareTraces(
        DiagnosticCalculationTrace? left,
        DiagnosticCalculationTrace? right,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        if (left is null && right is null)
        {
            return;
        }

        if (left is null || right is null)
        {
            differences.Add(new DiagnosticLegacyDryRunDifference(
                DiagnosisParameterImportIssueSeverity.Warning,
                "trace.presence.changed",
                "Наличие calculation trace изменилось.",
                "Один результат содержит DiagnosticCalculationTrace, второй нет.",
                left is null ? "null" : "present",
                right is null ? "null" : "present",
                Field: "CalculationTrace"));
            return;
        }

        CompareTraceField("trace.inputReady.changed", "InputReadyCount", left.InputReadyCount, right.InputReadyCount, differences);
        CompareTraceField("trace.stateCalculated.changed", "StateCalculatedCount", left.StateCalculatedCount, right.StateCalculatedCount, differences);
        CompareTraceField("trace.stateMissing.changed", "StateMissingCount", left.StateMissingCount, right.StateMissingCount, differences);
        CompareTraceField("trace.algorithmFallback.changed", "AlgorithmFallbackCount", left.AlgorithmFallbackCount, right.AlgorithmFallbackCount, differences);
        CompareTraceField("trace.algorithmUnsupported.changed", "AlgorithmUnsupportedCount", left.AlgorithmUnsupportedCount, right.AlgorithmUnsupportedCount, differences);

        // Items are keyed with the same scheme as states, and duplicates keep the first item.
        // Items must be non-null whenever a trace is present.
        var leftByKey = left.Items.GroupBy(BuildTraceKey, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var rightByKey = right.Items.GroupBy(BuildTraceKey, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        // Sorted for the same tie-breaking reason as the state keys.
        foreach (var key in leftByKey.Keys.Concat(rightByKey.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var hasLeft = leftByKey.TryGetValue(key, out var leftItem);
            var hasRight = rightByKey.TryGetValue(key, out var rightItem);

            // An unmatched item shows its Comment as the present side's value and null for the
            // other, instead of a formatted state.
            if (!hasLeft || !hasRight)
            {
                var item = hasLeft ? leftItem! : rightItem!;
                differences.Add(new DiagnosticLegacyDryRunDifference(
                    DiagnosisParameterImportIssueSeverity.Warning,
                    hasLeft ? "trace.item.missingInRight" : "trace.item.missingInLeft",
                    hasLeft ? "Trace item отсутствует справа." : "Trace item отсутствует слева.",
                    $"Ключ trace item: {key}.",
                    hasLeft ? leftItem!.Comment : null,
                    hasRight ? rightItem!.Comment : null,
                    item.DiagnosisParameterId,
                    item.DiagnosisParameterName,
                    item.RouteItemId,
                    item.TagAddr,
                    "CalculationTrace.Items"));
                continue;
            }

            CompareTraceItem(leftItem!, rightItem!, differences);
        }
    }

    /// <summary>
    /// Each changed field adds its own Warning through AddTraceItemDifference, taking ids from the
    /// left item.
    /// </summary>
    private static void CompareTraceItem(
        DiagnosticCalculationTraceItem left,
        DiagnosticCalculationTraceItem right,
        List<DiagnosticLegacyDryRunDifference> differences)
    {
        if (left.InputStatus != right.InputStatus)
        {
            // InputStatus may be null. Lifted != treats null against a value as changed, and the
            // null-conditional ToString passes null through as the shown value.
            AddTraceItemDifference("trace.item.inputStatus.changed", "InputStatus trace item изменился.", left.InputStatus?.ToString(), right.InputStatus?.ToString(), left, differences, "InputStatus");
        }

        if (left.StateStatus != right.StateStatus)
        {
            AddTraceItemDifference("trace.item.stateStatus.changed", "StateStatus trace item изменился.", left.StateStatus?.ToString(), right.StateStatus?.ToString(), left, differences, "StateStatus");
        }

        if (left.AlgorithmFallback != right.AlgorithmFallback)
        {
            AddTraceItemDifference("trace.item.algorithmFallback.changed", "AlgorithmFallback trace item изменился.", left.AlgorithmFallback.ToString(CultureInfo.InvariantCulture), right.AlgorithmFallback.ToString(CultureInfo.InvariantCulture), left, differences, "AlgorithmFallback");
        }

        if (left.AlgorithmUnsupported != right.AlgorithmUnsupported)
        {
            AddTraceItemDifference("trace.item.algorithmUnsupported.changed", "AlgorithmUnsupported trace item изменился.", left.AlgorithmUnsupported.ToString(CultureInfo.InvariantCulture), right.AlgorithmUnsupported.ToString(CultureInfo.InvariantCulture), left, differences, "AlgorithmUnsupported");
        }

        // The profile is compared ignoring case, so case-only changes are not reported. Two nulls
        // match, but null against an empty string counts as a change.
        if (!string.Equals(left.AlgorithmProfile, right.AlgorithmProfile, StringComparison.OrdinalIgnoreCase))
        {
            AddTraceItemDifference("trace.item.algorithmProfile.changed", "AlgorithmProfile trace item изменился.", left.AlgorithmProfile, right.AlgorithmProfile, left, differences, "AlgorithmProfile");
        }
    }

    /// <summary>
    /// Every trace item change is a Warning sharing one generic description; only the code, title,
    /// values and field vary.
    /// </summary>
    private static void AddTraceItemDifference(
        string code,
        string title,
        string? leftValue,
        string? rightValue,
        DiagnosticCalculationTraceItem item,
        List<DiagnosticLegacyDryRunDifference> differences,
        string field)
    {
        differences.Add(new DiagnosticLegacyDryRunDifference(
            DiagnosisParameterImportIssueSeverity.Warning,
            code,
            title,
            "Изменилась техническая трассировка расчёта.",
            leftValue,
            rightValue,
            item.DiagnosisParameterId,
            item.DiagnosisParameterName,
            item.RouteItemId,
            item.TagAddr,
            field));
    }

    /// <summary>
    /// Summary fields always give Warnings and pass the field name through, unlike the top-level
    /// counts.
    /// </summary>
    private static void CompareSummaryField(string code, string field, int left, int right, List<DiagnosticLegacyDryRunDifference> differences)
        => CompareInt(code, $"Summary field {field} изменился.", left, right, differences, DiagnosisParameterImportIssueSeverity.Warning, field);

    /// <summary>
    /// Unlike the summary and trace wrappers, the caller chooses the severity here, so a blocker
    /// count change can be an Error while the warning count stays a Warning.
    /// </summary>
    private static void ComparePreflightField(string code, string field, int left, int right, List<DiagnosticLegacyDryRunDifference> differences, DiagnosisParameterImportIssueSeverity severity)
        => CompareInt(code, $"Preflight field {field} изменился.", left, right, differences, severity, field);

    private static void CompareTraceField(string code, string field, int left, int right, List<DiagnosticLegacyDryRunDifference> differences)
        => CompareInt(code, $"Trace field {field} изменился.", left, right, differences, DiagnosisParameterImportIssueSeverity.Warning, field);

    /// <summary>
    /// Equal values add nothing. When they differ, both are written with invariant culture, so 1234
    /// stays 1234 with no group separator. The field stays null when not given.
    /// </summary>
    private static void CompareInt(
        string code,
        string title,
        int left,
        int right,
        List<DiagnosticLegacyDryRunDifference> differences,
        DiagnosisParameterImportIssueSeverity severity,
        string? field = null)
    {
        if (left == right)
        {
            return;
        }

        differences.Add(new DiagnosticLegacyDryRunDifference(
            severity,
            code,
            title,
            "Числовая сводка dry-run отличается.",
            left.ToString(CultureInfo.InvariantCulture),
            right.ToString(CultureInfo.InvariantCulture),
            Field: field));
    }

    /// <summary>
    /// A record with a parameter id is keyed by that id alone, so route, kind and tag are ignored
    /// for it. For example, id 42 gives parameter:42. Without an id, the route item id, input kind
    /// and tag are joined into one key, and a null part becomes empty text.
    /// </summary>
    private static string BuildStateKey(DiagnosticStateRecord state)
        => state.DiagnosisParameterId is { } id
            ? $"parameter:{id}"
            : $"route:{state.RouteItemId}:kind:{state.InputKind}:tag:{state.TagAddr}";

    private static string BuildTraceKey(DiagnosticCalculationTraceItem item)
        => item.DiagnosisParameterId is { } id
            ? $"parameter:{id}"
            : $"route:{item.RouteItemId}:kind:{item.InputKind}:tag:{item.TagAddr}";

    /// <summary>
    /// Used only for states missing on one side, so the lone value still shows status, fault state
    /// and value together.
    /// </summary>
    private static string FormatState(DiagnosticStateRecord state)
        => $"status={state.Status}; state={state.State}; value={FormatNullableDouble(state.Value)}";

    /// <summary>
    /// Null matches only null, and NaN matches only NaN. Otherwise the values are equal when the
    /// absolute difference is at most the tolerance. For example, 1.0 and 1.0000000005 match at
    /// 1e-9. Equal infinities match; two opposite infinities give an infinite difference and never
    /// match, and infinity against a finite value never matches either.
    /// </summary>
    private static bool NullableDoubleEquals(double? left, double? right, double tolerance)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        if (double.IsNaN(left.Value) && double.IsNaN(right.Value))
        {
            return true;
        }

        // The exact check is needed for equal infinities. Their subtraction gives NaN, which fails
        // the <= test, so without it they would not match.
        return left.Value == right.Value || Math.Abs(left.Value - right.Value) <= tolerance;
    }

    /// <summary>
    /// G17 writes enough digits to round-trip a double. Small gaps beyond the tolerance therefore
    /// stay visible: 0.1 prints as 0.10000000000000001.
    /// </summary>
    private static string FormatNullableDouble(double? value)
        => value.HasValue
            ? value.Value.ToString("G17", CultureInfo.InvariantCulture)
            : "null";
}
