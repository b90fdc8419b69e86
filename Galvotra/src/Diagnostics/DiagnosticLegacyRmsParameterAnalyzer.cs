/*
 * Builds a diagnostic report that checks which legacy RMS inputs can reproduce a set of expected
 * values. Analyze turns each scalar input directly into a row. Each spectrum becomes a row whose
 * value is the spectrum RMS over a frequency window. Before that, the spectrum's route-item
 * metadata is looked up and the spectrum is scored as a candidate by mode, band, units, direction,
 * upper frequency and point number. The rows feed three derived views, all bundled into the
 * report: the best match per expected value, the match per target point, and recommendation texts.
 * ToMarkdown and ToCsv only render a finished report and keep no state between calls.
 */
namespace Galvotra.Diagnostics;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Анализ legacy-параметра СКЗ/waProcRms по входным диагностическим данным.
/// </summary>
public static class DiagnosticLegacyRmsParameterAnalyzer
{
    /// <summary>
    /// Used when the options give no expected values. Because an empty or null option list falls
    /// back to these two entries, Analyze never works with an empty expected list.
    /// </summary>
    private static readonly double[] DefaultExpectedValues = [14.666, 80.132];

    /// <summary>
    /// Rows are built in input order, scalars first and then spectra. The report gets a sorted
    /// copy, while the expected and metadata matches are computed from the unsorted list. A
    /// spectrum that cannot be measured still yields a row with a null value and the reason as its
    /// comment, so every scalar and every spectrum input appears exactly once in the rows.
    /// </summary>
    public static DiagnosticLegacyRmsParameterAnalysisReport Analyze(
        DiagnosticLegacyDryRunInput input,
        DiagnosticLegacyRmsParameterAnalysisOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A null options argument is replaced by a default-constructed instance, so the rest of
        // the method reads tolerance, window bounds and preferences without null checks on the
        // options object.
        options ??= new DiagnosticLegacyRmsParameterAnalysisOptions();

        // ToArray takes a copy of the caller's list, so the expected values stay fixed for the
        // whole run.
        var expected = options.ExpectedValues is { Count: > 0 } ? options.ExpectedValues.ToArray() : DefaultExpectedValues;
        var rows = new List<DiagnosticLegacyRmsParameterAnalysisRow>();

        // A null Scalars or Spectra collection is treated as empty, and the summary below likewise
        // reports 0 for it.
        foreach (var scalar in input.Scalars ?? Array.Empty<DiagnosticLegacyDryRunScalarInput>())
        {
            // Scalar rows are never metadata candidates. Their nearest-value fields are
            // informational only, and BuildExpectedMatch or BuildMetadataMatches can never choose
            // them.
            var nearest = FindNearestExpected(scalar.Value, expected, out var difference);
            // Scalars carry no route-item metadata, so the point number comes only from the route
            // item id, channel number or tag address fallbacks. The direction comes from the
            // channel number's last digit.
            var pointNo = ResolvePointNo(null, scalar.RouteItemId, scalar.ChannelNo, scalar.TagAddr);
            rows.Add(new DiagnosticLegacyRmsParameterAnalysisRow(
                SourceKind: "scalar",
                RouteItemId: scalar.RouteItemId,
                ChannelNo: scalar.ChannelNo,
                Ts: scalar.Ts,
                TagAddr: scalar.TagAddr,
                AcsMode: null,
                FrequencyType: null,
                Direction: DirectionFromChannelNo(scalar.ChannelNo),
                PointNo: pointNo,
                UnitsName: "Unknown",
                LowHighName: "Scalar",
                UpperFreq: 0,
                SampleCount: 1,
                LeftIndex: 0,
                RightExclusive: 1,
                WindowSampleCount: 1,
                Value: scalar.Value,
                NearestExpectedValue: nearest,
                Difference: difference,
                MatchesExpected: difference.HasValue && difference.Value <= options.Tolerance,
                IsMetadataCandidate: false,
                MetadataScore: 0,
                MetadataReason: "scalar-строка не содержит полного CAcsMode metadata; используется только как первый слой legacy waProcRms.",
                Comment: "Готовое scalar-значение из input.Scalars; legacy waProcRms использовал бы его перед расчётом по спектру."));
        }

        foreach (var spectrum in input.Spectra ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
        {
            // Metadata is looked up before the skip checks so that skipped rows still report
            // units, band, point number and score.
            var metadata = FindRouteItemMetadata(spectrum, options.RouteItems ?? Array.Empty<DiagnosticLegacyDat1MeasurementRouteItem>());
            var sampleCount = spectrum.Samples.Length;
            // An empty sample array yields a row with no value. ResolveFrequencyWindow would also
            // reject it, but this early exit gives the row its own comment.
            if (sampleCount == 0)
            {
                rows.Add(BuildSkippedSpectrumRow(spectrum, metadata, options, "samples пустой"));
                continue;
            }

            // Only the spectrum's own mode is checked here, not the metadata mode. A null or blank
            // mode counts as ordinary-like and passes.
            if (!IsOrdinaryLike(spectrum.AcsMode))
            {
                rows.Add(BuildSkippedSpectrumRow(spectrum, metadata, options, $"режим {spectrum.AcsMode ?? "<пусто>"} не похож на прямой ordinary-спектр"));
                continue;
            }

            // The window is derived from the sample count and the spectrum's own upper frequency,
            // not from metadata.
            var window = ResolveFrequencyWindow(
                sampleCount,
                spectrum.UpperFreq,
                options.LeftFrequency,
                options.RightFrequency);

            // An empty window arises when the upper frequency is not positive or when no sample
            // index lies between the left and right frequencies. For example, left 600 Hz and
            // right 500 Hz with a 2.5 Hz step give left 240 and right 201. The window's comment
            // then becomes the skip reason.
            if (window.RightExclusive <= window.LeftIndex)
            {
                rows.Add(BuildSkippedSpectrumRow(spectrum, metadata, options, window.Comment));
                continue;
            }

            // The RMS covers samples from LeftIndex up to but not including RightExclusive, and
            // the window coefficient from the options is passed through unchanged.
            var rms = DiagnosticLegacyRmsCalculator.CalculateSpectrumRms(
                spectrum.Samples,
                window.LeftIndex,
                window.RightExclusive,
                options.WindowCoefficient);
            // The expected list is never empty here, so difference is always set and
            // MatchesExpected depends only on the tolerance. With the default values and an RMS of
            // 50, the nearest is 80.132 (30.132 away) rather than 14.666 (35.334 away).
            var nearest = FindNearestExpected(rms, expected, out var difference);
            // Candidacy is decided from metadata and spectrum fields alone and never depends on
            // how close the RMS is to an expected value.
            var metadataCandidate = ClassifyMetadataCandidate(spectrum, metadata, options);
            rows.Add(new DiagnosticLegacyRmsParameterAnalysisRow(
                SourceKind: "spectrum",
                RouteItemId: spectrum.RouteItemId,
                ChannelNo: spectrum.ChannelNo,
                Ts: spectrum.Ts,
                TagAddr: spectrum.TagAddr,
                AcsMode: spectrum.AcsMode,
                FrequencyType: spectrum.FrequencyType,
                Direction: spectrum.Direction,
                PointNo: ResolvePointNo(metadata, spectrum.RouteItemId, spectrum.ChannelNo, spectrum.TagAddr),
                UnitsName: metadata?.UnitsName ?? "Unknown",
                LowHighName: metadata?.LowHighName ?? spectrum.FrequencyType ?? "Unknown",
                UpperFreq: spectrum.UpperFreq,
                SampleCount: sampleCount,
                LeftIndex: window.LeftIndex,
                RightExclusive: window.RightExclusive,
                WindowSampleCount: window.RightExclusive - window.LeftIndex,
                Value: rms,
                NearestExpectedValue: nearest,
                Difference: difference,
                MatchesExpected: difference.HasValue && difference.Value <= options.Tolerance,
                IsMetadataCandidate: metadataCandidate.IsCandidate,
                MetadataScore: metadataCandidate.Score,
                MetadataReason: metadataCandidate.Reason,
                Comment: $"legacy waProcRms fallback: CAcoustic::rms по спектру, windowKoef={options.WindowCoefficient.ToString("G17", CultureInfo.InvariantCulture)}; {window.Comment}"));
        }

        // Candidates come first, then higher score, then smaller distance to an expected value.
        // Rows without a difference sort last among equals because a missing difference is treated
        // as double.MaxValue. Route item and channel break any remaining ties.
        var sortedRows = rows
            .OrderByDescending(row => row.IsMetadataCandidate)
            .ThenByDescending(row => row.MetadataScore)
            .ThenBy(row => row.Difference.GetValueOrDefault(double.MaxValue))
            .ThenBy(row => row.RouteItemId)
            .ThenBy(row => row.ChannelNo)
            .ToArray();
        // Produces one match per expected value, drawn from the unsorted rows. The same row may be
        // the best match for several expected values.
        var matches = expected
            .Select(value => BuildExpectedMatch(value, rows, options.Tolerance))
            .ToArray();
        // Materialized once so the summary count and the report share one evaluation of the lazy
        // iterator.
        var metadataMatches = BuildMetadataMatches(rows, options).ToArray();
        // CalculatedSpectrumRmsCount counts only spectrum rows with a value, so skipped spectra
        // are excluded while SpectrumInputCount still includes them.
        var summary = new DiagnosticLegacyRmsParameterAnalysisSummary(
            ScalarInputCount: input.Scalars?.Count ?? 0,
            SpectrumInputCount: input.Spectra?.Count ?? 0,
            CalculatedSpectrumRmsCount: rows.Count(row => row.SourceKind == "spectrum" && row.Value.HasValue),
            MetadataCandidateCount: rows.Count(row => row.IsMetadataCandidate),
            ExpectedMatchCount: matches.Count(x => x.Matched),
            MetadataTargetMatchCount: metadataMatches.Count(x => x.Matched),
            LeftFrequency: options.LeftFrequency,
            RightFrequency: options.RightFrequency,
            WindowCoefficient: options.WindowCoefficient,
            Tolerance: options.Tolerance);

        // Recommendations depend only on the summary and the two match lists, not on individual
        // rows.
        var recommendations = BuildRecommendations(summary, matches, metadataMatches).ToArray();
        return new DiagnosticLegacyRmsParameterAnalysisReport(summary, sortedRows, matches, metadataMatches, recommendations);
    }

    /// <summary>
    /// Renders the report as Markdown in this order: a summary list, an optional metadata table,
    /// the expected-value table, at most the first 100 sorted rows, and the recommendations.
    /// Numbers use the invariant culture, so decimal points are dots on any machine locale.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacyRmsParameterAnalysisReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Анализ legacy waProcRms / СКЗ-А");
        sb.AppendLine();
        sb.AppendLine($"- Scalar входов: {report.Summary.ScalarInputCount}");
        sb.AppendLine($"- Spectrum входов: {report.Summary.SpectrumInputCount}");
        sb.AppendLine($"- Рассчитано spectrum RMS: {report.Summary.CalculatedSpectrumRmsCount}");
        sb.AppendLine($"- Metadata-кандидатов СКЗ-А: {report.Summary.MetadataCandidateCount}");
        // Shown as matched/total; for example, 2/3 means two of three target points found a
        // candidate row.
        sb.AppendLine($"- Metadata-целей сопоставлено: {report.Summary.MetadataTargetMatchCount}/{report.MetadataMatches.Count}");
        sb.AppendLine($"- Совпадений с ожидаемыми значениями: {report.Summary.ExpectedMatchCount}/{report.ExpectedMatches.Count}");
        sb.AppendLine($"- ROI: {report.Summary.LeftFrequency.ToString("G6", CultureInfo.InvariantCulture)}..{report.Summary.RightFrequency.ToString("G6", CultureInfo.InvariantCulture)} Гц");
        sb.AppendLine($"- windowKoef: {report.Summary.WindowCoefficient.ToString("G17", CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Допуск: {report.Summary.Tolerance.ToString("G6", CultureInfo.InvariantCulture)}");
        sb.AppendLine();

        // The metadata section appears only when target points were configured, since
        // BuildMetadataMatches yields one entry per target point.
        if (report.MetadataMatches.Count > 0)
        {
            sb.AppendLine("## Сопоставление по metadata");
            sb.AppendLine();
            sb.AppendLine("| Целевая точка | Предпочт. направление | Найдено | RouteItem | Канал | Направление | Units | Полоса | UpperFreq | Значение | Score | Причина |");
            sb.AppendLine("|---:|---|---|---:|---:|---|---|---|---:|---:|---:|---|");
            foreach (var match in report.MetadataMatches)
            {
                // BestRow is null when nothing was found, so each row-derived cell falls back to
                // an empty string.
                var row = match.BestRow;
                sb.AppendLine(
                    $"| {match.TargetPointNo} | {Escape(match.PreferredDirection)} | {match.Matched} | {row?.RouteItemId.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {row?.ChannelNo.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {Escape(row?.Direction)} | {Escape(row?.UnitsName)} | {Escape(row?.LowHighName)} | {row?.UpperFreq.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {Format(row?.Value)} | {row?.MetadataScore.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {Escape(match.Reason)} |");
            }

            sb.AppendLine();
        }

        sb.AppendLine("## Ожидаемые значения");
        sb.AppendLine();
        sb.AppendLine("| Ожидалось | Лучшее значение | RouteItem | Канал | Точка | Направление | Полоса | Разница | Совпало |");
        sb.AppendLine("|---:|---:|---:|---:|---:|---|---|---:|---|");
        foreach (var match in report.ExpectedMatches)
        {
            var row = match.BestRow;
            sb.AppendLine(
                $"| {Format(match.ExpectedValue)} | {Format(row?.Value)} | {row?.RouteItemId.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {row?.ChannelNo.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {row?.PointNo.ToString(CultureInfo.InvariantCulture) ?? string.Empty} | {Escape(row?.Direction)} | {Escape(row?.FrequencyType)} | {Format(match.Difference)} | {match.Matched} |");
        }

        sb.AppendLine();
        sb.AppendLine("## Лучшие кандидаты");
        sb.AppendLine();
        sb.AppendLine("| Источник | RouteItem | Канал | Точка | Время | Mode | Полоса | Направление | Units | UpperFreq | Индексы | Значение | Metadata | Score | Ближайшее | Δ | Комментарий |");
        sb.AppendLine("|---|---:|---:|---:|---|---|---|---|---|---:|---|---:|---|---:|---:|---:|---|");
        // Rows are already sorted by candidacy and score, so the cap keeps the most relevant ones;
        // the CSV export has no such limit.
        foreach (var row in report.Rows.Take(100))
        {
            // Comment and metadata reason are joined into one cell, and Escape keeps pipe
            // characters inside them from breaking the table.
            sb.AppendLine(
                $"| {Escape(row.SourceKind)} | {row.RouteItemId} | {row.ChannelNo} | {row.PointNo} | {Escape(row.Ts?.ToString("O") ?? string.Empty)} | {Escape(row.AcsMode)} | {Escape(row.FrequencyType)} | {Escape(row.Direction)} | {Escape(row.UnitsName)} | {row.UpperFreq} | {row.LeftIndex}..{row.RightExclusive} | {Format(row.Value)} | {row.IsMetadataCandidate} | {row.MetadataScore} | {Format(row.NearestExpectedValue)} | {Format(row.Difference)} | {Escape(row.Comment + " " + row.MetadataReason)} |");
        }

        sb.AppendLine();
        sb.AppendLine("## Рекомендации");
        sb.AppendLine();
        foreach (var recommendation in report.Recommendations)
        {
            sb.AppendLine($"- {recommendation}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes every row in sorted order under a fixed header. Text fields go through Csv quoting.
    /// Numbers and booleans use the invariant culture, so a comma never appears unquoted inside a
    /// field.
    /// </summary>
    public static string ToCsv(DiagnosticLegacyRmsParameterAnalysisReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("sourceKind,routeItemId,channelNo,pointNo,ts,tagAddr,acsMode,frequencyType,direction,unitsName,lowHighName,upperFreq,sampleCount,leftIndex,rightExclusive,windowSampleCount,value,nearestExpected,difference,matchesExpected,isMetadataCandidate,metadataScore,metadataReason,comment");
        foreach (var row in report.Rows)
        {
            sb.AppendLine(string.Join(
                ',',
                Csv(row.SourceKind),
                row.RouteItemId.ToString(CultureInfo.InvariantCulture),
                row.ChannelNo.ToString(CultureInfo.InvariantCulture),
                row.PointNo.ToString(CultureInfo.InvariantCulture),
                Csv(row.Ts?.ToString("O") ?? string.Empty),
                Csv(row.TagAddr ?? string.Empty),
                Csv(row.AcsMode ?? string.Empty),
                Csv(row.FrequencyType ?? string.Empty),
                Csv(row.Direction ?? string.Empty),
                Csv(row.UnitsName),
                Csv(row.LowHighName),
                row.UpperFreq.ToString(CultureInfo.InvariantCulture),
                row.SampleCount.ToString(CultureInfo.InvariantCulture),
                row.LeftIndex.ToString(CultureInfo.InvariantCulture),
                row.RightExclusive.ToString(CultureInfo.InvariantCulture),
                row.WindowSampleCount.ToString(CultureInfo.InvariantCulture),
                Format(row.Value),
                Format(row.NearestExpectedValue),
                Format(row.Difference),
                row.MatchesExpected.ToString(CultureInfo.InvariantCulture),
                row.IsMetadataCandidate.ToString(CultureInfo.InvariantCulture),
                row.MetadataScore.ToString(CultureInfo.InvariantCulture),
                Csv(row.MetadataReason),
                Csv(row.Comment)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds the row for a spectrum that could not be measured: value, nearest value and
    /// difference are null, and the window is 0..0. The metadata score and reason are still
    /// computed for diagnosis. IsMetadataCandidate is forced to false, so the row never competes in
    /// expected or target matching.
    /// </summary>
    private static DiagnosticLegacyRmsParameterAnalysisRow BuildSkippedSpectrumRow(
        DiagnosticLegacyDryRunSamplesInput spectrum,
        DiagnosticLegacyDat1MeasurementRouteItem? metadata,
        DiagnosticLegacyRmsParameterAnalysisOptions options,
        string comment)
    {
        var metadataCandidate = ClassifyMetadataCandidate(spectrum, metadata, options);
        return new DiagnosticLegacyRmsParameterAnalysisRow(
            SourceKind: "spectrum",
            RouteItemId: spectrum.RouteItemId,
            ChannelNo: spectrum.ChannelNo,
            Ts: spectrum.Ts,
            TagAddr: spectrum.TagAddr,
            AcsMode: spectrum.AcsMode,
            FrequencyType: spectrum.FrequencyType,
            Direction: spectrum.Direction,
            PointNo: ResolvePointNo(metadata, spectrum.RouteItemId, spectrum.ChannelNo, spectrum.TagAddr),
            UnitsName: metadata?.UnitsName ?? "Unknown",
            LowHighName: metadata?.LowHighName ?? spectrum.FrequencyType ?? "Unknown",
            UpperFreq: spectrum.UpperFreq,
            SampleCount: spectrum.Samples.Length,
            LeftIndex: 0,
            RightExclusive: 0,
            WindowSampleCount: 0,
            Value: null,
            NearestExpectedValue: null,
            Difference: null,
            MatchesExpected: false,
            IsMetadataCandidate: false,
            MetadataScore: metadataCandidate.Score,
            MetadataReason: metadataCandidate.Reason,
            Comment: comment);
    }

    /// <summary>
    /// Maps a frequency range in hertz to sample indices, treating the samples as evenly spaced
    /// from 0 Hz at index 0 to upperFreq at the last index. Example: 401 samples with upperFreq
    /// 1000 give a 2.5 Hz step. Left 10 Hz then yields ceil(4) = 4, and right 500 Hz yields
    /// floor(200) + 1 = 201, which is 197 samples.
    /// </summary>
    private static (int LeftIndex, int RightExclusive, string Comment) ResolveFrequencyWindow(
        int sampleCount,
        int upperFreq,
        double leftFrequency,
        double rightFrequency)
    {
        if (sampleCount <= 0)
        {
            return (0, 0, "samples пустой");
        }

        if (upperFreq <= 0)
        {
            return (0, 0, "верхняя частота не задана");
        }

        // A single sample has no defined step, so it forms the whole window regardless of the
        // requested frequencies.
        if (sampleCount == 1)
        {
            return (0, 1, "один канал спектра");
        }

        var frequencyStep = (double)upperFreq / (sampleCount - 1);
        // Ceiling keeps the left edge at or above the requested frequency, and a negative left
        // frequency is clamped to index 0.
        var left = Math.Max(0, (int)Math.Ceiling(leftFrequency / frequencyStep));
        // The right frequency is capped at upperFreq and made exclusive by adding 1, then clamped
        // to the sample count so it cannot run past the array. The caller treats right <= left as
        // an empty window.
        var right = Math.Min(sampleCount, (int)Math.Floor(Math.Min(rightFrequency, upperFreq) / frequencyStep) + 1);
        return (left, right, $"шаг={frequencyStep.ToString("G6", CultureInfo.InvariantCulture)} Гц, окно {left}..{right}");
    }

    /// <summary>
    /// Picks the candidate row whose value is closest to the expected value. Candidate rows always
    /// have a value because only computed spectrum rows are marked as candidates. Ties keep the
    /// earlier row in input order because OrderBy is stable. With no candidates, the best row and
    /// difference are null and the match is false.
    /// </summary>
    private static DiagnosticLegacyRmsExpectedMatch BuildExpectedMatch(
        double expected,
        IReadOnlyList<DiagnosticLegacyRmsParameterAnalysisRow> rows,
        double tolerance)
    {
        var best = rows
            .Where(x => x.IsMetadataCandidate)
            .OrderBy(x => Math.Abs(x.Value!.Value - expected))
            .FirstOrDefault();
        var difference = best?.Value is { } value ? Math.Abs(value - expected) : (double?)null;
        return new DiagnosticLegacyRmsExpectedMatch(expected, best, difference, difference.HasValue && difference.Value <= tolerance);
    }

    /// <summary>
    /// Lazily yields one entry per configured target point. The candidate rows at that point are
    /// narrowed to those in the preferred direction when at least one exists; otherwise all of them
    /// compete. Ties then go to higher score, then to the upper frequency closest to
    /// RequiredUpperFreq, then to the larger value.
    /// </summary>
    private static IEnumerable<DiagnosticLegacyRmsMetadataTargetMatch> BuildMetadataMatches(
        IReadOnlyList<DiagnosticLegacyRmsParameterAnalysisRow> rows,
        DiagnosticLegacyRmsParameterAnalysisOptions options)
    {
        foreach (var point in options.TargetPoints ?? Array.Empty<int>())
        {
            var metadataRows = rows
                .Where(x => x.IsMetadataCandidate && x.PointNo == point)
                .ToArray();
            var preferred = metadataRows
                .Where(x => DirectionEquals(x.Direction, options.PreferredDirection))
                .ToArray();
            var best = (preferred.Length == 0 ? metadataRows : preferred)
                .OrderByDescending(x => DirectionEquals(x.Direction, options.PreferredDirection))
                .ThenByDescending(x => x.MetadataScore)
                .ThenBy(x => Math.Abs(x.UpperFreq - options.RequiredUpperFreq))
                .ThenByDescending(x => x.Value.GetValueOrDefault(double.MinValue))
                .FirstOrDefault();
            var reason = best is null
                ? "Для целевой точки не найден spectrum-кандидат СКЗ-А по metadata."
                : $"Выбран по metadata: point={point}, direction={best.Direction}, mode={best.AcsMode}, lowHigh={best.LowHighName}, units={best.UnitsName}, upperFreq={best.UpperFreq}. Значение не подбиралось по эталону.";
            // The count covers all candidate rows at the point, not just those in the preferred
            // direction. Matched simply means some row was found.
            yield return new DiagnosticLegacyRmsMetadataTargetMatch(point, options.PreferredDirection, best, metadataRows.Length, best is not null, reason);
        }
    }

    /// <summary>
    /// Yields three or four messages: one each about scalars, candidates and expected values, plus
    /// one about target points only when any were configured.
    /// </summary>
    private static IEnumerable<string> BuildRecommendations(
        DiagnosticLegacyRmsParameterAnalysisSummary summary,
        IReadOnlyList<DiagnosticLegacyRmsExpectedMatch> matches,
        IReadOnlyList<DiagnosticLegacyRmsMetadataTargetMatch> metadataMatches)
    {
        if (summary.ScalarInputCount == 0)
        {
            yield return "Scalar-входов нет: legacy waProcRms должен перейти к расчёту СКЗ по spectrum fallback.";
        }
        else
        {
            yield return "Scalar-входы есть: для полной совместимости проверь, что они действительно соответствуют legacy scalModeRms/СКЗ.";
        }

        if (summary.MetadataCandidateCount > 0)
        {
            yield return $"Найдены metadata-кандидаты СКЗ-А: {summary.MetadataCandidateCount}. Они выбраны по mode/frequency/units/direction/routeItem, а не по совпадению с эталонными числами.";
        }
        else
        {
            yield return "Metadata-кандидаты СКЗ-А не найдены; проверь route-map, units, High/Low и Ordinary/Rounded признаки в парсинге.";
        }

        if (metadataMatches.Count > 0 && metadataMatches.All(x => x.Matched))
        {
            yield return "Все заданные target-points сопоставлены по metadata; следующий шаг — связать эти target-points с CRDiagParam/locator ДефП из справочника.";
        }
        else if (metadataMatches.Count > 0)
        {
            yield return "Не все target-points сопоставлены по metadata; проверь номера опор/подшипников и предпочтительное направление.";
        }

        // The expected list is never empty in Analyze, so this checks real matches rather than the
        // true that All returns for an empty list.
        if (matches.All(x => x.Matched))
        {
            yield return "Ожидаемые ДефП/СКЗ-А значения воспроизведены спектральным legacy RMS; совпадение используется как контроль, а не как способ выбора входа.";
        }
        else
        {
            yield return "Не все ожидаемые значения воспроизведены; проверь windowKoef, ROI, направление, НЧ/ВЧ-полосу и выбор latest измерения.";
        }
    }

    /// <summary>
    /// Scores a spectrum from metadata where present and from the spectrum's own fields otherwise.
    /// The score can reach 120: type 10, mode 20, band 25, units 25 (or 5 when unknown), bearing
    /// direction 10 plus 5 for the preferred one, upper frequency 15, and a resolved point 10.
    /// Candidacy is stricter than the score: mode, band, units and upper frequency must all pass,
    /// while direction and point only raise the score.
    /// </summary>
    private static (bool IsCandidate, int Score, string Reason) ClassifyMetadataCandidate(
        DiagnosticLegacyDryRunSamplesInput spectrum,
        DiagnosticLegacyDat1MeasurementRouteItem? metadata,
        DiagnosticLegacyRmsParameterAnalysisOptions options)
    {
        var score = 0;
        var reasons = new List<string>();
        var mode = metadata?.ModeName ?? spectrum.AcsMode;
        var lowHigh = metadata?.LowHighName ?? spectrum.FrequencyType;
        var direction = metadata?.DirectionName ?? spectrum.Direction;
        var units = metadata?.UnitsName;

        score += 10;
        reasons.Add("type=Spectrum");

        if (EqualsToken(mode, options.PreferredAcsMode) || IsOrdinaryLike(mode))
        {
            score += 20;
            reasons.Add($"mode={mode ?? "<unknown>"}");
        }

        // Either the metadata band or the spectrum's own band can satisfy the preferred band, and
        // two null tokens also compare equal.
        if (EqualsToken(lowHigh, options.PreferredFrequencyType) || EqualsToken(spectrum.FrequencyType, options.PreferredFrequencyType))
        {
            score += 25;
            reasons.Add($"полоса={lowHigh ?? spectrum.FrequencyType ?? "<unknown>"}");
        }

        // Missing units earn a small score but still allow candidacy, so dry-run input without
        // route metadata can still produce candidates.
        if (string.IsNullOrWhiteSpace(units))
        {
            score += 5;
            reasons.Add("units не переданы в dry-run input; желательно указать --route-map для проверки Accel");
        }
        else if (EqualsToken(units, "Accel") || units.Contains("ускор", StringComparison.OrdinalIgnoreCase))
        {
            score += 25;
            reasons.Add($"units={units}");
        }

        if (IsBearingDirection(direction))
        {
            score += 10;
            reasons.Add($"direction={direction}");
            if (DirectionEquals(direction, options.PreferredDirection))
            {
                score += 5;
                reasons.Add($"preferredDirection={options.PreferredDirection}");
            }
        }

        // The threshold is the lower of RequiredUpperFreq and the window's right frequency; for
        // example, it is 500 when those are 1000 and 500.
        if (spectrum.UpperFreq >= Math.Min(options.RequiredUpperFreq, options.RightFrequency))
        {
            score += 15;
            reasons.Add($"upperFreq={spectrum.UpperFreq}");
        }

        if (ResolvePointNo(metadata, spectrum.RouteItemId, spectrum.ChannelNo, spectrum.TagAddr) > 0)
        {
            score += 10;
            reasons.Add("point/target извлечён из routeItem/channel/tagAddr");
        }

        // These repeat the scoring tests as plain flags, so a change to a test above must be
        // mirrored here to keep score and candidacy consistent.
        var modeIsCandidate = EqualsToken(mode, options.PreferredAcsMode) || IsOrdinaryLike(mode);
        var lowHighIsCandidate = EqualsToken(lowHigh, options.PreferredFrequencyType) || EqualsToken(spectrum.FrequencyType, options.PreferredFrequencyType);
        var unitsIsCandidate = string.IsNullOrWhiteSpace(units) || EqualsToken(units, "Accel") || units.Contains("ускор", StringComparison.OrdinalIgnoreCase);
        var upperFreqIsCandidate = spectrum.UpperFreq >= Math.Min(options.RequiredUpperFreq, options.RightFrequency);
        return (modeIsCandidate && lowHighIsCandidate && unitsIsCandidate && upperFreqIsCandidate, score, string.Join("; ", reasons));
    }

    /// <summary>
    /// Prefers items that match route item, channel and upper frequency exactly, ranking ties by
    /// matching direction, then mode, then band. Only when none exists does it fall back to the
    /// first item with the same tag address, compared case-insensitively. A null tag address
    /// matches an item whose tag address is also null.
    /// </summary>
    private static DiagnosticLegacyDat1MeasurementRouteItem? FindRouteItemMetadata(
        DiagnosticLegacyDryRunSamplesInput spectrum,
        IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem> routeItems)
    {
        if (routeItems.Count == 0)
        {
            return null;
        }

        return routeItems
            .Where(x => x.RouteItemId == spectrum.RouteItemId && x.ChannelNo == spectrum.ChannelNo && x.UpperFreq == spectrum.UpperFreq)
            .OrderByDescending(x => DirectionEquals(x.DirectionName, spectrum.Direction))
            .ThenByDescending(x => EqualsToken(x.ModeName, spectrum.AcsMode))
            .ThenByDescending(x => EqualsToken(x.LowHighName, spectrum.FrequencyType))
            .FirstOrDefault()
            ?? routeItems.FirstOrDefault(x => string.Equals(x.TagAddr, spectrum.TagAddr, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries sources in a fixed order and returns the first that applies. Metadata PtNo is used if
    /// positive. Otherwise it takes the millions part of the route item id (2005001 gives 2), then
    /// the tens part of the channel number (42 gives 4), then the digits right after the first "Pt"
    /// in the tag address ("M1Pt7V" gives 7). Returns 0 when none applies.
    /// </summary>
    private static int ResolvePointNo(
        DiagnosticLegacyDat1MeasurementRouteItem? metadata,
        int routeItemId,
        int channelNo,
        string? tagAddr)
    {
        if (metadata is not null && metadata.PtNo > 0)
        {
            return metadata.PtNo;
        }

        if (routeItemId >= 1000000)
        {
            return routeItemId / 1000000;
        }

        if (channelNo >= 10)
        {
            return channelNo / 10;
        }

        if (!string.IsNullOrWhiteSpace(tagAddr))
        {
            // Only the first occurrence of "Pt" is examined; if no digits follow it, later
            // occurrences are not searched.
            var index = tagAddr.IndexOf("Pt", StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var start = index + 2;
                var end = start;
                while (end < tagAddr.Length && char.IsDigit(tagAddr[end]))
                {
                    end++;
                }

                // TryParse rejects digit runs it cannot convert, such as ones too long for an int,
                // and those fall through to 0.
                if (end > start && int.TryParse(tagAddr[start..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out var point))
                {
                    return point;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// A blank mode counts as ordinary-like, so spectra without mode information are measured
    /// rather than skipped.
    /// </summary>
    private static bool IsOrdinaryLike(string? acsMode)
    {
        return string.IsNullOrWhiteSpace(acsMode)
            || acsMode.Trim().Equals("Ordinary", StringComparison.OrdinalIgnoreCase)
            || acsMode.Trim().Equals("Standard", StringComparison.OrdinalIgnoreCase)
            || acsMode.Trim().Equals("Harmonic", StringComparison.OrdinalIgnoreCase)
            || acsMode.Trim().Equals("Any", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBearingDirection(string? direction)
    {
        return DirectionEquals(direction, "Vert") || DirectionEquals(direction, "Horz") || DirectionEquals(direction, "Axial");
    }

    /// <summary>
    /// Both sides are normalized, so "Верт" equals "Vert". A blank actual direction never matches,
    /// even a blank expected one, and unknown tokens compare by their lowercased text.
    /// </summary>
    private static bool DirectionEquals(string? actual, string? expected)
    {
        var normalizedActual = NormalizeDirection(actual);
        var normalizedExpected = NormalizeDirection(expected);
        return !string.IsNullOrWhiteSpace(normalizedActual)
            && string.Equals(normalizedActual, normalizedExpected, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDirection(string? value)
    {
        // Aliases map to the three canonical forms vert, horz and axial; anything else is returned
        // trimmed and lowercased.
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "vert" or "верт" or "vertical" or "вертик" or "в" => "vert",
            "horz" or "horiz" or "гориз" or "horizontal" or "гор" or "г" => "horz",
            "axis" or "осев" or "axial" or "ax" or "ос" or "о" => "axial",
            _ => normalized
        };
    }

    /// <summary>
    /// Uses the last decimal digit of the channel number's absolute value: 42 gives Horz, -13 gives
    /// Axial, and 0 or 4 to 9 give null.
    /// </summary>
    private static string? DirectionFromChannelNo(int channelNo)
    {
        return (Math.Abs(channelNo) % 10) switch
        {
            1 => "Vert",
            2 => "Horz",
            3 => "Axial",
            _ => null
        };
    }

    /// <summary>
    /// Compares trimmed text case-insensitively. Two nulls compare equal, while null against an
    /// empty string does not.
    /// </summary>
    private static bool EqualsToken(string? actual, string? expected)
    {
        return string.Equals(actual?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the expected value closest to value along with its absolute distance. Ties go to the
    /// earlier expected value because OrderBy is stable. An empty list yields null for both.
    /// </summary>
    private static double? FindNearestExpected(double value, IReadOnlyList<double> expected, out double? difference)
    {
        if (expected.Count == 0)
        {
            difference = null;
            return null;
        }

        var nearest = expected.OrderBy(x => Math.Abs(x - value)).First();
        difference = Math.Abs(nearest - value);
        return nearest;
    }

    /// <summary>
    /// Uses nine significant digits in the invariant culture, and null becomes an empty cell.
    /// </summary>
    private static string Format(double? value)
    {
        return value?.ToString("G9", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Only pipe characters are escaped, since those are what split Markdown table cells.
    /// </summary>
    private static string Escape(string? value)
    {
        return (value ?? string.Empty).Replace("|", "\\|");
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, quote or line break, and doubles any embedded
    /// quotes, so a,"b" becomes "a,""b""".
    /// </summary>
    private static string Csv(string value)
    {
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
