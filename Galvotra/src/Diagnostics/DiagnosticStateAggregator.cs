using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Collects the defect contributions of the calculated states. A contribution carries the state's severity
/// score (weight × Severity(state) when the state has none); the overall state follows the highest score on
/// the scale of the technical conclusion: 3 and above High, from 2 Medium, above 0 Low.
/// </summary>
public static class DiagnosticStateAggregator
{
    public static int Severity(FaultState state) => state switch
    {
        FaultState.High => 3,
        FaultState.Medium => 2,
        FaultState.Low => 1,
        _ => 0
    };

    public static DiagnosticStateAggregationResult Aggregate(IReadOnlyList<DiagnosticStateRecord> states, int topCount)
    {
        ArgumentNullException.ThrowIfNull(states);

        var calculated = states.Where(x => x.Status == DiagnosticStateStatus.Calculated).ToArray();
        var contributions = calculated
            .Where(x => x.State != FaultState.None)
            .Select(x => new DiagnosticStateContribution(
                x.RouteItemId,
                x.DiagnosisParameterId,
                x.DiagnosisParameterName ?? x.TagAddr,
                x.State,
                x.Weight,
                x.Exceed,
                x.SeverityScore ?? x.Weight * Severity(x.State),
                x.Comment ?? string.Empty,
                x.DefectGroup))
            .Where(x => x.SeverityScore > 0)
            .OrderByDescending(x => x.SeverityScore)
            .ThenByDescending(x => Severity(x.State))
            .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
            .ThenBy(x => x.RouteItemId)
            .ToArray();

        var maxScore = contributions.Length == 0 ? 0d : contributions[0].SeverityScore;
        var state = maxScore >= 3 ? FaultState.High : maxScore >= 2 ? FaultState.Medium : maxScore > 0 ? FaultState.Low : FaultState.None;
        var comment = $"агрегация: состояние {state}, рассчитано {calculated.Length}/{states.Count}, дефектных вкладов {contributions.Length}, " +
                      $"maxScore={maxScore.ToString("G6", CultureInfo.InvariantCulture)}";

        return new DiagnosticStateAggregationResult(
            state,
            maxScore,
            calculated.Length,
            contributions.Length,
            contributions.Take(Math.Max(0, topCount)).ToArray(),
            comment);
    }
}
