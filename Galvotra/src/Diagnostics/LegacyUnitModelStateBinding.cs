/*
 * Immutable records hold diagnostic results: one pairs a state with a parameter, and a gap record
 * describes one parameter and nests a list of candidate states.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Point numbers are nullable. Match kind, confidence and reason are plain strings.
/// </summary>
public sealed record LegacyUnitModelStateBindingItem(
	int StateId,
	string StateName,
	int? StatePointNo,
	string StateBlockName,
	int ParameterId,
	string ParameterName,
	int? ParameterPointNo,
	string ParameterProcSchemeName,
	string MatchKind,
	string Confidence,
	string Reason);

public sealed record LegacyUnitModelBindingGapItem(
	int ParameterId,
	string ParameterName,
	int? ParameterPointNo,
	string ParameterBlockName,
	int? ParameterTargetNo,
	string ParameterProcSchemeName,
	string RequiredInputKind,
	int? ReferenceParameterId,
	string ReferenceParameterName,
	string ReferenceMatchKind,
	IReadOnlyList<string> Variables,
	IReadOnlyList<LegacyUnitModelBindingGapStateCandidate> StateCandidates,
	string Reason);

/// <summary>
/// Holds only state fields, because the enclosing gap record already carries the parameter.
/// </summary>
public sealed record LegacyUnitModelBindingGapStateCandidate(
	int StateId,
	string StateName,
	int? StatePointNo,
	string StateBlockName,
	string MatchKind,
	string Confidence,
	string Reason);
