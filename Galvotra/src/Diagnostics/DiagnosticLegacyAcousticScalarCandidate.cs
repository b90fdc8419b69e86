/*
 * Immutable positional record that keeps each numeric code next to its string name, holds offsets
 * and lengths as long, and stores raw and unpacked values as preformatted strings.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// MeasurementTime is nullable, so a candidate can exist without a time, and record equality
/// compares every field.
/// </summary>
public sealed record DiagnosticLegacyAcousticScalarCandidate(
    int Index,
    string UnitId,
    int PtNo,
    int Type,
    string TypeName,
    int Mode,
    string ModeName,
    string ScalarKind,
    int Direction,
    string DirectionName,
    int Units,
    string UnitsName,
    int DevType,
    string DevTypeName,
    int Size,
    int EffectiveSize,
    int UpperFreq,
    DateTimeOffset? MeasurementTime,
    long AcsModeOffset,
    long PackedDataOffset,
    long PackedDataLength,
    string RawFloat32LittleEndian,
    string UnpackedValue,
    string Format,
    bool IsRmsLike,
    bool MatchesExpectedValue,
    string Problem);
