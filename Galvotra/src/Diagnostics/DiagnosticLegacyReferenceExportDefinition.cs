/*
 * Holds one legacy reference export: its Uid, route id, Rpm and Fo, along with parameter
 * templates, instances and optional route items.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Record equality uses each list's own Equals, which for arrays and List&lt;T&gt; compares
/// references, not contents.
/// </summary>
public sealed record DiagnosticLegacyReferenceExportDefinition(
    int Uid,
    int DiagnosticRouteId,
    double Rpm,
    double Fo,
    IReadOnlyList<DiagnosticLegacyReferenceParameterTemplate> Templates,
    IReadOnlyList<DiagnosticLegacyReferenceParameterInstance> Instances,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem>? RouteItems = null,
    string? UnitId = null,
    string Source = "legacy-reference-template-export");
