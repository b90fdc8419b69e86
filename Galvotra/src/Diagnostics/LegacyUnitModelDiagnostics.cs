/*
 * Positional records holding summary counts grouped by processor scheme, input kind, route
 * attributes and variable; as records they compare by value.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelProcessorSummary(
	string ProcSchemeName,
	int Count,
	int SupportedCount,
	int ConditionalCount,
	int UnsupportedCount);

public sealed record LegacyUnitModelInputSummary(
	string RequiredInputKind,
	int ParameterCount,
	int RouteItemCount,
	int AcousticRecordCount,
	string Comment);

/// <summary>
/// PointNo and UpperFrequency are nullable, so a route summary can leave either unset.
/// </summary>
public sealed record LegacyUnitModelRouteSummary(
	int? PointNo,
	string TypeName,
	string ModeName,
	string DirectionName,
	string UnitsName,
	string LowHighName,
	int? UpperFrequency,
	int Count,
	int EnabledCount);

public sealed record LegacyUnitModelVariableSummary(
	string Variable,
	int ParameterCount,
	IReadOnlyList<string> ExampleParameters);
