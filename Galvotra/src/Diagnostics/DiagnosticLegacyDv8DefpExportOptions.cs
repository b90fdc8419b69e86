/*
 * Immutable set of optional export settings, each nullable and defaulting to null, so callers name
 * only the values they need.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// As a positional record, it compares by value and can be copied with changes through a with
/// expression.
/// </summary>
public sealed record DiagnosticLegacyDv8DefpExportOptions(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    double? Rpm = null,
    double? Fo = null,
    IReadOnlyList<int>? TargetPoints = null,
    string? Direction = null,
    string? FrequencyType = null,
    string? AcsMode = null,
    int? RequiredUpperFreq = null,
    double? LeftFrequency = null,
    double? RightFrequency = null,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem>? RouteItems = null,
    bool? IncludeSupportVelocities = null,
    double? VelocityLeftFrequency = null,
    double? VelocityRightFrequency = null);
