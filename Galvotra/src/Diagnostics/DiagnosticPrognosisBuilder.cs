/*
 * Computes the prognosis in stages. History entries are grouped by calendar day and scored, and
 * the target day is found: it is given, already reached, or searched day by day. One polynomial
 * fit of the daily scores gives the overall forecast, and a separate fit per defect group gives
 * the group forecasts. Every result, including an unsupported one, passes through Finish, which
 * adds quality, sanity and explanation in that order so that each later builder sees the fields
 * set before it.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Prognosis of a route's technical state from its stored diagnosis history (the API server's
/// prognosisForDateRequest / prognosisForStateRequest). Each day of the history gives a severity: the highest
/// contribution score of that day's states, overall and per defect group. The severities are fitted over the
/// days with the model of the options; the forecast at the date, or the first day whose forecast reaches the
/// target state, gives the state on the scale of the technical conclusion (3 and above High, from 2 Medium,
/// above 0 Low). Quality, sanity check and explanation come from their builders.
/// </summary>
public static class DiagnosticPrognosisBuilder
{
    /// <summary>
    /// A null options argument selects DiagnosticPrognosisModelOptions.Default; both entry points
    /// share Build, which uses exactly one of date and target.
    /// </summary>
    public static DiagnosticPrognosisResult ForDate(IReadOnlyList<DiagnosticHistoryPoint> history, DateTimeOffset date, DiagnosticPrognosisModelOptions? options = null)
        => Build(history, date, null, options ?? DiagnosticPrognosisModelOptions.Default);

    public static DiagnosticPrognosisResult ForState(IReadOnlyList<DiagnosticHistoryPoint> history, FaultState target, DiagnosticPrognosisModelOptions? options = null)
        => Build(history, null, target, options ?? DiagnosticPrognosisModelOptions.Default);

    private static DiagnosticPrognosisResult Build(IReadOnlyList<DiagnosticHistoryPoint> history, DateTimeOffset? date, FaultState? target,
        DiagnosticPrognosisModelOptions options)
    {
        var points = history
            .GroupBy(x => DateOnly.FromDateTime(x.Date.Date))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // The day's score is the score of the first aggregated top contribution; a day
                // without contributions scores 0 and has state None.
                var contributions = DiagnosticStateAggregator.Aggregate(g.SelectMany(x => x.States).ToArray(), int.MaxValue).TopContributions;
                return new DiagnosticPrognosisHistoryPoint(g.Key, ToState(contributions.FirstOrDefault()?.SeverityScore ?? 0),
                    contributions.FirstOrDefault()?.SeverityScore ?? 0, contributions);
            })
            .ToArray();
        // The offset of the last history entry, in input order, is applied to dates built from
        // days; an empty history uses a zero offset.
        var offset = history.Count > 0 ? history[^1].Date.Offset : TimeSpan.Zero;
        // A single day cannot be fitted, so fewer than two days ends with an unsupported result
        // that still goes through Finish.
        if (points.Length < 2)
            return Finish(DiagnosticPrognosisResult.Unsupported(date ?? DateTimeOffset.Now, points.Length,
                $"Недостаточно истории диагностики для прогноза: точек {points.Length}, нужно не меньше 2."), points, date, target);

        var last = points[^1];
        var overall = points.Select(x => x.SeverityScore).ToArray();
        DateOnly day;
        var modelName = (string?)null;
        if (date is { } requested)
            day = DateOnly.FromDateTime(requested.Date);
        else if (Rank(last.State) >= Rank(target!.Value))
            (day, modelName) = (last.Date, "AlreadyReached");
        else
        {
            // The search tries each day after the last history day up to, but not including,
            // MaxSearchDays later. With 30 it tests days 1 to 29; if none reaches the target, the
            // forecast is made at day 30, and when that is still lower the message says the target
            // is not reached.
            day = last.Date.AddDays(options.MaxSearchDays);
            for (var next = last.Date.AddDays(1); next < day; next = next.AddDays(1))
            {
                if (Fit(points, overall, next, options) is { IsSupported: true } fit && Rank(ToState(fit.Value)) >= Rank(target.Value))
                {
                    day = next;
                    break;
                }
            }
        }

        var forecast = Fit(points, overall, day, options);
        if (!forecast.IsSupported)
            return Finish(DiagnosticPrognosisResult.Unsupported(date ?? At(day, offset), points.Length, forecast.Comment), points, date, target);

        // Defect groups are collected from the contributions of all days, and each distinct group
        // is fitted on its own daily maxima.
        var groups = points.SelectMany(x => x.Contributions!).Select(DiagnosticLegacyDefectGroupClassifier.Resolve).Distinct()
            .Select(group => GroupPrognosis(group, points, day, options)).ToArray();
        // Negative fitted values are clamped to 0, so a falling trend bottoms out at state None.
        var severity = Math.Max(0, forecast.Value);
        var state = ToState(severity);
        // The leading group is the one with the highest positive forecast; it is null when no
        // group forecast is above zero.
        var result = new DiagnosticPrognosisResult(true, state, date ?? At(day, offset), last.SeverityScore, severity,
            Slope(forecast, points, day), points.Length, modelName ?? forecast.ModelName, forecast.Power, forecast.Coefficients,
            $"Прогноз на {day:yyyy-MM-dd} по {points.Length} дням истории: состояние {state}, severity {last.SeverityScore:G4} → {severity:G4}" +
            (target is null ? "." : $"; целевое состояние {target}{(Rank(state) >= Rank(target.Value) ? "" : $" не достигается за {options.MaxSearchDays} дней")}."),
            groups, groups.Where(x => x.ForecastSeverity > 0).MaxBy(x => x.ForecastSeverity));
        return Finish(result, points, date, target);
    }

    private static DiagnosticDefectGroupPrognosis GroupPrognosis(string group, IReadOnlyList<DiagnosticPrognosisHistoryPoint> points, DateOnly day,
        DiagnosticPrognosisModelOptions options)
    {
        var contributions = points.Select(x => x.Contributions!.Where(c => DiagnosticLegacyDefectGroupClassifier.Resolve(c) == group).ToArray()).ToArray();
        // A day on which the group has no contribution scores 0, so the group series has one value
        // per history day, like the overall series.
        var scores = contributions.Select(x => x.Length == 0 ? 0 : x.Max(c => c.SeverityScore)).ToArray();
        var fit = Fit(points, scores, day, options);
        // When the group fit is unsupported, its forecast is simply its latest day's score.
        var forecast = fit.IsSupported ? Math.Max(0, fit.Value) : scores[^1];
        return new DiagnosticDefectGroupPrognosis(group, fit.IsSupported, ToState(scores[^1]), ToState(forecast), scores[^1], forecast,
            Slope(fit, points, day), points.Count, fit.ModelName, fit.Power, contributions[^1], fit.Comment);
    }

    private static DiagnosticProcessorModelResult Fit(IReadOnlyList<DiagnosticPrognosisHistoryPoint> points, IReadOnlyList<double> scores, DateOnly day,
        DiagnosticPrognosisModelOptions options)
    {
        // The x axis is days since the first history day. Days 0, 3 and 7 with a target 10 days
        // after the first give a fit over [0, 3, 7] evaluated at 10; Linear forces power 1.
        var first = points[0].Date.DayNumber;
        var power = options.Model == DiagnosticPrognosisModel.Linear ? 1 : options.PolynomialPower;
        return DiagnosticProcessorModelEvaluator.TryEvaluate(points.Select(x => (double)(x.Date.DayNumber - first)).ToArray(), scores, 0, power, day.DayNumber - first);
    }

    /// <summary>The fitted trend's rise per day at the day.</summary>
    private static double Slope(DiagnosticProcessorModelResult fit, IReadOnlyList<DiagnosticPrognosisHistoryPoint> points, DateOnly day)
        => fit.Coefficients.Skip(1).Select((c, k) => (k + 1) * c * Math.Pow(day.DayNumber - points[0].Date.DayNumber, k)).Sum();

    private static DiagnosticPrognosisResult Finish(DiagnosticPrognosisResult result, IReadOnlyList<DiagnosticPrognosisHistoryPoint> points,
        DateTimeOffset? date, FaultState? target)
    {
        // Without a requested date, the builders compare against the result's own date.
        var requested = date ?? result.Date;
        result = result with { Quality = DiagnosticPrognosisQualityBuilder.Build(result, points, requested, target) };
        result = result with { Sanity = DiagnosticPrognosisSanityBuilder.Build(result, points, requested, target) };
        return result with { Explanation = DiagnosticPrognosisExplanationBuilder.Build(result) };
    }

    /// <summary>
    /// Midnight at the start of the day, in the offset taken from the history.
    /// </summary>
    private static DateTimeOffset At(DateOnly day, TimeSpan offset) => new(day.ToDateTime(TimeOnly.MinValue), offset);

    private static int Rank(FaultState state) => DiagnosticStateAggregator.Severity(state);

    /// <summary>
    /// Uses the same cut-offs as the executor's exceed scale, except that any positive score is
    /// Low: 2.5 gives Medium, 0.4 gives Low, and 0 or below gives None.
    /// </summary>
    private static FaultState ToState(double score) => score >= 3 ? FaultState.High : score >= 2 ? FaultState.Medium : score > 0 ? FaultState.Low : FaultState.None;
}
