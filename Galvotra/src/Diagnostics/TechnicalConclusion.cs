/*
 * Immutable records carry a diagnostic verdict: per-item state contributions, per-group
 * conclusions that list their top contributions, and an overall conclusion that holds those
 * groups.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticStateContribution(
    int RouteItemId,
    int? DiagnosisParameterId,
    string Name,
    FaultState State,
    double Weight,
    double? Exceed,
    double SeverityScore,
    string Reason,
    string? DefectGroup = null);

public sealed record DiagnosticTechnicalConclusion(
    FaultState State,
    string Explanation,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<DiagnosticDefectGroupConclusion> Groups,
    string? PrimaryGroup,
    string? PrimaryDefectName,
    double MaxSeverityScore)
{
    /// <summary>
    /// True only when some group's ContributingStateCount is above zero; an empty Groups list gives
    /// false.
    /// </summary>
    public bool HasDefects => Groups.Any(x => x.ContributingStateCount > 0);

    /// <summary>
    /// Starts as an empty list unless an object initializer sets it.
    /// </summary>
    public IReadOnlyList<DiagnosticDiagnosisRuleExplanation> RuleExplanations { get; init; } = [];
}

public sealed record DiagnosticDefectGroupConclusion(
    string Group,
    FaultState State,
    double MaxSeverityScore,
    int ContributingStateCount,
    IReadOnlyList<DiagnosticStateContribution> TopContributions,
    string Explanation)
{
    public IReadOnlyList<DiagnosticDiagnosisRuleExplanation> RuleExplanations { get; init; } = [];
}
