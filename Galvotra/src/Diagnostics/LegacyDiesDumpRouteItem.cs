/*
 * Immutable record holding one route item, pairing each optional numeric code with an optional
 * name.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Equality compares all fields, including the names and comment.
/// </summary>
public sealed record LegacyDiesDumpRouteItem(
    string UnitId,
    int? PointNo,
    bool Enabled,
    int? Type,
    string? TypeName,
    int? Mode,
    string? ModeName,
    int? Direction,
    string? DirectionName,
    int? Units,
    string? UnitsName,
    int? LowHigh,
    string? LowHighName,
    int? UpperFrequency,
    string? Comment);
