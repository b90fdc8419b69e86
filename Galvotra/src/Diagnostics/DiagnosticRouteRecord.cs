/*
 * Diagnostic route data: identifiers, name, items and an optional measure route.
 */
namespace Galvotra.Diagnostics;

public record DiagnosticRouteRecord(int Id, int Uid, int MeasureRouteId, int? DeviceId, string Name, IReadOnlyList<DiagnosisRouteItemRecord> Items, MeasureRouteRecord? MeasureRoute = null)
{
    
}
