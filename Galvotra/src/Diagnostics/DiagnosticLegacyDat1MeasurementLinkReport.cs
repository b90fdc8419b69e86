/*
 * Bundles the result of a legacy Dat1 measurement link check as an immutable record: a summary,
 * per-route and per-binding reports, route item coverage and recommendation text.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1MeasurementLinkReport(
	DiagnosticLegacyDat1MeasurementLinkSummary Summary,
	IReadOnlyList<DiagnosticLegacyDat1MeasurementLinkRouteReport> Routes,
	IReadOnlyList<DiagnosticLegacyDat1MeasurementLinkBindingReport> Bindings,
	IReadOnlyList<DiagnosticLegacyDat1MeasurementLinkRouteItemCoverage> RouteItems,
	IReadOnlyList<string> Recommendations);
