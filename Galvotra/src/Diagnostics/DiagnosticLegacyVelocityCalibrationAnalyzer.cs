/*
 * Fits calibrations that map raw spectrum sample metrics onto expected support velocities from a
 * reference report. Analyze joins input spectra to route items by id and keeps only "Spectrum"
 * items. It groups them by a selector key built from the route item settings and computes a set of
 * candidate metrics per spectrum. It pairs each metric with the expected velocities by point and
 * direction and fits a through-origin scale and an affine line. The selectors are then ranked, the
 * best fits are picked and text recommendations are built from the summary.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Подбирает согласованный набор временных legacy-скоростных показателей, совпадающих с PDF-таблицей.
/// </summary>
public static class DiagnosticLegacyVelocityCalibrationAnalyzer
{
/// <summary>
/// Выполняет расширенный анализ.
/// </summary>
    public static DiagnosticLegacyVelocityCalibrationReport Analyze(
        DiagnosticLegacyExpectedReport expected,
        DiagnosticLegacyDryRunInput input,
        DiagnosticLegacyDat1MeasurementRouteIndex routeIndex,
        DiagnosticLegacyVelocityCalibrationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(routeIndex);
        // Without options, up to 20 top selectors are reported and frequencies at or below 1e-9
        // are treated as zero.
        options ??= new DiagnosticLegacyVelocityCalibrationOptions(20, 1e-9);

        var expectedVelocities = expected.SupportVelocities ?? [];
        var spectra = input.Spectra ?? [];
        var routeItems = routeIndex.RouteItems ?? [];
        // ToDictionary throws if two route items share a RouteItemId.
        var routeById = routeItems.ToDictionary(x => x.RouteItemId);

        // Spectra whose RouteItemId has no route item are dropped, as are route items whose
        // TypeName is not "Spectrum" in any letter case.
        var candidates = spectra
            .Select(x => routeById.TryGetValue(x.RouteItemId, out var route)
                ? new SpectrumCandidate(x, route)
                : null)
            .Where(x => x is not null)
            .Select(x => x!)
            .Where(x => string.Equals(x.RouteItem.TypeName, "Spectrum", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var selectors = new List<DiagnosticLegacyVelocityCalibrationSelectorResult>();
        foreach (var selectorGroup in candidates.GroupBy(x => BuildSelectorKey(x.RouteItem)))
        {
            // Each spectrum yields up to eleven named metrics. Grouping by metric name then
            // gathers one metric across all spectra of the selector, so each group is fitted on
            // its own.
            var metricRows = selectorGroup.SelectMany(candidate => EnumerateMetrics(candidate, options.FrequencyEpsilon))
                .GroupBy(x => x.Metric, StringComparer.OrdinalIgnoreCase);
            foreach (var metricGroup in metricRows)
            {
                // At most one match per expected velocity, so MatchCount never exceeds the
                // expected count.
                var matches = BuildMatches(expectedVelocities, metricGroup.ToArray()).ToArray();
                if (matches.Length == 0)
                {
                    continue;
                }

                var scaleFit = FitScale(matches);
                var affineFit = FitAffine(matches);
                // BuildMatches filled the prediction fields with the raw source value. Here they
                // are replaced by values from the fitted coefficients, so each row shows its
                // residual under both models.
                var scoredMatches = matches
                    .Select(x => x with
                    {
                        ScalePrediction = scaleFit.Multiplier * x.SourceValue + scaleFit.Offset,
                        ScaleAbsDiff = Math.Abs(scaleFit.Multiplier * x.SourceValue + scaleFit.Offset - x.ExpectedValue),
                        AffinePrediction = affineFit.Multiplier * x.SourceValue + affineFit.Offset,
                        AffineAbsDiff = Math.Abs(affineFit.Multiplier * x.SourceValue + affineFit.Offset - x.ExpectedValue)
                    })
                    .OrderBy(x => x.Point)
                    .ThenBy(x => x.Direction, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Mode, range, frequency, units and scale make up the selector key, so the first
                // candidate's values stand for the whole group.
                selectors.Add(new DiagnosticLegacyVelocityCalibrationSelectorResult(
                    selectorGroup.Key,
                    selectorGroup.First().RouteItem.ModeName,
                    selectorGroup.First().RouteItem.LowHighName,
                    selectorGroup.First().RouteItem.UpperFreq,
                    selectorGroup.First().RouteItem.UnitsName,
                    selectorGroup.First().RouteItem.ScaleName,
                    metricGroup.Key,
                    matches.Length,
                    scaleFit,
                    affineFit,
                    scoredMatches));
            }
        }

        // Ranking prefers more matched points, then lower scale MAE; names break ties for a stable
        // order. Math.Max makes a zero or negative TopSelectors still return one selector.
        var bestSelectors = selectors
            .OrderByDescending(x => x.MatchCount)
            .ThenBy(x => x.ScaleFit.MeanAbsError)
            .ThenBy(x => x.Selector, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Metric, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, options.TopSelectors))
            .ToArray();

        var fullCoverageSelectors = selectors
            .Where(x => x.MatchCount == expectedVelocities.Count)
            .ToArray();
        // Selectors that matched every expected velocity are preferred, so a fit over fewer points
        // cannot win just by having fewer errors. If none covers everything, all selectors
        // compete. If there are no selectors at all, the result is null.
        var bestScale = (fullCoverageSelectors.Length > 0 ? fullCoverageSelectors : (IEnumerable<DiagnosticLegacyVelocityCalibrationSelectorResult>)selectors)
            .OrderBy(x => x.ScaleFit.MeanAbsError)
            .ThenBy(x => x.ScaleFit.MaxAbsError)
            .FirstOrDefault();
        var bestAffine = (fullCoverageSelectors.Length > 0 ? fullCoverageSelectors : (IEnumerable<DiagnosticLegacyVelocityCalibrationSelectorResult>)selectors)
            .OrderBy(x => x.AffineFit.MeanAbsError)
            .ThenBy(x => x.AffineFit.MaxAbsError)
            .FirstOrDefault();

        var summary = new DiagnosticLegacyVelocityCalibrationSummary(
            expected.Unit,
            expected.DiagnosisDate,
            expectedVelocities.Count,
            spectra.Count,
            routeItems.Count,
            candidates.Select(x => BuildSelectorKey(x.RouteItem)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            selectors.Count,
            bestScale,
            bestAffine);

        return new DiagnosticLegacyVelocityCalibrationReport(
            summary,
            bestSelectors,
            BuildRecommendations(summary).ToArray());
    }

    private static IEnumerable<DiagnosticLegacyVelocityCalibrationMetricRow> EnumerateMetrics(
        SpectrumCandidate candidate,
        double frequencyEpsilon)
    {
        var samples = candidate.Input.Samples ?? [];
        if (samples.Length == 0)
        {
            yield break;
        }

        // NaN and infinite samples are removed first, so all later metrics and the frequency
        // positions below refer to the filtered array.
        var values = samples.Select(x => (double)x).Where(double.IsFinite).ToArray();
        if (values.Length == 0)
        {
            yield break;
        }

        yield return Row("RmsMean", RootMeanSquare(values), candidate);
        yield return Row("RootSumSquare", Math.Sqrt(values.Sum(x => x * x)), candidate);
        yield return Row("Mean", values.Average(), candidate);
        yield return Row("MeanAbs", values.Select(Math.Abs).Average(), candidate);
        yield return Row("Sum", values.Sum(), candidate);
        yield return Row("Max", values.Max(), candidate);
        yield return Row("AbsMax", values.Select(Math.Abs).Max(), candidate);

        var integrated = new List<double>(values.Length);
        // A positive upper frequency on the route item wins over the one on the input; if neither
        // is positive, no integrated metrics are produced.
        var lineFreq = candidate.RouteItem.UpperFreq > 0 ? candidate.RouteItem.UpperFreq : candidate.Input.UpperFreq;
        // Spreads the band evenly over the values; for example, 400 Hz over 800 values gives 0.5
        // Hz per line.
        var sampleStep = lineFreq <= 0 ? 0d : lineFreq / (double)values.Length;
        if (sampleStep > frequencyEpsilon)
        {
            for (var i = 0; i < values.Length; i++)
            {
                // Lines start at one step rather than zero, so the first value sits at 0.5 Hz in
                // the example and no division by zero occurs.
                var frequency = (i + 1) * sampleStep;
                if (frequency <= frequencyEpsilon)
                {
                    continue;
                }

                // Divides by the angular frequency 2πf and scales by 1000; a value of 1 at 0.5 Hz
                // gives 1 / π × 1000 ≈ 318.3.
                integrated.Add(values[i] / (2.0 * Math.PI * frequency) * 1000.0);
            }
        }

        if (integrated.Count > 0)
        {
            yield return Row("IntegratedVelocityRmsMean", RootMeanSquare(integrated), candidate);
            yield return Row("IntegratedVelocityRootSumSquare", Math.Sqrt(integrated.Sum(x => x * x)), candidate);
            yield return Row("IntegratedVelocityMeanAbs", integrated.Select(Math.Abs).Average(), candidate);
            yield return Row("IntegratedVelocityAbsMax", integrated.Select(Math.Abs).Max(), candidate);
        }
    }

    private static IEnumerable<DiagnosticLegacyVelocityCalibrationMatch> BuildMatches(
        IReadOnlyList<DiagnosticLegacyExpectedSupportVelocity> expectedVelocities,
        IReadOnlyList<DiagnosticLegacyVelocityCalibrationMetricRow> metricRows)
    {
        foreach (var expected in expectedVelocities)
        {
            var direction = NormalizeDirection(expected.Direction);
            // When several rows share the point and direction, the one with the lowest RouteItemId
            // is taken, so the choice is deterministic.
            var row = metricRows
                .Where(x => x.RouteItem.PtNo == expected.Point &&
                    NormalizeDirection(x.RouteItem.DirectionName) == direction)
                .OrderBy(x => x.RouteItem.RouteItemId)
                .FirstOrDefault();
            // Expected velocities with no measured counterpart are skipped rather than counted as
            // errors.
            if (row is null)
            {
                continue;
            }

            yield return new DiagnosticLegacyVelocityCalibrationMatch(
                expected.Point,
                direction,
                expected.Value,
                row.Value,
                row.Value,
                Math.Abs(row.Value - expected.Value),
                row.Value,
                Math.Abs(row.Value - expected.Value),
                row.RouteItem.TagAddr,
                row.RouteItem.RouteItemId,
                row.RouteItem.ChannelNo);
        }
    }

    private static DiagnosticLegacyVelocityCalibrationFit FitScale(
        IReadOnlyList<DiagnosticLegacyVelocityCalibrationMatch> matches)
    {
        if (matches.Count == 0)
        {
            return new DiagnosticLegacyVelocityCalibrationFit("scale", 0, 0, 0, 0, 0);
        }

        // Least squares through the origin: multiplier = Σxy / Σx². For sources (1, 2) and
        // expected (2, 4), that is 10 / 5 = 2.
        var sourceSquaredSum = matches.Sum(x => x.SourceValue * x.SourceValue);
        var productSum = matches.Sum(x => x.SourceValue * x.ExpectedValue);
        // If every source value is zero, the multiplier stays 0 and the errors equal the expected
        // values.
        var multiplier = Math.Abs(sourceSquaredSum) <= double.Epsilon ? 0 : productSum / sourceSquaredSum;
        return BuildFit("scale", multiplier, 0, matches);
    }

    private static DiagnosticLegacyVelocityCalibrationFit FitAffine(
        IReadOnlyList<DiagnosticLegacyVelocityCalibrationMatch> matches)
    {
        if (matches.Count == 0)
        {
            return new DiagnosticLegacyVelocityCalibrationFit("affine", 0, 0, 0, 0, 0);
        }

        var count = matches.Count;
        var sourceSum = matches.Sum(x => x.SourceValue);
        var expectedSum = matches.Sum(x => x.ExpectedValue);
        var sourceSquaredSum = matches.Sum(x => x.SourceValue * x.SourceValue);
        var sourceExpectedSum = matches.Sum(x => x.SourceValue * x.ExpectedValue);
        // The denominator is n·Σx² − (Σx)², which is zero when all source values are equal,
        // including the single-match case.
        var denominator = count * sourceSquaredSum - sourceSum * sourceSum;
        if (Math.Abs(denominator) <= double.Epsilon)
        {
            // With no spread in the source, the best line is flat at the mean expected value; one
            // match therefore gives zero error.
            return BuildFit("affine", 0, expectedSum / count, matches);
        }

        // Standard ordinary least squares slope; the offset then makes the line pass through the
        // point of means.
        var multiplier = (count * sourceExpectedSum - sourceSum * expectedSum) / denominator;
        var offset = (expectedSum - multiplier * sourceSum) / count;
        return BuildFit("affine", multiplier, offset, matches);
    }

    private static DiagnosticLegacyVelocityCalibrationFit BuildFit(
        string model,
        double multiplier,
        double offset,
        IReadOnlyList<DiagnosticLegacyVelocityCalibrationMatch> matches)
    {
        // Callers pass only non-empty lists here, since Average and Max would throw on an empty
        // sequence.
        var errors = matches.Select(x => multiplier * x.SourceValue + offset - x.ExpectedValue).ToArray();
        var absErrors = errors.Select(Math.Abs).ToArray();
        // Stores mean absolute error, maximum absolute error and root-mean-square error of the
        // signed residuals.
        return new DiagnosticLegacyVelocityCalibrationFit(
            model,
            multiplier,
            offset,
            absErrors.Average(),
            absErrors.Max(),
            Math.Sqrt(errors.Average(x => x * x)));
    }

    private static double RootMeanSquare(IEnumerable<double> values)
    {
        // Arrays are used as they are; other sequences are copied once so they are not enumerated
        // twice. An empty input yields 0.
        var materialized = values as double[] ?? values.ToArray();
        return materialized.Length == 0 ? 0 : Math.Sqrt(materialized.Average(x => x * x));
    }

    private static DiagnosticLegacyVelocityCalibrationMetricRow Row(
        string metric,
        double value,
        SpectrumCandidate candidate)
    {
        return new DiagnosticLegacyVelocityCalibrationMetricRow(metric, value, candidate.Input, candidate.RouteItem);
    }

    private static string BuildSelectorKey(DiagnosticLegacyDat1MeasurementRouteItem item)
    {
        // Produces, for example, "Mode|Low|400Hz|Units|Scale"; the key is used both for grouping
        // and for the reported selector name.
        return $"{item.ModeName}|{item.LowHighName}|{item.UpperFreq}Hz|{item.UnitsName}|{item.ScaleName}";
    }

    private static string NormalizeDirection(string? value)
    {
        // Maps English and Cyrillic spellings to "Vert", "Horiz" or "Axial" regardless of case.
        // Unknown labels are only trimmed and keep their case, so they match only when spelled
        // identically. Null becomes empty.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "vert" or "vertical" or "v" or "в" => "Vert",
            "horz" or "horiz" or "horizontal" or "h" or "г" => "Horiz",
            "axial" or "ax" or "ос" or "a" or "о" => "Axial",
            _ => value?.Trim() ?? string.Empty
        };
    }

    private static IEnumerable<string> BuildRecommendations(DiagnosticLegacyVelocityCalibrationSummary summary)
    {
        if (summary.BestScaleFit is not null)
        {
            yield return $"Лучший scale-fit selector: {summary.BestScaleFit.Selector}, metric={summary.BestScaleFit.Metric}, multiplier={summary.BestScaleFit.ScaleFit.Multiplier.ToString("G6", CultureInfo.InvariantCulture)}, MAE={summary.BestScaleFit.ScaleFit.MeanAbsError.ToString("G6", CultureInfo.InvariantCulture)}.";
        }

        // The affine line is reported only when its MAE is below 75% of the best scale MAE; for a
        // scale MAE of 0.4, the affine MAE must be under 0.3.
        if (summary.BestAffineFit is not null &&
            summary.BestScaleFit is not null &&
            summary.BestAffineFit.AffineFit.MeanAbsError < summary.BestScaleFit.ScaleFit.MeanAbsError * 0.75)
        {
            yield return $"Affine-fit заметно лучше простого масштаба: selector={summary.BestAffineFit.Selector}, metric={summary.BestAffineFit.Metric}, multiplier={summary.BestAffineFit.AffineFit.Multiplier.ToString("G6", CultureInfo.InvariantCulture)}, offset={summary.BestAffineFit.AffineFit.Offset.ToString("G6", CultureInfo.InvariantCulture)}.";
        }

        // This closing advice is returned every time, even when no fit was found.
        yield return "Если лучший selector стабилен, следующий шаг — добавить временный legacy-процессор виброскорости и сверить PDF-значения без synthetic SpectrumRms.";
    }

    /// <summary>
    /// Pairs an input spectrum with its route item after the id join, so the metrics can read
    /// settings from both.
    /// </summary>
    private sealed record SpectrumCandidate(
        DiagnosticLegacyDryRunSamplesInput Input,
        DiagnosticLegacyDat1MeasurementRouteItem RouteItem);

    /// <summary>
    /// One computed metric value for one spectrum. Its route item provides the point, direction and
    /// ids used for matching.
    /// </summary>
    private sealed record DiagnosticLegacyVelocityCalibrationMetricRow(
        string Metric,
        double Value,
        DiagnosticLegacyDryRunSamplesInput Input,
        DiagnosticLegacyDat1MeasurementRouteItem RouteItem);
}
