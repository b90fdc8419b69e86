namespace Galvotra.Diagnostics;

/// <summary>
/// Read-only план binding между состояниями УМ и пользовательскими параметрами.
/// </summary>
public sealed record LegacyUnitModelDsStatePlanItem(
	int StateId,
	string StateName,
	int? StatePointNo,
	string? StateBlockName,
	int ExactUserParameterCount,
	int ExactExceedCount,
	int ExactNormalCount,
	int ExactNoDataCount,
	int CandidateUserParameterCount,
	int CandidateExceedCount,
	int CandidateNormalCount,
	int CandidateNoDataCount,
	IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> ExactUserParameters,
	IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> CandidateUserParameters,
	string DsStateStatus,
	string ConfidenceStatus,
	string Reason);

/// <summary>
/// Один параметр, который учитывается в ds-plan-логике состояния УМ.
/// </summary>
public sealed record LegacyUnitModelDsStatePlanParameterImpact(
	int ParameterId,
	string ParameterName,
	int? ParameterPointNo,
	string? ParameterBlockName,
	double? ArchiveValue,
	double? ArchiveThreshold,
	string ArchiveStateStatus,
	double? DeltaValueThreshold,
	double? ExceedPercent,
	string BindingSource,
	string BindingConfidence);
