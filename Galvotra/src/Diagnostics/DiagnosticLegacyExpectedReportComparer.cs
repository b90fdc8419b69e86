/*
 * Compares an expected report parsed from a PDF with the result of a dry run, block by block, and
 * returns per-item comparisons, a summary and text recommendations. Compare is the only entry
 * point: it pulls defect-like records and parsable velocity tags out of the dry-run state list,
 * then matches object states, defects and support velocities against them independently. Defects
 * are matched greedily by a text-overlap score, and each actual defect can be claimed only once.
 * Velocities are matched by point and normalized direction, ranked by absolute difference, with a
 * separate "preferred" pick that must satisfy the expected mode, low/high band and upper
 * frequency. The summary counts and recommendations are derived only from those comparison
 * results.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

/// <summary>
/// Сравнивает распарсенный ожидаемый PDF-отчет с результатом текущего dry-run.
/// Сравнение намеренно диагностическое: найденные расхождения нужно интерпретировать по блокам.
/// </summary>
public static partial class DiagnosticLegacyExpectedReportComparer
{
    /// <summary>
    /// Built once through the regex source generator and shared by every ParseTag call.
    /// </summary>
    private static readonly Regex TagRegex = BuildTagRegex();

    /// <summary>
    /// Null collections on either side are treated as empty, so a report without a block yields
    /// zero comparisons for it rather than an exception.
    /// </summary>
    public static DiagnosticLegacyExpectedReportComparison Compare(
        DiagnosticLegacyExpectedReport expected,
        DiagnosticLegacyDryRunResult actual,
        DiagnosticLegacyExpectedReportComparisonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(actual);

        options ??= new DiagnosticLegacyExpectedReportComparisonOptions();

        // The same state list feeds both defect extraction and velocity matching, so a single
        // record can appear as a defect and as a velocity candidate.
        var states = actual.Result.States ?? Array.Empty<DiagnosticStateRecord>();
        var actualDefects = ExtractActualDefects(states).ToArray();

        var objectStates = CompareObjectStates(
                expected.ObjectStates ?? Array.Empty<DiagnosticLegacyExpectedObjectState>(),
                actual.Result.State)
            .ToArray();

        var defectComparisons = CompareDefects(
                expected.Defects ?? Array.Empty<DiagnosticLegacyExpectedDefect>(),
                actualDefects,
                options.DefectNameMatchThreshold)
            .ToArray();

        var velocityComparisons = CompareVelocities(
                expected.SupportVelocities ?? Array.Empty<DiagnosticLegacyExpectedSupportVelocity>(),
                states,
                options)
            .ToArray();

        // Aggregate difference statistics prefer preferred-selector diffs; closest-candidate diffs
        // are used only when no expectation has a preferred match at all, so the two kinds are
        // never mixed in one average.
        var diffs = velocityComparisons
            .Select(x => x.PreferredAbsDiff)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .ToArray();

        if (diffs.Length == 0)
            diffs = velocityComparisons
                .Select(x => x.ClosestAbsDiff)
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToArray();

        // An expectation counts as within tolerance when its preferred pick is close enough, or,
        // when no preferred pick exists, when the closest candidate is; a preferred pick outside
        // tolerance is not rescued by a close non-preferred candidate.
        var preferredMatched = velocityComparisons.Count(x => x.PreferredWithinTolerance || (x.PreferredActual is null && x.ClosestWithinTolerance));
        var preferredOutside = velocityComparisons.Length - preferredMatched;

        // DateDeltaSeconds is absolute, so the actual date being earlier or later than the
        // expected one gives the same value.
        var summary = new DiagnosticLegacyExpectedReportComparisonSummary(
            ExpectedUnit: expected.Unit,
            ExpectedDate: expected.DiagnosisDate,
            ActualDate: actual.Result.Date,
            DateDeltaSeconds: Math.Abs((actual.Result.Date - expected.DiagnosisDate).TotalSeconds),
            ActualState: actual.Result.State,
            ExpectedStateCount: expected.ObjectStates?.Count ?? 0,
            StateMismatchCount: objectStates.Count(x => !x.IsMatch),
            ExpectedDefectCount: expected.Defects?.Count ?? 0,
            ActualDefectCount: actualDefects.Length,
            MatchedDefectCount: defectComparisons.Count(x => x.IsMatched),
            MissingDefectCount: defectComparisons.Count(x => !x.IsMatched),
            UnexpectedDefectCount: actualDefects.Count(x => !defectComparisons.Any(c => c.IsMatched && c.Actual == x)),
            ExpectedVelocityCount: expected.SupportVelocities?.Count ?? 0,
            PreferredVelocityMatchCount: velocityComparisons.Count(x => x.PreferredActual is not null),
            ClosestVelocityMatchCount: velocityComparisons.Count(x => x.ClosestActual is not null),
            VelocityWithinToleranceCount: preferredMatched,
            VelocityOutsideToleranceCount: preferredOutside,
            MaxVelocityAbsDiff: diffs.Length == 0 ? null : diffs.Max(),
            AvgVelocityAbsDiff: diffs.Length == 0 ? null : diffs.Average(),
            VelocityTolerance: options.VelocityTolerance,
            DefectNameMatchThreshold: options.DefectNameMatchThreshold);

        return new DiagnosticLegacyExpectedReportComparison(
            Expected: expected,
            Summary: summary,
            ObjectStates: objectStates,
            Defects: defectComparisons,
            SupportVelocities: velocityComparisons,
            Recommendations: BuildRecommendations(summary, defectComparisons, velocityComparisons));
    }

    private static IEnumerable<DiagnosticLegacyExpectedStateComparison> CompareObjectStates(
        IReadOnlyList<DiagnosticLegacyExpectedObjectState> expectedStates,
        FaultState actualOverallState)
    {
        foreach (var expected in expectedStates)
        {
            // Only the overall dry-run state is available, so every object row is compared against
            // that one value; a row whose state could not be parsed (null) counts as a match.
            var isMatch = expected.State is null || expected.State.Value == actualOverallState;

            yield return new DiagnosticLegacyExpectedStateComparison(
                ObjectName: expected.ObjectName,
                ExpectedStateText: expected.StateText,
                ExpectedState: expected.State,
                ActualOverallState: actualOverallState,
                IsMatch: isMatch,
                Comment: isMatch
                    ? "Ожидаемое состояние не противоречит итоговому состоянию dry-run."
                    : "PDF содержит объектное состояние, но dry-run сейчас имеет только общий итоговый State; нужна переносимая объектная агрегация старого ДИЭС.");
        }
    }

    private static IEnumerable<DiagnosticLegacyExpectedDefectComparison> CompareDefects(
        IReadOnlyList<DiagnosticLegacyExpectedDefect> expectedDefects,
        IReadOnlyList<DiagnosticLegacyActualDefect> actualDefects,
        double matchThreshold)
    {
        // Tracks actual defects already claimed, so earlier expected defects take priority and one
        // actual defect never satisfies two expectations.
        var used = new HashSet<DiagnosticLegacyActualDefect>();

        foreach (var expected in expectedDefects)
        {
            // Picks the highest-scoring unclaimed actual defect; on equal scores the earlier one
            // in actualDefects wins because OrderByDescending is stable.
            var best = actualDefects
                .Where(x => !used.Contains(x))
                .Select(x => new
                {
                    Actual = x,
                    Score = DefectMatchScore(expected, x)
                })
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();

            // A score of exactly the threshold is accepted; with a threshold of 0.5, half of the
            // expected name's tokens found in the actual text is enough.
            if (best is not null && best.Score >= matchThreshold)
            {
                used.Add(best.Actual);

                yield return new DiagnosticLegacyExpectedDefectComparison(
                    Expected: expected,
                    IsMatched: true,
                    MatchScore: best.Score,
                    Actual: best.Actual,
                    Comment: "Ожидаемый дефект найден среди рассчитанных defect-contributing состояний.");

                continue;
            }

            // The best below-threshold candidate is still reported with its score for diagnosis,
            // but it is not marked as used and stays available to later expectations.
            yield return new DiagnosticLegacyExpectedDefectComparison(
                Expected: expected,
                IsMatched: false,
                MatchScore: best?.Score ?? 0,
                Actual: best?.Actual,
                Comment: "Ожидаемый дефект из PDF не найден в dry-run. Вероятная причина: DAT1 synthetic legacy-export не содержит CRDiagParam/уставки/defect bindings старого ДИЭС.");
        }
    }

    private static IEnumerable<DiagnosticLegacyExpectedVelocityComparison> CompareVelocities(
        IReadOnlyList<DiagnosticLegacyExpectedSupportVelocity> expectedVelocities,
        IReadOnlyList<DiagnosticStateRecord> states,
        DiagnosticLegacyExpectedReportComparisonOptions options)
    {
        // Only states with a finite value and a tag that parses to both a point and a direction
        // can be velocity candidates; NaN, infinities and unparsable tags are dropped here.
        var actuals = states
            .Where(x => x.Value.HasValue && double.IsFinite(x.Value.Value))
            .Select(ToActualVelocity)
            .Where(x => x.Point.HasValue && !string.IsNullOrWhiteSpace(x.Direction))
            .ToArray();

        foreach (var expected in expectedVelocities)
        {
            var direction = NormalizeDirection(expected.Direction);

            // Candidates are ordered by absolute difference, then by lower upper frequency
            // (missing frequency last), then by tag text, which makes the first element the
            // closest one. For example, expected 2.0 and actual 2.3 give AbsDiff 0.3 and
            // RelativeDiffPercent 15; an expected value of 0 leaves the relative difference null.
            var sameMachine = actuals
                .Where(x => x.Point == expected.Point && NormalizeDirection(x.Direction) == direction)
                .Select(x => x with
                {
                    AbsDiff = Math.Abs(x.Value - expected.Value),
                    RelativeDiffPercent = expected.Value == 0
                        ? null
                        : Math.Abs(x.Value - expected.Value) / Math.Abs(expected.Value) * 100
                })
                .OrderBy(x => x.AbsDiff)
                .ThenBy(x => x.UpperFreq ?? int.MaxValue)
                .ThenBy(x => x.TagAddr, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The preferred pick is the closest candidate that passes every selector the
            // expectation specifies; it can be farther away than the overall closest one.
            var preferred = sameMachine
                .Where(x => MatchesPreferred(x, expected))
                .OrderBy(x => x.AbsDiff)
                .FirstOrDefault();

            var closest = sameMachine.FirstOrDefault();

            // Tolerance comparisons are inclusive, so a difference exactly equal to
            // VelocityTolerance is within tolerance.
            var preferredWithinTolerance = preferred is not null && preferred.AbsDiff <= options.VelocityTolerance;
            var closestWithinTolerance = closest is not null && closest.AbsDiff <= options.VelocityTolerance;

            yield return new DiagnosticLegacyExpectedVelocityComparison(
                Expected: expected,
                PreferredActual: preferred,
                ClosestActual: closest,
                PreferredWithinTolerance: preferredWithinTolerance,
                ClosestWithinTolerance: closestWithinTolerance,
                PreferredAbsDiff: preferred?.AbsDiff,
                ClosestAbsDiff: closest?.AbsDiff,
                PreferredRelativeDiffPercent: preferred?.RelativeDiffPercent,
                ClosestRelativeDiffPercent: closest?.RelativeDiffPercent,
                Candidates: options.IncludeAllVelocityCandidates ? sameMachine : sameMachine.Take(3).ToArray(),
                Comment: BuildVelocityComment(expected, preferred, closest, preferredWithinTolerance, closestWithinTolerance));
        }
    }

    /// <summary>
    /// AbsDiff and RelativeDiffPercent are placeholders here; CompareVelocities fills them per
    /// expectation with a with-expression, since they depend on the expected value.
    /// </summary>
    private static DiagnosticLegacyActualVelocity ToActualVelocity(DiagnosticStateRecord state)
    {
        var parsed = ParseTag(state.TagAddr);

        return new DiagnosticLegacyActualVelocity(
            Point: parsed.Point,
            Direction: parsed.Direction,
            Value: state.Value ?? 0,
            TagAddr: state.TagAddr,
            RouteItemId: state.RouteItemId,
            ChannelNo: state.ChannelKey?.No,
            Mode: parsed.Mode,
            LowHigh: parsed.LowHigh,
            UpperFreq: parsed.UpperFreq,
            SpectrumVariant: parsed.SpectrumVariant,
            AbsDiff: 0,
            RelativeDiffPercent: null);
    }

    /// <summary>
    /// A state is reported as a defect when its fault state is not None or it has a positive
    /// severity score or exceedance; null scores do not qualify.
    /// </summary>
    private static IEnumerable<DiagnosticLegacyActualDefect> ExtractActualDefects(
        IReadOnlyList<DiagnosticStateRecord> states)
    {
        foreach (var state in states)
        {
            var isDefectCandidate =
                state.State != FaultState.None ||
                (state.SeverityScore is > 0) ||
                (state.Exceed is > 0);

            if (!isDefectCandidate)
                continue;

            yield return new DiagnosticLegacyActualDefect(
                Name: state.DiagnosisParameterName ?? state.ProcessorName ?? state.TagAddr,
                State: state.State,
                SeverityScore: state.SeverityScore,
                Exceed: state.Exceed,
                Weight: state.Weight,
                DefectGroup: state.DefectGroup,
                DiagnosisParameterId: state.DiagnosisParameterId,
                RouteItemId: state.RouteItemId,
                TagAddr: state.TagAddr,
                Comment: state.Comment);
        }
    }

    /// <summary>
    /// Returns a score from 0 to 1: 1 when the whole normalized expected name occurs in the
    /// combined actual name, group and comment, otherwise the share of expected tokens found there.
    /// For "rotor imbalance" against "imbalance detected" one of two tokens is found, giving 0.5.
    /// </summary>
    private static double DefectMatchScore(
        DiagnosticLegacyExpectedDefect expected,
        DiagnosticLegacyActualDefect actual)
    {
        var expectedText = NormalizeText(expected.Name);
        var actualText = NormalizeText($"{actual.Name} {actual.DefectGroup} {actual.Comment}");

        if (string.IsNullOrWhiteSpace(expectedText) || string.IsNullOrWhiteSpace(actualText))
            return 0;

        if (actualText.Contains(expectedText, StringComparison.Ordinal))
            return 1;

        var tokens = expectedText
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (tokens.Length == 0)
            return 0;

        // Token search is a substring search, so a token also counts when it only occurs inside a
        // longer word of the actual text.
        return tokens.Count(token => actualText.Contains(token, StringComparison.Ordinal)) / (double)tokens.Length;
    }

    /// <summary>
    /// Each selector the expectation leaves empty is ignored; with no selectors set, every
    /// candidate qualifies as preferred.
    /// </summary>
    private static bool MatchesPreferred(
        DiagnosticLegacyActualVelocity actual,
        DiagnosticLegacyExpectedSupportVelocity expected)
    {
        if (!string.IsNullOrWhiteSpace(expected.PreferredMode) &&
            !MatchesPreferredMode(actual.Mode, expected.PreferredMode))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(expected.PreferredLowHigh) &&
            !StringEquals(actual.LowHigh, expected.PreferredLowHigh))
        {
            return false;
        }

        if (expected.PreferredUpperFreq is not null &&
            actual.UpperFreq != expected.PreferredUpperFreq)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Beyond a trimmed, case-insensitive equality, "ordinary" and "rounded" are accepted as
    /// interchangeable in either direction.
    /// </summary>
    private static bool MatchesPreferredMode(string? actualMode, string? expectedMode)
    {
        if (StringEquals(actualMode, expectedMode))
            return true;

        var actual = actualMode?.Trim().ToLowerInvariant();
        var expected = expectedMode?.Trim().ToLowerInvariant();

        return (actual, expected) switch
        {
            ("ordinary", "rounded") => true,
            ("rounded", "ordinary") => true,
            _ => false
        };
    }

    /// <summary>
    /// Checks run from the most to the least favourable outcome, so a preferred match within
    /// tolerance hides any note about other candidates. Since the preferred pick comes from the
    /// same candidate list, closest being null also means preferred is null.
    /// </summary>
    private static string BuildVelocityComment(
        DiagnosticLegacyExpectedSupportVelocity expected,
        DiagnosticLegacyActualVelocity? preferred,
        DiagnosticLegacyActualVelocity? closest,
        bool preferredWithinTolerance,
        bool closestWithinTolerance)
    {
        if (preferred is null && closest is null)
            return "Для этой опоры/направления в dry-run не найдено рассчитанных спектральных значений.";

        if (preferredWithinTolerance)
            return "Предпочтительный selector совпал с PDF в пределах допуска.";

        if (closestWithinTolerance && preferred is not null)
        {
            return "Предпочтительный selector отличается от PDF, но среди других спектров найден близкий кандидат.";
        }

        if (closestWithinTolerance)
            return "Найден близкий кандидат, но предпочтительный selector не определен или отсутствует.";

        return "Значение PDF не воспроизведено текущим synthetic SpectrumRms; нужен поиск старой формулы виброскорости/масштабирования.";
    }

    /// <summary>
    /// The conditions are independent and several recommendations can be returned together; the
    /// final message is added only when none of them applies.
    /// </summary>
    private static IReadOnlyList<string> BuildRecommendations(
        DiagnosticLegacyExpectedReportComparisonSummary summary,
        IReadOnlyList<DiagnosticLegacyExpectedDefectComparison> defects,
        IReadOnlyList<DiagnosticLegacyExpectedVelocityComparison> velocities)
    {
        var result = new List<string>();

        if (summary.MissingDefectCount > 0)
        {
            result.Add("Сначала восстановите источник настоящих CRDiagParam/уставок/defect bindings: PDF ожидает дефекты, а synthetic legacy-export их не формирует.");
        }

        if (summary.VelocityOutsideToleranceCount > 0)
        {
            result.Add("Используйте сравнение support velocities как обратную задачу: подобрать selector/масштабирование DAT1 spectra так, чтобы получить значения PDF по В/Г/О.");
        }

        if (velocities.Any(x => x.ClosestWithinTolerance && !x.PreferredWithinTolerance))
        {
            result.Add("Есть близкие непредпочтительные кандидаты; проверьте, какие режимы CAcsMode старый отчет выбирал для таблицы виброскоростей.");
        }

        // A difference of up to one second is tolerated before the date recommendation is added.
        if (summary.DateDeltaSeconds > 1)
        {
            result.Add("Дата actual отличается от PDF больше чем на секунду; убедитесь, что diagnose-file запущен на latest-only срезе 03.08.2019 13:35:01.");
        }

        if (result.Count == 0)
        {
            result.Add("Эталон PDF совпал с actual в пределах текущих допусков; можно переходить к DB/NATS сверке.");
        }

        return result;
    }

    /// <summary>
    /// Any tag that is empty or does not match the pattern yields all-null fields, which
    /// CompareVelocities then filters out. "Pt3 Vert Ordinary Low 1000Hz" parses to point 3,
    /// direction "Vert", mode "Ordinary", band "Low" and upper frequency 1000; SpectrumVariant is
    /// always null here.
    /// </summary>
    private static ParsedTag ParseTag(string? tagAddr)
    {
        if (string.IsNullOrWhiteSpace(tagAddr))
            return new ParsedTag(null, null, null, null, null, null);

        var match = TagRegex.Match(tagAddr);
        if (!match.Success)
            return new ParsedTag(null, null, null, null, null, null);

        return new ParsedTag(
            Point: int.Parse(match.Groups["point"].Value, CultureInfo.InvariantCulture),
            Direction: NormalizeDirection(match.Groups["direction"].Value),
            Mode: match.Groups["mode"].Value,
            LowHigh: match.Groups["lowHigh"].Value,
            UpperFreq: int.Parse(match.Groups["upper"].Value, CultureInfo.InvariantCulture),
            SpectrumVariant: null);
    }

    /// <summary>
    /// Maps Latin and Cyrillic aliases, case-insensitively, to the canonical Vert, Horiz or Axial;
    /// an unknown value is returned trimmed but with its case kept, and null becomes an empty
    /// string.
    /// </summary>
    private static string NormalizeDirection(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "vert" or "vertical" or "v" or "в" => "Vert",
            "horz" or "horiz" or "horizontal" or "h" or "г" => "Horiz",
            "axial" or "ax" or "ос" or "a" or "о" => "Axial",
            _ => value?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Two nulls compare equal, so an absent actual value matches an absent expected value.
    /// </summary>
    private static bool StringEquals(string? left, string? right)
    {
        return string.Equals(
            left?.Trim(),
            right?.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases, replaces every character that is not a letter or digit with a space and
    /// collapses runs of spaces, so punctuation and layout differences do not affect defect
    /// matching.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length);
        var lower = value.ToLowerInvariant();

        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
            else
                sb.Append(' ');
        }

        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Case-insensitive, with word boundaries around the whole tag; the alternative spelling "Horz"
    /// is accepted here and normalized to "Horiz" by NormalizeDirection.
    /// </summary>
    [GeneratedRegex(@"\bPt(?<point>\d+)\s+(?<direction>Vert|Horiz|Horz|Axial)\s+(?<mode>\S+)\s+(?<lowHigh>Low|High)\s+(?<upper>\d+)Hz\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BuildTagRegex();

    private sealed record ParsedTag(
        int? Point,
        string? Direction,
        string? Mode,
        string? LowHigh,
        int? UpperFreq,
        string? SpectrumVariant);
}
