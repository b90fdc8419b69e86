/*
 * Describes one expected support velocity for a point and direction; only point, direction and
 * value are required.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyExpectedSupportVelocity(
    int Point,
    string Direction,
    double Value,
    double? AllowedValue = null,
    string Units = "mm/s",
    string? PreferredMode = null,
    string? PreferredLowHigh = null,
    int? PreferredUpperFreq = null,
    string? Comment = null);
