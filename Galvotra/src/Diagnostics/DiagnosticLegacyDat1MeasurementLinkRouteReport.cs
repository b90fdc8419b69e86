/*
 * Holds the binding match counts for a single diagnostic route, identified by its id.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1MeasurementLinkRouteReport(
	int DiagnosticRouteId,
	int BindingCount,
	int MatchedBindingCount,
	int UnmatchedBindingCount);
