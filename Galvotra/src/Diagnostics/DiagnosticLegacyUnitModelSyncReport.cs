/*
 * Holds a snapshot report for one unit: the requested and resolved identifiers, raw counts passed
 * in by the caller, and item lists for parameters, states, bindings, dependencies and the compare
 * and diagnosis plans. Every derived property is computed on each read by filtering one of those
 * lists against a fixed status label, so nothing is cached and the lists must be fully populated
 * before any count is read. Parameter-level counts that must leave out service-frequency
 * parameters go through one private helper, which drops any parameter whose ParameterId appears in
 * ServiceFrequencyParameters.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// As a positional record it gets value equality, but the list members are compared by reference,
/// so two reports with equal contents in separate list instances are not equal.
/// </summary>
public sealed record DiagnosticLegacyUnitModelSyncReport(
    string SourcePath,
    string RequestedUnitId,
    int? RequestedDiagnosisId,
    string UnitId,
    string? UnitName,
    int UnitCountInSource,
    int? SelectedDiagnosisId,
    DateTime? SelectedDiagnosisDate,
    int DiagnosisHistoryCountForUnit,
    int ReferenceParameterCount,
    int ReferenceStateCount,
    int UnitRouteItemCount,
    int EnabledRouteItemCount,
    int AcousticFunctionCount,
    int DiagnosisParameterCount,
    int DiagnosisStateCount,
    int KnownStateBindingCount,
    int ReferenceStateConfigBindingCount,
    int ArchiveStateBindingCandidateCount,
    string? ConfigHash,
    IReadOnlyList<LegacyUnitModelProcessorSummary> ProcessorSummary,
    IReadOnlyList<LegacyUnitModelInputSummary> InputSummary,
    IReadOnlyList<LegacyUnitModelRouteSummary> RouteSummary,
    IReadOnlyList<LegacyUnitModelVariableSummary> VariableSummary,
    IReadOnlyList<LegacyUnitModelParameterItem> Parameters,
    IReadOnlyList<LegacyUnitModelStateItem> States,
    IReadOnlyList<LegacyUnitModelStateBindingItem> StateBindings,
    IReadOnlyList<LegacyUnitModelServiceFrequencyParameterItem> ServiceFrequencyParameters,
    IReadOnlyList<LegacyUnitModelUserDependencyItem> UserDependencies,
    IReadOnlyList<LegacyUnitModelLegacyContextImpactItem> LegacyContextImpactItems,
    IReadOnlyList<LegacyUnitModelUserFormulaRoleItem> UserFormulaRoleItems,
    IReadOnlyList<LegacyUnitModelUserThresholdComparePlanItem> UserThresholdComparePlanItems,
    IReadOnlyList<LegacyUnitModelUserThresholdCompareEvalItem> UserThresholdCompareEvalItems,
    IReadOnlyList<LegacyUnitModelUserStateComparePlanItem> UserStateComparePlanItems,
    IReadOnlyList<LegacyUnitModelUserStateToDsImpactItem> UserStateToDsImpactItems,
    IReadOnlyList<LegacyUnitModelDsStatePlanItem> DsStatePlanItems,
    IReadOnlyList<LegacyUnitModelDiagnosisResultPlanItem> DiagnosisResultPlanItems,
    IReadOnlyList<LegacyUnitModelBindingGapItem> BindingGaps,
    IReadOnlyList<string> Warnings)
{
    public int ServiceFrequencyParameterCount => ServiceFrequencyParameters.Count;

    public int UserDependencyCount => UserDependencies.Count;

    // Only this label is matched as a case-insensitive prefix, so longer variants that begin with
    // it are counted too; the other dependency statuses below need an exact, case-sensitive match.
    public int FullyResolvedUserDependencyCount =>
        UserDependencies.Count(x => x.ResolutionStatus.StartsWith("полностью разрешён", StringComparison.OrdinalIgnoreCase));

    public int PartiallyResolvedUserDependencyCount =>
        UserDependencies.Count(x => x.ResolutionStatus == "частично разрешён");

    public int UnresolvedUserDependencyCount =>
        UserDependencies.Count(x => x.ResolutionStatus == "не разрешён");

    // This reads DependencyResolutionStatus, a separate field from ResolutionStatus, so a
    // dependency can be counted here and also in any one of the three resolution counts above.
    public int DependencyResolvedUserDependencyCount =>
        UserDependencies.Count(x => x.DependencyResolutionStatus == "зависимости разрешены");

    // Counts dependencies with at least one legacy-context variable, whatever their readiness
    // status.
    public int LegacyContextUserDependencyCount =>
        UserDependencies.Count(x => x.LegacyContextVariables.Count > 0);

    public int UserCalculationReadyCount =>
        UserDependencies.Count(x => x.CalculationReadinessStatus == "готов к расчёту");

    public int UserCalculationReadyAfterLegacyContextCount =>
        UserDependencies.Count(x => x.CalculationReadinessStatus == "готов после legacy-context");

    public int UserCalculationNotReadyCount =>
        UserDependencies.Count(x => x.CalculationReadinessStatus == "не готов к расчёту");

    public int LegacyContextImpactItemCount => LegacyContextImpactItems.Count;

    public int SmaxLegacyContextImpactItemCount =>
        LegacyContextImpactItems.Count(x => string.Equals(x.ContextVariable, "Smax", StringComparison.OrdinalIgnoreCase));

    public int UserFormulaRoleItemCount => UserFormulaRoleItems.Count;

    public int UserFormulaSmaxInLimitCount =>
        UserFormulaRoleItems.Count(x => x.SmaxRole == "уставка/порог");

    public int UserFormulaSmaxInValueCount =>
        UserFormulaRoleItems.Count(x => x.SmaxRole == "значение");

    public int UserThresholdComparePlanItemCount => UserThresholdComparePlanItems.Count;

    public int UserThresholdCompareAfterLegacyContextCount =>
        UserThresholdComparePlanItems.Count(x => x.ComparePlanStatus == "готов после legacy-context");

    public int UserThresholdCompareReadyCount =>
        UserThresholdComparePlanItems.Count(x => x.ComparePlanStatus == "готов к сверке");

    public int UserThresholdCompareNotReadyCount =>
        UserThresholdComparePlanItems.Count(x => x.ComparePlanStatus == "не готов к сверке");

    // An item is counted once even if several of its threshold context variables equal Smax; an
    // item that lists both Smax and Fo is counted here and in the Fo count below.
    public int UserThresholdCompareSmaxThresholdCount =>
        UserThresholdComparePlanItems.Count(x => x.ThresholdContextVariables.Any(v => string.Equals(v, "Smax", StringComparison.OrdinalIgnoreCase)));

    public int UserThresholdCompareFoThresholdCount =>
        UserThresholdComparePlanItems.Count(x => x.ThresholdContextVariables.Any(v => string.Equals(v, "Fo", StringComparison.OrdinalIgnoreCase)));

    public int UserThresholdCompareEvalItemCount => UserThresholdCompareEvalItems.Count;

    public int UserThresholdCompareEvalSmaxCount =>
        UserThresholdCompareEvalItems.Count(x => string.Equals(x.ContextVariable, "Smax", StringComparison.OrdinalIgnoreCase));

    public int UserThresholdCompareEvalFoCount =>
        UserThresholdCompareEvalItems.Count(x => string.Equals(x.ContextVariable, "Fo", StringComparison.OrdinalIgnoreCase));

    public int UserThresholdCompareEvalConsistentCount =>
        UserThresholdCompareEvalItems.Count(x => x.ConsistencyStatus == "согласовано");

    public int UserThresholdCompareEvalInconsistentCount =>
        UserThresholdCompareEvalItems.Count(x => x.ConsistencyStatus == "расхождение");

    // Unlike the neighbouring counts, this one is a negation: every item whose InferenceStatus
    // differs from the single label is counted, including null or unexpected values.
    public int UserThresholdCompareEvalNotEvaluatedCount =>
        UserThresholdCompareEvalItems.Count(x => x.InferenceStatus != "вычислено");

    public int UserStateComparePlanItemCount => UserStateComparePlanItems.Count;

    public int UserStateCompareReadyCount =>
        UserStateComparePlanItems.Count(x => x.ComparePlanStatus == "готов к сверке состояния");

    public int UserStateCompareExceedCount =>
        UserStateComparePlanItems.Count(x => x.ArchiveStateStatus == "превышение");

    public int UserStateCompareNormalCount =>
        UserStateComparePlanItems.Count(x => x.ArchiveStateStatus == "норма");

    public int UserStateCompareNoDataCount =>
        UserStateComparePlanItems.Count(x => x.ArchiveStateStatus == "нет данных");

    public int UserStateCompareNotEvaluatedCount =>
        UserStateComparePlanItems.Count(x => x.ArchiveStateStatus == "не вычислено");

    public int UserStateToDsImpactItemCount => UserStateToDsImpactItems.Count;

    public int UserStateToDsImpactConfigCount =>
        UserStateToDsImpactItems.Count(x => x.BindingSource == "точная конфигурационная связь");

    public int UserStateToDsImpactArchiveCandidateCount =>
        UserStateToDsImpactItems.Count(x => x.BindingSource == "архивный кандидат");

    public int UserStateToDsImpactExceedCount =>
        UserStateToDsImpactItems.Count(x => x.ArchiveStateStatus == "превышение");

    public int UserStateToDsImpactConfigExceedCount =>
        UserStateToDsImpactItems.Count(x =>
            x.ArchiveStateStatus == "превышение" &&
            x.BindingSource == "точная конфигурационная связь");

    // Counts distinct states rather than items: three exceeding items with StateIds 5, 5 and 7
    // give 2.
    public int UserStateToDsImpactAffectedStateCount =>
        UserStateToDsImpactItems
            .Where(x => x.ArchiveStateStatus == "превышение")
            .Select(x => x.StateId)
            .Distinct()
            .Count();

    public int DsStatePlanItemCount => DsStatePlanItems.Count;

    public int DsStatePlanExactActiveCount =>
        DsStatePlanItems.Count(x => x.DsStateStatus == "активна по точным связям");

    public int DsStatePlanCandidateOnlyActiveCount =>
        DsStatePlanItems.Count(x => x.DsStateStatus == "активна только по кандидатам");

    public int DsStatePlanExactNormalCount =>
        DsStatePlanItems.Count(x => x.DsStateStatus == "норма по точным связям");

    // Substring match, case-insensitive, so any DS status that merely contains this label is
    // counted, not only an exact value.
    public int DsStatePlanNoDataCount =>
        DsStatePlanItems.Count(x => x.DsStateStatus.Contains("нет данных", StringComparison.OrdinalIgnoreCase));

    public int DiagnosisResultPlanItemCount => DiagnosisResultPlanItems.Count;

    public int DiagnosisResultConfirmedCount =>
        DiagnosisResultPlanItems.Count(x => x.ResultKind == "подтверждённый диагноз");

    public int DiagnosisResultCandidateCount =>
        DiagnosisResultPlanItems.Count(x => x.ResultKind == "кандидатный дефект");

    public int DiagnosisResultUnconfirmedCount =>
        DiagnosisResultPlanItems.Count(x => x.ResultKind == "не подтверждено точными связями");

    public int DiagnosisResultNoDataCount =>
        DiagnosisResultPlanItems.Count(x => x.ResultKind == "требует данных");

    // Clamped at zero: 10 diagnosis parameters with 3 service-frequency ones give 7, while 2 with
    // 5 give 0 instead of -3.
    public int DiagnosticParameterCountExcludingServiceFrequency =>
        Math.Max(0, DiagnosisParameterCount - ServiceFrequencyParameterCount);

    // These three support-status counts exclude service-frequency parameters through the helper,
    // so their sum can be smaller than Parameters.Count.
    public int SupportedParameterCount => CountDiagnosticParameters(x => x.SupportStatus == LegacyUnitModelSupportStatus.Supported);

    public int ConditionalParameterCount => CountDiagnosticParameters(x => x.SupportStatus == LegacyUnitModelSupportStatus.Conditional);

    public int UnsupportedParameterCount => CountDiagnosticParameters(x => x.SupportStatus == LegacyUnitModelSupportStatus.Unsupported);

    // Subtracts both known bindings and service-frequency parameters from the caller-supplied
    // total, then clamps: 20 - 12 - 3 gives 5, and a negative result becomes 0.
    public int UnknownBindingCount => Math.Max(0, DiagnosisParameterCount - KnownStateBindingCount - ServiceFrequencyParameterCount);

    // Adds the two caller-supplied counts; the lists are not inspected here.
    public int TotalStateBindingCandidateCount => ReferenceStateConfigBindingCount + ArchiveStateBindingCandidateCount;

    // Counts every parameter with a reference id, service-frequency ones included, and does not
    // check ReferenceMatchKind, so it need not equal the sum of the two match-kind counts below.
    public int ReferenceMatchedParameterCount =>
        Parameters.Count(x => x.ReferenceParameterId != null);

    public int ReferenceIdMatchedParameterCount =>
        Parameters.Count(x => x.ReferenceMatchKind == "по id ДП");

    // Prefix match, case-insensitive, so every name-based match kind that starts with this label
    // is counted together.
    public int ReferenceSignatureMatchedParameterCount =>
        Parameters.Count(x => x.ReferenceMatchKind.StartsWith("по названию", StringComparison.OrdinalIgnoreCase));

    public int InputAvailableParameterCount => CountDiagnosticParameters(x => x.InputAvailable);

    // Both this and the acoustic count search the free-text InputAvailabilityComment for a
    // fragment, case-insensitive; a comment that contains both fragments is counted in both.
    public int InputAvailableViaRouteItemParameterCount => CountDiagnosticParameters(x => x.InputAvailable && x.InputAvailabilityComment.Contains("маршрут", StringComparison.OrdinalIgnoreCase));

    public int InputAvailableViaAcousticParameterCount => CountDiagnosticParameters(x => x.InputAvailable && x.InputAvailabilityComment.Contains("акуст", StringComparison.OrdinalIgnoreCase));

    // Applies the predicate only to parameters that are not service-frequency ones, so all
    // diagnostic-parameter counts share one exclusion rule.
    private int CountDiagnosticParameters(Func<LegacyUnitModelParameterItem, bool> predicate)
    {
        // With no service-frequency parameters nothing needs excluding, so the set is not built
        // and every parameter is tested.
        if (ServiceFrequencyParameters.Count == 0)
            return Parameters.Count(predicate);

        // Rebuilt on each call; duplicate ParameterIds collapse, so one id listed twice still
        // excludes its parameters only once.
        var serviceFrequencyParameterIds = ServiceFrequencyParameters
            .Select(x => x.ParameterId)
            .ToHashSet();

        // The exclusion check runs first, so the predicate never sees a service-frequency
        // parameter: with parameters 1, 2 and 3 and service id 2, only 1 and 3 are tested.
        return Parameters.Count(x => !serviceFrequencyParameterIds.Contains(x.ParameterId) && predicate(x));
    }
}
