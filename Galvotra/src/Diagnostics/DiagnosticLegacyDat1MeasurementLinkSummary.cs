/*
 * Holds the totals of one link check, identified by Uid, including match, coverage, warning and
 * error counts.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1MeasurementLinkSummary(
	int Uid,
	int RouteCount,
	int ParameterCount,
	int BindingCount,
	int RouteItemCount,
	int MatchedBindingCount,
	int UnmatchedBindingCount,
	int CoveredRouteItemCount,
	int UncoveredRouteItemCount,
	int WarningCount,
	int ErrorCount);
