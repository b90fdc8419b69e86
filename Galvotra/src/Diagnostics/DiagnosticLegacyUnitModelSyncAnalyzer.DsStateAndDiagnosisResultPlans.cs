/*
 * Turns rows that link user parameters to diagnostic states into per-state plan items, then into
 * sorted diagnosis-result items, and separately expands threshold-compare plan items into
 * evaluation rows checked against a per-group reference. Each state's rows are split by binding
 * source, reduced to one row per parameter and counted by archive status. Those counts decide a
 * status string, which in turn picks the confidence label, the reason text and later the result
 * kind, priority and manual action. The methods talk to each other only through exact string
 * literals, so a status, kind or priority text changed in one place must be changed in every
 * comparison and rank switch that reads it.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Rows whose BindingSource is neither the exact-link literal nor the archive-candidate literal
    /// land in neither list, so they affect no count, status or text.
    /// </summary>
    private static LegacyUnitModelDsStatePlanItem BuildDsStatePlanItem(
        int stateId,
        string stateName,
        int? statePointNo,
        string? stateBlockName,
        IEnumerable<LegacyUnitModelUserStateToDsImpactItem> impacts)
    {
        // Materialized once because the rows are filtered twice below; the input sequence is
        // therefore enumerated a single time.
        var items = impacts.ToArray();
        // Both lists are already reduced to one row per parameter, so every count below is a count
        // of parameters, not of raw rows.
        var exact = BuildDsStatePlanParameterImpacts(items.Where(x => x.BindingSource == "точная конфигурационная связь"));
        var candidate = BuildDsStatePlanParameterImpacts(items.Where(x => x.BindingSource == "архивный кандидат"));

        // A row whose status is none of these three literals still counts in exact.Count but in
        // none of the three buckets.
        var exactExceedCount = exact.Count(x => x.ArchiveStateStatus == "превышение");
        var exactNormalCount = exact.Count(x => x.ArchiveStateStatus == "норма");
        var exactNoDataCount = exact.Count(x => x.ArchiveStateStatus == "нет данных");

        var candidateExceedCount = candidate.Count(x => x.ArchiveStateStatus == "превышение");
        var candidateNormalCount = candidate.Count(x => x.ArchiveStateStatus == "норма");
        var candidateNoDataCount = candidate.Count(x => x.ArchiveStateStatus == "нет данных");

        var status = BuildDsStatePlanStatus(
            exact.Count,
            exactExceedCount,
            exactNormalCount,
            exactNoDataCount,
            candidate.Count,
            candidateExceedCount,
            candidateNormalCount,
            candidateNoDataCount);

        // Confidence depends only on the status string, not on the counts directly.
        var confidence = BuildDsStatePlanConfidence(status);
        var reason = BuildDsStatePlanReason(
            stateId,
            stateName,
            exact,
            candidate,
            status,
            confidence);

        return new LegacyUnitModelDsStatePlanItem(
            stateId,
            stateName,
            statePointNo,
            stateBlockName,
            exact.Count,
            exactExceedCount,
            exactNormalCount,
            exactNoDataCount,
            candidate.Count,
            candidateExceedCount,
            candidateNormalCount,
            candidateNoDataCount,
            exact,
            candidate,
            status,
            confidence,
            reason);
    }

    /// <summary>
    /// Groups by ParameterId and BindingSource; since each caller passes a single source, this
    /// keeps one row per parameter. Within a group an exceeding row wins, then the higher
    /// ConfidenceRank. For example, a normal row with strong confidence and an exceeding row with
    /// weak confidence for the same parameter keep the exceeding row. The result lists exceeding
    /// parameters first, rows with no data last (false sorts before true), then by point number
    /// with null points after numbered ones, then by id.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> BuildDsStatePlanParameterImpacts(
        IEnumerable<LegacyUnitModelUserStateToDsImpactItem> impacts)
    {
        return impacts
            .GroupBy(x => new { x.ParameterId, x.BindingSource })
            .Select(g => g
                .OrderByDescending(x => x.ArchiveStateStatus == "превышение")
                .ThenByDescending(x => ConfidenceRank(x.BindingConfidence))
                .First())
            .Select(x => new LegacyUnitModelDsStatePlanParameterImpact(
                x.ParameterId,
                x.ParameterName,
                x.ParameterPointNo,
                x.ParameterBlockName,
                x.ArchiveValue,
                x.ArchiveThreshold,
                x.ArchiveStateStatus,
                x.DeltaValueThreshold,
                x.ExceedPercent,
                x.BindingSource,
                x.BindingConfidence))
            .OrderByDescending(x => x.ArchiveStateStatus == "превышение")
            .ThenBy(x => x.ArchiveStateStatus == "нет данных")
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// The checks run in a fixed order, and the first match wins. For example, two exact rows in
    /// "норма" plus one candidate row in "превышение" give "активна только по кандидатам", because
    /// any exact exceed is checked first and candidate exceeds are checked before any normal
    /// outcome.
    /// </summary>
    private static string BuildDsStatePlanStatus(
        int exactCount,
        int exactExceedCount,
        int exactNormalCount,
        int exactNoDataCount,
        int candidateCount,
        int candidateExceedCount,
        int candidateNormalCount,
        int candidateNoDataCount)
    {
        if (exactExceedCount > 0)
        {
            return "активна по точным связям";
        }

        if (candidateExceedCount > 0)
        {
            return "активна только по кандидатам";
        }

        // No-data wins only when not one exact parameter is normal. With one no-data and one
        // normal exact parameter, the next check returns "норма по точным связям". Exact rows
        // carrying some other status also fall through to that normal result.
        if (exactCount > 0 && exactNoDataCount > 0 && exactNormalCount == 0)
        {
            return "нет данных по точным связям";
        }

        if (exactCount > 0)
        {
            return "норма по точным связям";
        }

        // Reached only when there are no exact parameters at all, because every case with exact
        // parameters returned above.
        if (candidateCount > 0 && candidateNoDataCount > 0 && candidateNormalCount == 0)
        {
            return "нет данных только по кандидатам";
        }

        if (candidateCount > 0)
        {
            return "только кандидаты в норме";
        }

        // Reached only when both lists are empty.
        return "не определено";
    }

    private static string BuildDsStatePlanConfidence(string status)
    {
        // The "не определено" status and any status not listed fall to the default label.
        return status switch
        {
            "активна по точным связям" => "высокая",
            "норма по точным связям" => "высокая",
            "нет данных по точным связям" => "высокая, но нужны данные",
            "активна только по кандидатам" => "кандидатная",
            "только кандидаты в норме" => "кандидатная",
            "нет данных только по кандидатам" => "кандидатная, нужны данные",
            _ => "не определена"
        };
    }

    /// <summary>
    /// The reason's branches follow the same order as the status checks, so its wording agrees with
    /// the status it embeds.
    /// </summary>
    private static string BuildDsStatePlanReason(
        int stateId,
        string? stateName,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> exact,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> candidates,
        string status,
        string confidence)
    {
        var exactExceed = exact.Where(x => x.ArchiveStateStatus == "превышение").ToArray();
        var candidateExceed = candidates.Where(x => x.ArchiveStateStatus == "превышение").ToArray();
        // If there is at least one exceed, only exceeding parameters are shown; otherwise the
        // whole list is shown, which may be all normal or no-data rows.
        var displayedExact = exactExceed.Length == 0 ? exact : exactExceed;
        var displayedCandidates = candidateExceed.Length == 0 ? candidates : candidateExceed;
        var exactText = FormatDsStatePlanParameterImpacts(displayedExact);
        var candidateText = FormatDsStatePlanParameterImpacts(displayedCandidates);
        // A missing state name is shown as "*", the same placeholder used for missing parameter
        // names.
        var name = stateName ?? "*";

        if (exactExceed.Length > 0)
        {
            return $"ДС #{stateId.ToString(CultureInfo.InvariantCulture)} '{name}' считается активной по точным конфигурационным связям: превышения User ДП={exactText}; статус={status}; уверенность={confidence}. Эти ДС надо сверять со старым ДИЭС в первую очередь.";
        }

        if (candidateExceed.Length > 0)
        {
            return $"ДС #{stateId.ToString(CultureInfo.InvariantCulture)} '{name}' имеет только кандидатные превышения User ДП={candidateText}; статус={status}; уверенность={confidence}. Не считать точным диагнозом без подтверждения конфигурационной связью старого ДИЭС.";
        }

        // This branch also covers states that have candidates without exceeds, since exact
        // parameters take precedence in the text.
        if (exact.Count > 0)
        {
            return $"ДС #{stateId.ToString(CultureInfo.InvariantCulture)} '{name}' по точным User ДП не имеет превышений: точные User ДП={exactText}; статус={status}; уверенность={confidence}.";
        }

        return $"ДС #{stateId.ToString(CultureInfo.InvariantCulture)} '{name}' имеет только архивные кандидатные User ДП без превышений: кандидаты={candidateText}; статус={status}; уверенность={confidence}.";
    }

    /// <summary>
    /// Shows at most six parameters in the order given, so the exceed-first ordering of the lists
    /// decides which six appear.
    /// </summary>
    private static string FormatDsStatePlanParameterImpacts(IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> items)
    {
        if (items.Count == 0)
        {
            return "нет";
        }

        // Ids use the invariant culture; values, thresholds and percentages go through
        // FormatNullableDouble, so nulls are handled there.
        var selected = items
            .Take(6)
            .Select(x =>
                "#" + x.ParameterId.ToString(CultureInfo.InvariantCulture) + " " + (x.ParameterName ?? "*") +
                " [" + x.ArchiveStateStatus +
                "; значение=" + FormatNullableDouble(x.ArchiveValue) +
                "; уставка=" + FormatNullableDouble(x.ArchiveThreshold) +
                "; превышение%=" + FormatNullableDouble(x.ExceedPercent) + "]");

        // For nine items, six are written and the suffix reports the remaining three.
        var suffix = items.Count > 6
            ? "; скрыто ещё " + (items.Count - 6).ToString(CultureInfo.InvariantCulture)
            : string.Empty;

        return string.Join("; ", selected) + suffix;
    }

    /// <summary>
    /// Result items are ordered by kind rank, then priority rank, then more exact exceeds first,
    /// then more candidate exceeds, then by state id as the final tie-break.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelDiagnosisResultPlanItem> BuildDiagnosisResultPlanItems(
        IReadOnlyList<LegacyUnitModelDsStatePlanItem> dsStatePlanItems)
    {
        // An empty input returns an empty array without running the projection.
        if (dsStatePlanItems.Count == 0)
        {
            return Array.Empty<LegacyUnitModelDiagnosisResultPlanItem>();
        }

        // Kind is derived from the state status, and the priority rank differs only within the
        // candidate kind (2 or 3), so the second key mainly orders strong candidates ahead of weak
        // ones.
        return dsStatePlanItems
            .Select(BuildDiagnosisResultPlanItem)
            .OrderBy(x => DiagnosisResultKindRank(x.ResultKind))
            .ThenBy(x => VerificationPriorityRank(x.VerificationPriority))
            .ThenByDescending(x => x.ExactExceedCount)
            .ThenByDescending(x => x.CandidateExceedCount)
            .ThenBy(x => x.StateId)
            .ToArray();
    }

    private static LegacyUnitModelDiagnosisResultPlanItem BuildDiagnosisResultPlanItem(
        LegacyUnitModelDsStatePlanItem dsState)
    {
        // Filtering keeps the plan's existing order, so these lists are the same exceeding
        // parameters the plan's reason already showed.
        var exactExceed = dsState.ExactUserParameters
            .Where(x => x.ArchiveStateStatus == "превышение")
            .ToArray();

        var candidateExceed = dsState.CandidateUserParameters
            .Where(x => x.ArchiveStateStatus == "превышение")
            .ToArray();

        var resultKind = BuildDiagnosisResultKind(dsState);
        // Kind must be computed first because both the priority and the manual action branch on
        // it.
        var verificationPriority = BuildDiagnosisResultVerificationPriority(resultKind, dsState);
        var manualCheckAction = BuildDiagnosisResultManualCheckAction(dsState, resultKind, verificationPriority, exactExceed, candidateExceed);

        return new LegacyUnitModelDiagnosisResultPlanItem(
            dsState.StateId,
            dsState.StateName,
            dsState.StatePointNo,
            dsState.StateBlockName,
            resultKind,
            verificationPriority,
            dsState.DsStateStatus,
            dsState.ConfidenceStatus,
            dsState.ExactExceedCount,
            dsState.ExactNormalCount,
            dsState.ExactNoDataCount,
            dsState.CandidateExceedCount,
            dsState.CandidateNormalCount,
            dsState.CandidateNoDataCount,
            exactExceed,
            candidateExceed,
            manualCheckAction,
            BuildDiagnosisResultReason(dsState, resultKind, verificationPriority, exactExceed, candidateExceed, manualCheckAction));
    }

    /// <summary>
    /// Matches the exact status literals produced by BuildDsStatePlanStatus; an unmatched or
    /// renamed status falls to the last kind.
    /// </summary>
    private static string BuildDiagnosisResultKind(LegacyUnitModelDsStatePlanItem dsState)
    {
        if (dsState.DsStateStatus == "активна по точным связям")
        {
            return "подтверждённый диагноз";
        }

        if (dsState.DsStateStatus == "активна только по кандидатам")
        {
            return "кандидатный дефект";
        }

        // This substring check catches both no-data statuses, exact and candidate-only. "норма по
        // точным связям", "только кандидаты в норме" and "не определено" fall through to the final
        // kind.
        if (dsState.DsStateStatus.Contains("нет данных", StringComparison.OrdinalIgnoreCase))
        {
            return "требует данных";
        }

        return "не подтверждено точными связями";
    }

    /// <summary>
    /// The leading digit of each returned text is what VerificationPriorityRank sorts on, so that
    /// digit must stay first.
    /// </summary>
    private static string BuildDiagnosisResultVerificationPriority(string resultKind, LegacyUnitModelDsStatePlanItem dsState)
    {
        if (resultKind == "подтверждённый диагноз")
        {
            return "1 — сверить в первую очередь";
        }

        if (resultKind == "кандидатный дефект")
        {
            // Three or more candidate exceeds make a strong candidate. For example, a count of 3
            // gives priority 2, while a count of 2 gives priority 3.
            return dsState.CandidateExceedCount >= 3
                ? "2 — проверить как сильный кандидат"
                : "3 — проверить как кандидат";
        }

        if (resultKind == "требует данных")
        {
            return "4 — проверить наличие данных";
        }

        return "5 — контроль, не основной диагноз";
    }

    private static string BuildDiagnosisResultManualCheckAction(
        LegacyUnitModelDsStatePlanItem dsState,
        string resultKind,
        string verificationPriority,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> exactExceed,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> candidateExceed)
    {
        var exactText = FormatDsStatePlanParameterImpacts(exactExceed);
        var candidateText = FormatDsStatePlanParameterImpacts(candidateExceed);
        // Built the same way as the plan reason's prefix, with "*" for a missing name.
        var stateText = "ДС #" + dsState.StateId.ToString(CultureInfo.InvariantCulture) + " " + (dsState.StateName ?? "*");

        // Only the first two branches list parameters: exact exceeds for confirmed diagnoses and
        // candidate exceeds for candidate defects.
        if (resultKind == "подтверждённый диагноз")
        {
            return stateText + ": в старом ДИЭС должна быть активна/подсвечена; сверить по точным User ДП: " + exactText + ".";
        }

        if (resultKind == "кандидатный дефект")
        {
            return stateText + ": не считать подтверждённым диагнозом; проверить, показывает ли старый ДИЭС этот дефект как активный или отсекает его; кандидатные User ДП: " + candidateText + ".";
        }

        if (resultKind == "требует данных")
        {
            return stateText + ": проверить в старом ДИЭС, есть ли данные для связанных User ДП; без данных состояние нельзя подтвердить.";
        }

        return stateText + ": контрольная строка; точных превышений нет, основной диагноз по этой ДС не ожидается.";
    }

    /// <summary>
    /// The final reason embeds the full manual action text, so it repeats that action's parameter
    /// list after its own.
    /// </summary>
    private static string BuildDiagnosisResultReason(
        LegacyUnitModelDsStatePlanItem dsState,
        string resultKind,
        string verificationPriority,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> exactExceed,
        IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> candidateExceed,
        string manualCheckAction)
    {
        if (resultKind == "подтверждённый диагноз")
        {
            return "ДС включена в подтверждённый диагноз, потому что есть точные конфигурационные User-ДП с превышением: " + FormatDsStatePlanParameterImpacts(exactExceed) + "; приоритет=" + verificationPriority + "; действие=" + manualCheckAction;
        }

        if (resultKind == "кандидатный дефект")
        {
            return "ДС вынесена в кандидаты: точных превышений нет, но есть архивные кандидатные User-ДП с превышением: " + FormatDsStatePlanParameterImpacts(candidateExceed) + "; приоритет=" + verificationPriority + "; действие=" + manualCheckAction;
        }

        if (resultKind == "требует данных")
        {
            return "ДС требует проверки данных: точных превышений нет, но часть связанных User-ДП не имеет архивного значения; приоритет=" + verificationPriority + "; действие=" + manualCheckAction;
        }

        return "ДС не включена в подтверждённый диагноз: точных превышений нет; статус ДС=" + dsState.DsStateStatus + "; приоритет=" + verificationPriority + "; действие=" + manualCheckAction;
    }

    /// <summary>
    /// Unknown kinds rank 4 and sort after every known kind.
    /// </summary>
    private static int DiagnosisResultKindRank(string resultKind)
    {
        return resultKind switch
        {
            "подтверждённый диагноз" => 0,
            "кандидатный дефект" => 1,
            "требует данных" => 2,
            "не подтверждено точными связями" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Ranks by the first character only. The ordinal ignore-case comparison has no effect on
    /// digits, and any text that does not start with 1 to 4 ranks 5.
    /// </summary>
    private static int VerificationPriorityRank(string verificationPriority)
    {
        if (verificationPriority.StartsWith("1", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (verificationPriority.StartsWith("2", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (verificationPriority.StartsWith("3", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (verificationPriority.StartsWith("4", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        return 5;
    }

    /// <summary>
    /// Expands plan items into one evaluation row per context variable, computes each group's
    /// reference, finalizes every row against it, and sorts the result.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelUserThresholdCompareEvalItem> BuildUserThresholdCompareEvalItems(
        IReadOnlyList<LegacyUnitModelUserThresholdComparePlanItem> comparePlanItems)
    {
        if (comparePlanItems.Count == 0)
        {
            return Array.Empty<LegacyUnitModelUserThresholdCompareEvalItem>();
        }

        // A plan item with no context variables adds no rows, which is how evalItems can be empty
        // below even though the input was not.
        var evalItems = comparePlanItems
            .SelectMany(BuildUserThresholdCompareEvalItemsForPlanItem)
            .ToArray();

        // Returns early when no rows were produced, before any grouping or finalizing.
        if (evalItems.Length == 0)
        {
            return Array.Empty<LegacyUnitModelUserThresholdCompareEvalItem>();
        }

        // The reference is the median of the inferred context values in the group. For an even
        // count it takes the upper middle value. For example, the values 1, 2, 3, 4 skip 2 and
        // give 3, while 5, 7, 9 give 7. Rows that were not computed are not used. Group keys are
        // compared case-insensitively, both here and in the lookup.
        var referenceByGroup = evalItems
            .Where(x => x.InferenceStatus == "вычислено" && x.InferredContextValue.HasValue)
            .GroupBy(x => x.ConsistencyGroup, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g
                    .Select(x => x.InferredContextValue!.Value)
                    .OrderBy(x => x)
                    .Skip(Math.Max(0, g.Count() / 2))
                    .First(),
                StringComparer.OrdinalIgnoreCase);

        // This replaces the placeholder reference, status and reason set when the row was created.
        return evalItems
            .Select(x => FinalizeThresholdCompareEvalItem(x, referenceByGroup))
            .OrderByDescending(x => x.InferredContextValue.HasValue)
            .ThenBy(x => x.ConsistencyStatus, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it, which the ToArray in
    /// BuildUserThresholdCompareEvalItems does.
    /// </summary>
    private static IEnumerable<LegacyUnitModelUserThresholdCompareEvalItem> BuildUserThresholdCompareEvalItemsForPlanItem(
        LegacyUnitModelUserThresholdComparePlanItem planItem)
    {
        foreach (var contextVariable in planItem.ThresholdContextVariables)
        {
            // Each context variable is inferred separately from the same threshold expression and
            // archive threshold, so one plan item with two variables gives two independent rows.
            var inference = InferLegacyContextValueFromThreshold(
                planItem.ThresholdExpression,
                contextVariable,
                planItem.ArchiveThreshold);

            // The group key comes from the variable and the parameter's point and block, and this
            // key decides which rows share a median reference.
            var group = BuildThresholdCompareEvalGroup(
                contextVariable,
                planItem.ParameterPointNo,
                planItem.ParameterBlockName);

            // The reference value, consistency status and its detail are left null here and filled
            // in by FinalizeThresholdCompareEvalItem. The "вычислено" literal must match the
            // filter used when computing the group references.
            yield return new LegacyUnitModelUserThresholdCompareEvalItem(
                contextVariable,
                planItem.ParameterId,
                planItem.ParameterName,
                planItem.ParameterPointNo,
                planItem.ParameterBlockName,
                planItem.ArchiveValue,
                planItem.ArchiveThreshold,
                planItem.ThresholdExpression,
                inference.Value,
                inference.Status,
                group,
                null,
                null,
                null,
                inference.Status == "вычислено" ? "ожидает групповой сверки" : "не вычислено",
                BuildThresholdCompareEvalReason(
                    planItem,
                    contextVariable,
                    inference.Status,
                    inference.Value,
                    group,
                    null,
                    null,
                    null));
        }
    }
}
