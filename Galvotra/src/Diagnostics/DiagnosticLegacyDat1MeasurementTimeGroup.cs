/*
 * Per measurement time, immutable counts of records, spectra, signals, scalars, points and route
 * items.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1MeasurementTimeGroup(
    string MeasurementTime,
    int RecordCount,
    int SpectrumCount,
    int SignalCount,
    int ScalarCount,
    int PointCount,
    int RouteItemCount
);
