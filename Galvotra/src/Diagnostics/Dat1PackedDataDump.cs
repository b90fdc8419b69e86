/*
 * Immutable records carrying a diagnostic dump of packed data samples, each with its raw bytes as
 * hex and float32 readings in both byte orders, plus neighbouring 16-bit words.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Positions are kept both as an absolute file offset and as an offset relative to the packed data.
/// </summary>
public sealed record DiagnosticLegacyDat1PackedDataDumpItem(
    int Index,
    int RecordIndex,
    string UnitId,
    int PtNo,
    string TypeName,
    string ModeName,
    string DirectionName,
    string UnitsName,
    string ScaleName,
    string DevTypeName,
    DateTimeOffset? MeasurementTime,
    int SampleIndex,
    long FileOffset,
    int PackedDataRelativeOffset,
    string RawBytesHex,
    string RawBitsLittleEndianHex,
    string Float32LittleEndian,
    string Float32BigEndian,
    long ContextStartOffset,
    long ContextEndOffset,
    string ContextBeforeHex,
    string ContextAfterHex,
    IReadOnlyList<DiagnosticLegacyDat1PackedDataWordView> NearbyWords,
    string Note);

/// <summary>
/// Each word's bytes are read four ways, signed and unsigned, in both byte orders.
/// </summary>
public sealed record DiagnosticLegacyDat1PackedDataWordView(
    long FileOffset,
    string BytesHex,
    short Int16LittleEndian,
    ushort UInt16LittleEndian,
    short Int16BigEndian,
    ushort UInt16BigEndian);
