/*
 * Gathers issues from an optional compatibility report and an optional dry-run analysis, keeps
 * those whose codes look like unsupported, unrecognized, unknown or fallback cases (plus signal
 * input readiness issues from the analysis), and turns them into one report with per-severity
 * counts. Build has the two Add methods fill a shared list, then groups the items by a composite
 * key, merges each group into a single item and sorts the result. Merging adds up occurrence
 * counts and joins the distinct comments of the grouped items.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyUnsupportedReportBuilder
{
    /// <summary>
    /// Each fragment is matched case-insensitively anywhere in a code, so a code such as
    /// "parser.UnknownOpcode" qualifies through "unknown".
    /// </summary>
    private static readonly string[] UnsupportedCodeFragments =
    [
        "unsupported",
        "unrecognized",
        "unknown",
        "fallback"
    ];

    /// <summary>
    /// Both sources are optional; with neither given, the report is empty and all four counts are
    /// zero.
    /// </summary>
    public static DiagnosticLegacyUnsupportedReport Build(
        DiagnosticLegacyCompatibilityReport? compatibilityReport = null,
        DiagnosticLegacyDryRunAnalysis? analysis = null)
    {
        var items = new List<DiagnosticLegacyUnsupportedItem>();

        if (compatibilityReport is not null)
        {
            AddCompatibilityItems(compatibilityReport, items);
        }

        if (analysis is not null)
        {
            AddAnalysisItems(analysis, items);
        }

        // The grouping key is compared case-insensitively, so items that differ only in letter
        // case merge and keep the first item's casing. Sorting puts the highest severity first,
        // and a null id sorts after every real id because it is replaced by int.MaxValue.
        var merged = items
            .GroupBy(BuildKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => Merge(group.ToArray()))
            .OrderByDescending(x => SeverityRank(x.Severity))
            .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
            .ThenBy(x => x.RouteItemId ?? int.MaxValue)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ThenBy(x => x.Field, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Counts are taken over merged items, not occurrences; a severity other than the three
        // named ones adds to TotalCount only.
        return new DiagnosticLegacyUnsupportedReport(
            TotalCount: merged.Length,
            ErrorCount: merged.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error),
            WarningCount: merged.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning),
            InfoCount: merged.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info),
            Items: merged);
    }

    private static void AddCompatibilityItems(
        DiagnosticLegacyCompatibilityReport report,
        List<DiagnosticLegacyUnsupportedItem> items)
    {
        foreach (var issue in report.Issues)
        {
            if (!IsUnsupportedLike(issue.Code))
            {
                continue;
            }

            // The processor name goes into Comment, so when issues merge, their processor names
            // are joined there.
            items.Add(new DiagnosticLegacyUnsupportedItem(
                Severity: issue.Severity,
                Code: issue.Code,
                Source: "compatibility",
                Message: issue.Message,
                DiagnosisParameterId: issue.ParameterId,
                DiagnosisParameterName: issue.ParameterName,
                RouteItemId: null,
                Field: issue.Field,
                Expression: issue.Expression,
                Comment: issue.ProcessorName));
        }
    }

    private static void AddAnalysisItems(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticLegacyUnsupportedItem> items)
    {
        foreach (var issue in analysis.Issues)
        {
            // This is computed before the fragment test so that readiness issues pass even when
            // their code contains no fragment.
            var signalReadiness = IsSignalReadinessIssue(issue);

            if (!IsUnsupportedLike(issue.Code) && !signalReadiness)
            {
                continue;
            }

            // Readiness items get a ".signal" code suffix and a message prefix; Expression is
            // filled from the issue's Comment, the same value as Comment.
            items.Add(new DiagnosticLegacyUnsupportedItem(
                Severity: issue.Severity,
                Code: signalReadiness ? issue.Code + ".signal" : issue.Code,
                Source: issue.Source,
                Message: signalReadiness
                    ? "SignalRms/SignalPeak input readiness: " + issue.Message
                    : issue.Message,
                DiagnosisParameterId: issue.DiagnosisParameterId,
                DiagnosisParameterName: issue.DiagnosisParameterName,
                RouteItemId: issue.RouteItemId,
                Field: issue.Field,
                Expression: issue.Comment,
                Comment: issue.Comment));
        }

        foreach (var factor in analysis.Quality.Factors)
        {
            if (!IsUnsupportedLike(factor.Code))
            {
                continue;
            }

            // Quality factors carry no severity, so they are fixed at Warning, and with no ids
            // they sort after id-bearing warnings.
            items.Add(new DiagnosticLegacyUnsupportedItem(
                Severity: DiagnosisParameterImportIssueSeverity.Warning,
                Code: factor.Code,
                Source: "diagnosis.quality",
                Message: factor.Title,
                DiagnosisParameterId: null,
                DiagnosisParameterName: null,
                RouteItemId: null,
                Field: null,
                Expression: null,
                Comment: factor.Details));
        }

        foreach (var issue in analysis.Sanity.Issues)
        {
            if (!IsUnsupportedLike(issue.Code))
            {
                continue;
            }

            items.Add(new DiagnosticLegacyUnsupportedItem(
                Severity: issue.Severity,
                Code: issue.Code,
                Source: "diagnosis.sanity",
                Message: issue.Title,
                DiagnosisParameterId: null,
                DiagnosisParameterName: null,
                RouteItemId: null,
                Field: issue.DefectGroup,
                Expression: null,
                Comment: issue.Details));
        }
    }

    private static bool IsUnsupportedLike(string? code)
    {
        // A null or whitespace code never qualifies.
        return !string.IsNullOrWhiteSpace(code)
               && UnsupportedCodeFragments.Any(fragment => code.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSignalReadinessIssue(DiagnosticLegacyDryRunAnalysisIssue issue)
    {
        // A null code becomes empty, which matches none of the six codes below.
        var code = issue.Code ?? string.Empty;

        // These codes must match exactly and case-sensitively, unlike the substring test for
        // fragments.
        var relevantCode =
            string.Equals(code, "diagnose.input.missing", StringComparison.Ordinal) ||
            string.Equals(code, "diagnose.input.manual", StringComparison.Ordinal) ||
            string.Equals(code, "diagnose.input.unresolved", StringComparison.Ordinal) ||
            string.Equals(code, "diagnose.state.missing", StringComparison.Ordinal) ||
            string.Equals(code, "diagnose.state.manual", StringComparison.Ordinal) ||
            string.Equals(code, "diagnose.state.unresolved", StringComparison.Ordinal);

        if (!relevantCode)
        {
            return false;
        }

        // A marker in any one of the four text fields is enough.
        return ContainsSignalMarker(issue.DiagnosisParameterName) ||
               ContainsSignalMarker(issue.Field) ||
               ContainsSignalMarker(issue.Comment) ||
               ContainsSignalMarker(issue.Message);
    }

    private static bool ContainsSignalMarker(string? value)
    {
        // Each marker is a case-insensitive substring match; blank values never match.
        return !string.IsNullOrWhiteSpace(value) && (
            value.Contains("SignalRms", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SignalRMS", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SignalPeak", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("CSigProcessor", StringComparison.OrdinalIgnoreCase)
        );
    }

    private static string BuildKey(DiagnosticLegacyUnsupportedItem item)
    {
        // The key includes Message but not Comment or OccurrenceCount, so items differing only in
        // Comment merge; two otherwise equal issues with comments "A" and "B" become one item with
        // comment "A; B".
        return string.Join("|",
            item.Severity,
            item.Code,
            item.Source,
            item.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            item.DiagnosisParameterName ?? string.Empty,
            item.RouteItemId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            item.Field ?? string.Empty,
            item.Expression ?? string.Empty,
            item.Message);
    }

    private static DiagnosticLegacyUnsupportedItem Merge(IReadOnlyList<DiagnosticLegacyUnsupportedItem> items)
    {
        // GroupBy never yields an empty group, so the first item always exists and supplies every
        // field except the two recomputed below.
        var first = items[0];
        // Each item counts at least once: items with OccurrenceCount 0 and 3 give 1 + 3 = 4.
        return first with
        {
            OccurrenceCount = items.Sum(x => Math.Max(1, x.OccurrenceCount)),
            Comment = JoinDistinct(items.Select(x => x.Comment))
        };
    }

    private static string? JoinDistinct(IEnumerable<string?> values)
    {
        // Blank values are dropped, the rest trimmed and deduplicated case-insensitively, keeping
        // the first spelling: " x", "X" and null give "x".
        var distinct = values
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return distinct.Length == 0 ? null : string.Join("; ", distinct);
    }

    private static int SeverityRank(DiagnosisParameterImportIssueSeverity severity)
    {
        // Unrecognized severities rank 0 and so sort after Info.
        return severity switch
        {
            DiagnosisParameterImportIssueSeverity.Error => 3,
            DiagnosisParameterImportIssueSeverity.Warning => 2,
            DiagnosisParameterImportIssueSeverity.Info => 1,
            _ => 0
        };
    }
}
