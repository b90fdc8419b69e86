/*
 * Two immutable records hold plain data: a flat summary of counts, identifiers and time strings,
 * and an index that pairs counts with read-only lists.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Dates and times are kept as strings, and Uid and DiagnosticRouteId may be null.
/// </summary>
public sealed record DiagnosticLegacyDat1MeasurementExportSummary(
    int CandidateCount,
    int ExportedCount,
    int SpectrumCount,
    int SignalCount,
    int ScalarCount,
    int UnpackedCount,
    int UnpackErrorCount,
    int NonFiniteSampleCount,
    int RawNonFiniteSampleCount,
    int PostUnpackNonFiniteSampleCount,
    int MeasurementTimeCount,
    int RouteItemCount,
    int LatestRouteItemCount,
    int PointCount,
    string UnitId,
    int? Uid,
    int? DiagnosticRouteId,
    string ExportDate,
    string EarliestMeasurementTime,
    string LatestMeasurementTime);

/// <summary>
/// The count fields are set apart from the lists, so nothing here keeps them equal to the list
/// lengths.
/// </summary>
public sealed record DiagnosticLegacyDat1MeasurementRouteIndex(
    int MeasurementTimeCount,
    int RouteItemCount,
    int LatestRouteItemCount,
    int PointCount,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementTimeGroup> MeasurementTimes,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem> RouteItems);
