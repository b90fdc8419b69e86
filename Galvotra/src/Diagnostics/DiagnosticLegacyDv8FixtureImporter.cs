/*
 * Immutable records group the route fixture, parameter batch and measurement samples that an
 * import carries, plus the per-kind counts of saved rows.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Source defaults to a fixed label when the caller omits it.
/// </summary>
public sealed record DiagnosticRouteFixtureImportBatch(int Uid, DiagnosticRouteRecord DiagnosticRoute, MeasureRouteRecord MeasureRoute, string Source = "legacy-dies-route-fixture");

public sealed record DiagnosticRouteFixtureImportResult(int DiagnosticRoutesSaved, int DiagnosticRouteItemsSaved, int MeasureRoutesSaved, int MeasureRouteItemsSaved)
{
    /// <summary>
    /// Sums all four counts; for example, 1, 5, 1 and 4 give 11.
    /// </summary>
    public int TotalSaved => DiagnosticRoutesSaved + DiagnosticRouteItemsSaved + MeasureRoutesSaved + MeasureRouteItemsSaved;
}

public sealed record DiagnosticLegacyDv8FixtureImportPlan(
    DiagnosticRouteFixtureImportBatch RouteFixture,
    DiagnosisParameterImportBatch Parameters,
    IReadOnlyList<MeasurementSamplesRecord> Samples,
    DiagnosticLegacyDat1MeasurementExportSummary MeasurementSummary,
    string Source);
