/*
 * Declares two immutable positional records that carry scan results: one describes a single unit
 * candidate located between two offsets, and the other gathers flags, counts and probable identity
 * values into one summary.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Positional record, so value equality and the generated ToString cover every field, Problem
/// included.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigUnitCandidate(
    long Offset,
    long EndOffset,
    int Number,
    string Name,
    string TemplateName,
    string UnitId,
    string RouteName,
    int MasterShaftNo,
    bool IsPlausible,
    string Problem);

/// <summary>
/// Holds three flags, sixteen integer counts and four strings; both measurement times are kept as
/// strings rather than date types.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigSummary(
    bool LooksLikeDat1,
    bool HasConfigurationMarkers,
    bool HasDiagnosticMarkers,
    int StringHitCount,
    int DistinctStringCount,
    int ClassMarkerCount,
    int ElementMarkerCount,
    int AcsModeMarkerCount,
    int DiagnosticParameterMarkerCount,
    int DiagnosticStateMarkerCount,
    int DiagnosticTextCount,
    int DefectTextCount,
    int RouteTextCount,
    int ScriptTextCount,
    int MarkerWindowCount,
    int ParsedUnitCandidateCount,
    int ParsedDiagnosticParameterCount,
    int LegacyExportParameterCount,
    int LegacyExportBindingCount,
    string ProbableUnitId,
    string ProbableUnitName,
    string EarliestMeasurementTime,
    string LatestMeasurementTime);
