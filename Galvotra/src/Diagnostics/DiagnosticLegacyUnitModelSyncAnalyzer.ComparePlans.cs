/*
 * Builds compare plans that check a block's user parameters against the old ДИЭС archive, in
 * chained stages. Formula role items are first joined by parameter id with user dependencies and
 * diagnostic parameters, to describe where the value and threshold come from and whether they can
 * be compared. Those plan items then get an archive state check that derives delta, ratio and
 * exceed percent from the archived value and threshold. State items are fanned out over the state
 * bindings, and the results are finally grouped per state. Stages pass exact Russian status
 * strings tested with ==, so a status text changed in one method must change in every method that
 * tests it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

/// <summary>
/// Диагностический анализатор синхронизации авторской модели блока с старым ДИЭС.
/// </summary>
public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    private static IReadOnlyList<LegacyUnitModelUserThresholdComparePlanItem> BuildUserThresholdComparePlanItems(
        IReadOnlyList<LegacyUnitModelUserDependencyItem> userDependencies,
        IReadOnlyList<LegacyUnitModelUserFormulaRoleItem> formulaRoleItems,
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        // Any one empty input makes the join impossible, so no plan is produced rather than a list
        // of unresolved items.
        if (userDependencies.Count == 0 || formulaRoleItems.Count == 0 || diagnosticParameters.Count == 0)
            return Array.Empty<LegacyUnitModelUserThresholdComparePlanItem>();

        // Duplicate parameter ids keep only their first occurrence in input order, so ToDictionary
        // cannot throw on a repeated key.
        var dependenciesById = userDependencies
            .GroupBy(x => x.ParameterId)
            .ToDictionary(x => x.Key, x => x.First());

        var parametersById = diagnosticParameters
            .GroupBy(x => x.ParameterId)
            .ToDictionary(x => x.Key, x => x.First());

        // Role items without a matching dependency come back as null and are dropped. Items
        // without a point number sort after all numbered ones through int.MaxValue, and ties fall
        // back to parameter id.
        return formulaRoleItems
            .Select(x => BuildUserThresholdComparePlanItem(x, dependenciesById, parametersById))
            .Where(x => x is not null)
            .Select(x => x!)
            .OrderBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    private static LegacyUnitModelUserThresholdComparePlanItem? BuildUserThresholdComparePlanItem(
        LegacyUnitModelUserFormulaRoleItem roleItem,
        IReadOnlyDictionary<int, LegacyUnitModelUserDependencyItem> dependenciesById,
        IReadOnlyDictionary<int, LegacyUnitModelParameterItem> parametersById)
    {
        // A role item without a user dependency has no value source at all, so it is left out of
        // the plan entirely instead of being marked not ready.
        if (!dependenciesById.TryGetValue(roleItem.ParameterId, out var dependency))
            return null;

        var valueExpression = ResolveComparisonValueExpression(roleItem);
        var thresholdExpression = roleItem.LimitExpression;
        var stateExpression = roleItem.StateExpression;

        var valueInputs = BuildLegacyContextDependencyInputs(dependency, parametersById)
            .ToArray();
        var thresholdContextVariables = ResolveThresholdContextVariables(roleItem)
            .ToArray();

        // The three partial statuses are computed first because both the overall status and the
        // reason text are derived from them.
        var valuePlanStatus = BuildValuePlanStatus(valueExpression, valueInputs);
        var thresholdPlanStatus = BuildThresholdPlanStatus(thresholdExpression, thresholdContextVariables);
        var statePlanStatus = string.IsNullOrWhiteSpace(stateExpression)
            ? "состояние не выделено"
            : "состояние выделено";

        var comparePlanStatus = BuildThresholdComparePlanStatus(
            valuePlanStatus,
            thresholdPlanStatus,
            statePlanStatus);

        return new LegacyUnitModelUserThresholdComparePlanItem(
            roleItem.ParameterId,
            roleItem.ParameterName,
            roleItem.ParameterPointNo,
            roleItem.ParameterBlockName,
            roleItem.ParameterValue,
            roleItem.ParameterHiLimit,
            valueExpression,
            thresholdExpression,
            stateExpression,
            valueInputs,
            thresholdContextVariables,
            valuePlanStatus,
            thresholdPlanStatus,
            statePlanStatus,
            comparePlanStatus,
            BuildThresholdComparePlanReason(
                valueExpression,
                thresholdExpression,
                stateExpression,
                valueInputs,
                thresholdContextVariables,
                valuePlanStatus,
                thresholdPlanStatus,
                comparePlanStatus));
    }

    private static string ResolveComparisonValueExpression(LegacyUnitModelUserFormulaRoleItem roleItem)
    {
        // The value expression wins. When it is blank, the state expression is used as the value
        // to compare, and when both are blank the result is empty, which later yields "значение не
        // найдено".
        if (!string.IsNullOrWhiteSpace(roleItem.ValueExpression))
            return roleItem.ValueExpression;

        return string.IsNullOrWhiteSpace(roleItem.StateExpression)
            ? string.Empty
            : roleItem.StateExpression;
    }

    private static IEnumerable<string> ResolveThresholdContextVariables(LegacyUnitModelUserFormulaRoleItem roleItem)
    {
        // The case-insensitive set removes duplicates across both passes, so a variable is yielded
        // once, in the spelling first seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Declared legacy context variables come first, in their list order, and only those that
        // occur in the limit expression. Identifiers found by the second pass are appended after
        // them, so the declared order stays at the front.
        foreach (var variable in roleItem.LegacyContextVariables)
        {
            if (FormulaContainsVariable(roleItem.LimitExpression, variable) && seen.Add(variable))
                yield return variable;
        }

        foreach (var variable in ExtractContextVariablesFromThresholdExpression(roleItem.LimitExpression))
        {
            if (seen.Add(variable))
                yield return variable;
        }
    }

    /// <summary>
    /// The regex can report the same identifier more than once; duplicates are removed by the
    /// caller's set, not here.
    /// </summary>
    private static IEnumerable<string> ExtractContextVariablesFromThresholdExpression(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            yield break;

        // Each identifier token that is not a function or constant, a processor name or a
        // dependency alias is treated as a context variable the threshold needs.
        foreach (Match match in IdentifierRegex.Matches(expression))
        {
            var token = match.Value;

            if (IsFunctionOrConstant(token))
                continue;

            if (IsProcessorName(token))
                continue;

            if (IsDependencyAlias(token))
                continue;

            yield return token;
        }
    }

    private static string BuildValuePlanStatus(
        string? valueExpression,
        IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> valueInputs)
    {
        // The checks run in priority order: a blank expression counts as not found, linked inputs
        // beat a literal, and only then is a number tried. An expression such as "12.5" with no
        // inputs is a constant; "1,5" does not parse under the invariant culture with
        // NumberStyles.Float and is left for interpretation.
        if (string.IsNullOrWhiteSpace(valueExpression))
            return "значение не найдено";

        if (valueInputs.Count > 0)
            return "значение связано с ДП-входом";

        if (double.TryParse(valueExpression, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return "значение задано константой";

        return "значение требует интерпретации выражения";
    }

    private static string BuildThresholdPlanStatus(
        string? thresholdExpression,
        IReadOnlyList<string> thresholdContextVariables)
    {
        if (string.IsNullOrWhiteSpace(thresholdExpression))
            return "порог не найден";

        // A threshold that names any context variable cannot be compared until those variables are
        // supplied.
        if (thresholdContextVariables.Count > 0)
            return "порог готов после legacy-context";

        return "порог готов к сверке";
    }

    /// <summary>
    /// statePlanStatus is accepted but does not influence the result. A missing value or threshold
    /// makes the item not ready; otherwise readiness follows the threshold status.
    /// </summary>
    private static string BuildThresholdComparePlanStatus(
        string valuePlanStatus,
        string thresholdPlanStatus,
        string statePlanStatus)
    {
        if (valuePlanStatus == "значение не найдено" || thresholdPlanStatus == "порог не найден")
            return "не готов к сверке";

        if (thresholdPlanStatus == "порог готов после legacy-context")
            return "готов после legacy-context";

        return "готов к сверке";
    }

    private static string BuildThresholdComparePlanReason(
        string? valueExpression,
        string? thresholdExpression,
        string? stateExpression,
        IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> valueInputs,
        IReadOnlyList<string> thresholdContextVariables,
        string valuePlanStatus,
        string thresholdPlanStatus,
        string comparePlanStatus)
    {
        // Blank expressions are replaced with readable placeholders so the reason text never shows
        // empty quotes.
        var valueText = string.IsNullOrWhiteSpace(valueExpression) ? "не найдено" : valueExpression;
        var thresholdText = string.IsNullOrWhiteSpace(thresholdExpression) ? "не найден" : thresholdExpression;
        var stateText = string.IsNullOrWhiteSpace(stateExpression) ? "не выделено" : stateExpression;

        var valueInputText = valueInputs.Count == 0
            ? "ДП-входы значения не найдены"
            : "ДП-входы значения: " + string.Join(", ", valueInputs.Select(x =>
                $"{x.Alias}->ДП #{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName ?? "*"}"));

        var thresholdContextText = thresholdContextVariables.Count == 0
            ? "legacy-context для порога не требуется"
            : "legacy-context порога: " + string.Join(", ", thresholdContextVariables);

        return $"план сверки: значение='{valueText}', порог='{thresholdText}', состояние='{stateText}'; "
            + $"{valueInputText}; {thresholdContextText}; value={valuePlanStatus}; threshold={thresholdPlanStatus}; итог={comparePlanStatus}. "
            + "Сначала сравнить архивное значение и архивную уставку, затем пересчитать порог при legacy/backend/manual context.";
    }

    /// <summary>
    /// Exceeded items come first, since true sorts before false under OrderByDescending. Among the
    /// others, ThenBy on the bool puts "нет данных" after every other status. Remaining ties go by
    /// point number, with missing numbers last, then by id.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelUserStateComparePlanItem> BuildUserStateComparePlanItems(
        IReadOnlyList<LegacyUnitModelUserThresholdComparePlanItem> comparePlanItems)
    {
        if (comparePlanItems.Count == 0)
            return Array.Empty<LegacyUnitModelUserStateComparePlanItem>();

        return comparePlanItems
            .Select(BuildUserStateComparePlanItem)
            .OrderByDescending(x => x.ArchiveStateStatus == "превышение")
            .ThenBy(x => x.ArchiveStateStatus == "нет данных")
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    private static LegacyUnitModelUserStateComparePlanItem BuildUserStateComparePlanItem(
        LegacyUnitModelUserThresholdComparePlanItem planItem)
    {
        var (stateStatus, delta, ratio, exceedPercent) = EvaluateArchiveUserState(
            planItem.ArchiveValue,
            planItem.ArchiveThreshold);

        // Only "норма" and "превышение" count as comparable. "нет данных" gets its own status, and
        // anything else, which is "не вычислено" from the evaluator, is not ready.
        var comparePlanStatus = stateStatus is "норма" or "превышение"
            ? "готов к сверке состояния"
            : stateStatus == "нет данных" ? "нет данных в архиве" : "не готов к сверке состояния";

        return new LegacyUnitModelUserStateComparePlanItem(
            planItem.ParameterId,
            planItem.ParameterName,
            planItem.ParameterPointNo,
            planItem.ParameterBlockName,
            planItem.ArchiveValue,
            planItem.ArchiveThreshold,
            planItem.ValueExpression,
            planItem.ThresholdExpression,
            planItem.StateExpression,
            planItem.ValueInputs,
            stateStatus,
            delta,
            ratio,
            exceedPercent,
            comparePlanStatus,
            BuildUserStateCompareReason(
                planItem,
                stateStatus,
                delta,
                ratio,
                exceedPercent,
                comparePlanStatus));
    }

    /// <summary>
    /// Returns the status with delta, ratio and exceed percent; the numbers stay null wherever they
    /// cannot be derived.
    /// </summary>
    private static (string Status, double? Delta, double? Ratio, double? ExceedPercent) EvaluateArchiveUserState(
        double? archiveValue,
        double? archiveThreshold)
    {
        // A missing or non-finite value (NaN or infinity) is checked before the negative test,
        // because NaN would fail the < 0 comparison and slip through.
        if (archiveValue is null || !double.IsFinite(archiveValue.Value))
            return ("не вычислено", null, null, null);

        // Как в старом ДИЭС: отрицательное архивное значение означает "нет данных".
        if (archiveValue.Value < 0d)
            return ("нет данных", null, null, null);

        // The negative-value check comes before the threshold checks, so a negative value reports
        // "нет данных" even when the threshold is missing.
        if (archiveThreshold is null || !double.IsFinite(archiveThreshold.Value))
            return ("не вычислено", null, null, null);

        // A zero or negative threshold would make the ratio and percent meaningless or divide by
        // zero. Only the delta is kept, e.g. value 5 with threshold 0 gives delta 5 and status "не
        // вычислено".
        if (archiveThreshold.Value <= 0d)
        {
            var delta = archiveValue.Value - archiveThreshold.Value;
            return ("не вычислено", delta, null, null);
        }

        // Example: value 12 against threshold 10 gives delta 2, ratio 1.2 and exceed 20%, status
        // "превышение". Value 8 gives delta -2, ratio 0.8 and exceed 0, status "норма". A value
        // equal to the threshold counts as "норма" because the test is strictly greater.
        var userDelta = archiveValue.Value - archiveThreshold.Value;
        var userRatio = archiveValue.Value / archiveThreshold.Value;
        var userExceedPercent = userDelta > 0d
            ? (userDelta / archiveThreshold.Value) * 100d
            : 0d;

        return (
            userDelta > 0d ? "превышение" : "норма",
            userDelta,
            userRatio,
            userExceedPercent);
    }

    private static string BuildUserStateCompareReason(
        LegacyUnitModelUserThresholdComparePlanItem planItem,
        string archiveStateStatus,
        double? delta,
        double? ratio,
        double? exceedPercent,
        string comparePlanStatus)
    {
        var valueText = FormatNullableDouble(planItem.ArchiveValue);
        var thresholdText = FormatNullableDouble(planItem.ArchiveThreshold);
        var deltaText = FormatNullableDouble(delta);
        var ratioText = FormatNullableDouble(ratio);
        var percentText = FormatNullableDouble(exceedPercent);

        // The missing-data reason omits the threshold and metrics, which are all null in that
        // case.
        if (archiveStateStatus == "нет данных")
        {
            return "архивное значение User ДП=" + valueText
                + ": старый ДИЭС использует отрицательное значение как признак отсутствия данных; состояние ДП пока не сверяется.";
        }

        if (archiveStateStatus == "не вычислено")
            return $"состояние User ДП не вычислено: архивное значение={valueText}, архивная уставка={thresholdText}.";

        return $"сверка состояния User ДП по архиву: значение={valueText}, уставка={thresholdText}, delta={deltaText}, отношение={ratioText}, превышение%={percentText}; "
            + $"состояние={archiveStateStatus}; итог={comparePlanStatus}. Следующий шаг: сопоставить это состояние с состояниями ДС старого ДИЭС.";
    }

    private static IReadOnlyList<LegacyUnitModelUserStateToDsImpactItem> BuildUserStateToDsImpactItems(
        IReadOnlyList<LegacyUnitModelUserStateComparePlanItem> userStateItems,
        IReadOnlyList<LegacyUnitModelStateBindingItem> stateBindings)
    {
        // Parameters without any state binding produce no impact rows. All bindings of a parameter
        // are kept, unlike the first-wins joins above, so one parameter can fan out to several
        // states.
        if (userStateItems.Count == 0 || stateBindings.Count == 0)
            return Array.Empty<LegacyUnitModelUserStateToDsImpactItem>();

        var bindingsByParameterId = stateBindings
            .GroupBy(x => x.ParameterId)
            .ToDictionary(x => x.Key, x => x.ToArray());

        var items = new List<LegacyUnitModelUserStateToDsImpactItem>();

        foreach (var userState in userStateItems)
        {
            if (!bindingsByParameterId.TryGetValue(userState.ParameterId, out var bindings))
                continue;

            foreach (var binding in bindings)
                items.Add(BuildUserStateToDsImpactItem(userState, binding));
        }

        // Exceeded parameters come first. Exact configuration links precede archive candidates,
        // because false sorts first under ThenBy. Higher confidence comes next, with unknown
        // confidence text ranked 0 and placed last.
        return items
            .OrderByDescending(x => x.ArchiveStateStatus == "превышение")
            .ThenBy(x => x.BindingSource == "архивный кандидат")
            .ThenByDescending(x => ConfidenceRank(x.BindingConfidence))
            .ThenBy(x => x.StateId)
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    private static LegacyUnitModelUserStateToDsImpactItem BuildUserStateToDsImpactItem(
        LegacyUnitModelUserStateComparePlanItem userState,
        LegacyUnitModelStateBindingItem binding)
    {
        // The binding source label decides both the impact status prefix and which reason template
        // is used, so the label text must match the comparisons in those methods.
        var bindingSource = IsConfigStateBinding(binding)
            ? "точная конфигурационная связь"
            : "архивный кандидат";

        var impactStatus = BuildUserStateToDsImpactStatus(userState.ArchiveStateStatus, bindingSource);

        return new LegacyUnitModelUserStateToDsImpactItem(
            binding.StateId,
            binding.StateName,
            binding.StatePointNo,
            binding.StateBlockName,
            userState.ParameterId,
            userState.ParameterName,
            userState.ParameterPointNo,
            userState.ParameterBlockName,
            userState.ArchiveValue,
            userState.ArchiveThreshold,
            userState.ArchiveStateStatus,
            userState.DeltaValueThreshold,
            userState.ExceedPercent,
            binding.MatchKind,
            binding.Confidence,
            bindingSource,
            impactStatus,
            BuildUserStateToDsImpactReason(userState, binding, bindingSource, impactStatus));
    }

    private static bool IsConfigStateBinding(LegacyUnitModelStateBindingItem binding)
    {
        // Any match kind that starts with "конфигурация", in any letter case, counts as an exact
        // configuration link; every other kind is treated as an archive candidate.
        return binding.MatchKind.StartsWith("конфигурация", StringComparison.OrdinalIgnoreCase);
    }

    private static int ConfidenceRank(string confidence)
    {
        // Ranks are only used for descending sort order, high to low; unrecognised text ranks
        // below "низкая".
        if (confidence.Equals("высокая", StringComparison.OrdinalIgnoreCase))
            return 3;

        if (confidence.Equals("средняя", StringComparison.OrdinalIgnoreCase))
            return 2;

        if (confidence.Equals("низкая", StringComparison.OrdinalIgnoreCase))
            return 1;

        return 0;
    }

    private static string BuildUserStateToDsImpactStatus(
        string archiveStateStatus,
        string bindingSource)
    {
        var prefix = bindingSource == "точная конфигурационная связь"
            ? "точная связь"
            : "кандидат";

        // Every status other than the three named ones, including "не вычислено", falls into the
        // default arm.
        return archiveStateStatus switch
        {
            "превышение" => $"{prefix}: ДС затронуто превышением User ДП",
            "норма" => $"{prefix}: User ДП в норме",
            "нет данных" => $"{prefix}: User ДП без данных",
            _ => $"{prefix}: состояние User ДП не вычислено",
        };
    }

    private static string BuildUserStateToDsImpactReason(
        LegacyUnitModelUserStateComparePlanItem userState,
        LegacyUnitModelStateBindingItem binding,
        string bindingSource,
        string impactStatus)
    {
        var valueText = FormatNullableDouble(userState.ArchiveValue);
        var thresholdText = FormatNullableDouble(userState.ArchiveThreshold);
        var deltaText = FormatNullableDouble(userState.DeltaValueThreshold);
        var percentText = FormatNullableDouble(userState.ExceedPercent);
        var stateName = binding.StateName ?? "*";
        var parameterName = userState.ParameterName ?? "*";

        if (bindingSource == "точная конфигурационная связь")
        {
            return $"точная связь из конфигурации ДС->ДП: ДС #{binding.StateId.ToString(CultureInfo.InvariantCulture)} '{stateName}' "
                + $"использует User ДП #{userState.ParameterId.ToString(CultureInfo.InvariantCulture)} '{parameterName}'. "
                + $"Архивное состояние User ДП={userState.ArchiveStateStatus}; значение={valueText}; уставка={thresholdText}; delta={deltaText}; превышение%={percentText}; итог={impactStatus}. "
                + "Это основной кандидат для сверки состояния ДС со старым ДИЭС.";
        }

        // Candidate bindings get a wording that carries their confidence and warns against
        // treating the link as an exact diagnosis.
        return $"архивный кандидат ДС->ДП ({binding.Confidence} уверенность): ДС #{binding.StateId.ToString(CultureInfo.InvariantCulture)} '{stateName}' "
            + $"может быть связан с User ДП #{userState.ParameterId.ToString(CultureInfo.InvariantCulture)} '{parameterName}' только по архивным признакам. "
            + $"Архивное состояние User ДП={userState.ArchiveStateStatus}; значение={valueText}; уставка={thresholdText}; delta={deltaText}; превышение%={percentText}; итог={impactStatus}. "
            + "Не использовать как точный диагноз без подтверждения конфигурацией старого ДИЭС.";
    }

    private static IReadOnlyList<LegacyUnitModelDsStatePlanItem> BuildDsStatePlanItems(
        IReadOnlyList<LegacyUnitModelUserStateToDsImpactItem> impactItems)
    {
        if (impactItems.Count == 0)
            return Array.Empty<LegacyUnitModelDsStatePlanItem>();

        // Grouping uses the anonymous type's value equality over all four state fields, so the
        // same state id with a different name, point or block forms a separate group.
        return impactItems
            .GroupBy(x => new
            {
                x.StateId,
                x.StateName,
                x.StatePointNo,
                x.StateBlockName,
            })
            .Select(g => BuildDsStatePlanItem(
                g.Key.StateId,
                g.Key.StateName,
                g.Key.StatePointNo,
                g.Key.StateBlockName,
                g))
            .OrderByDescending(x => x.DsStateStatus == "активна по точным связям")
            .ThenByDescending(x => x.DsStateStatus == "активна только по кандидатам")
            .ThenByDescending(x => x.ExactExceedCount)
            .ThenByDescending(x => x.CandidateExceedCount)
            .ThenBy(x => x.StateId)
            .ToArray();
    }
}
