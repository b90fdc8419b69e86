using System.Buffers.Binary;
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Acoustic scalar scan (scan-dies-acoustic-scalars): acoustic records that hold one value (type
/// Scalar, Size 1 or 4 packed bytes) and, when expected values are given, every float32/float64 in
/// the raw bytes that is within the tolerance of one of them.
/// </summary>
public static partial class DiagnosticLegacyDat1Inspector
{
    /// <summary>
    /// Reads the DAT1 payload from the path, then scans it exactly as in-memory data.
    /// </summary>
    public static DiagnosticLegacyAcousticScalarScanReport ScanAcousticScalarsFile(string path, DiagnosticLegacyAcousticScalarScanOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var payload = ReadDat1Payload(path);
        return ScanAcousticScalars(payload.Data, payload.SourceName, payload.ArchiveEntryName, options);
    }

    public static DiagnosticLegacyAcousticScalarScanReport ScanAcousticScalars(byte[] data, string sourceName = "memory.dat1", string? archiveEntryName = null, DiagnosticLegacyAcousticScalarScanOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Null options fall back to a default options instance.
        options ??= new DiagnosticLegacyAcousticScalarScanOptions();
        var inspection = Inspect(data, sourceName, archiveEntryName, options.InspectionOptions);
        var expected = options.ExpectedValues ?? [];
        // The sign of the tolerance is ignored. For example, -0.01 behaves like 0.01, so 1.505
        // matches an expected 1.5.
        var tolerance = Math.Abs(options.ValueTolerance);

        // A record is kept if any one of the three tests holds. Indexes are 1-based in the
        // filtered order.
        var candidates = inspection.AcousticCandidates
            .Where(x => x.Type == 3 || x.Size == 1 || x.PackedDataLength == 4)
            .Select((x, i) => BuildScalarCandidate(data, x, i + 1, expected, tolerance))
            .ToArray();
        // All hits are collected before truncation, so the summary counts every hit while the
        // report keeps at most MaxRawValueHits.
        var rawHits = FindRawValueHits(data, inspection.Strings, expected, tolerance).ToArray();

        var summary = new DiagnosticLegacyAcousticScalarScanSummary(
            inspection.Summary.AcsModeCount,
            inspection.Summary.AcousticCandidateCount,
            candidates.Length,
            candidates.Count(x => x.IsRmsLike),
            candidates.Count(x => x.UnpackedValue.Length > 0),
            candidates.Count(x => x.UnpackedValue.Length == 0),
            candidates.Count(x => x.MatchesExpectedValue),
            rawHits.Length,
            inspection.Summary.ProbableUnitId,
            inspection.Summary.EarliestMeasurementTime,
            inspection.Summary.LatestMeasurementTime);

        var recommendations = new List<string>
        {
            candidates.Length == 0
                ? "Скалярные CAcoustic-записи (type=Scalar или одно значение) не найдены; СКЗ, вероятно, считается по спектру (waProcRms fallback)."
                : $"Скалярных кандидатов: {candidates.Length}, RMS-подобных: {summary.RmsLikeScalarCandidateCount}; сверьте их с эталонным отчётом старого ДИЭС."
        };
        recommendations.Add(expected.Count == 0
            ? "Ожидаемые значения не заданы; поиск сырых float32/float64-значений в файле не выполнялся."
            : rawHits.Length > 0
                ? "Ожидаемые значения найдены в сырых байтах как float32/float64; смещения и соседние строки показывают, в какой записи они хранятся."
                : "Ожидаемые значения в сырых байтах не найдены ни как float32, ни как float64.");

        return new DiagnosticLegacyAcousticScalarScanReport(
            sourceName,
            archiveEntryName,
            data.LongLength,
            inspection.FormatHint,
            summary,
            candidates,
            rawHits.Take(Math.Max(0, options.MaxRawValueHits)).ToArray(),
            recommendations);
    }

    private static DiagnosticLegacyAcousticScalarCandidate BuildScalarCandidate(byte[] data, DiagnosticLegacyDat1AcousticCandidate x, int index, IReadOnlyList<double> expected, double tolerance)
    {
        // The raw float is read only when the packed data has at least four bytes and they lie
        // inside the data. Otherwise it stays empty.
        var raw = x.PackedDataLength >= 4 && x.PackedDataOffset >= 0 && x.PackedDataOffset + 4 <= data.LongLength
            ? FormatSpecialFloat(BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan((int)x.PackedDataOffset)))
            : string.Empty;
        // Only the first unpacked value is kept. An unpack failure or an empty result gives no
        // value, and then IsRmsLike and MatchesExpectedValue are false.
        float? value = TryUnpackPackedData(data, x, out var values, out var method, out var error) && values.Length > 0 ? values[0] : null;
        // An unpack error, when present, replaces the record's own problem text.
        return new DiagnosticLegacyAcousticScalarCandidate(
            index,
            x.UnitId,
            x.PtNo,
            x.Type,
            x.TypeName,
            x.Mode,
            x.ModeName,
            x.Type == 3 ? "type-scalar" : x.Size == 1 ? "single-sample" : "packed-4-bytes",
            x.Direction,
            x.DirectionName,
            x.Units,
            x.UnitsName,
            x.DevType,
            x.DevTypeName,
            x.Size,
            EffectivePackedSampleCount(x),
            x.UpperFreq,
            x.MeasurementTime,
            x.AcsModeOffset,
            x.PackedDataOffset,
            x.PackedDataLength,
            raw,
            value is { } v ? FormatSpecialFloat(v) : string.Empty,
            method,
            value is { } rms && float.IsFinite(rms) && rms >= 0,
            value is { } found && expected.Any(e => Math.Abs(found - e) <= tolerance),
            error ?? x.Problem);
    }

    /// <summary>
    /// Tries every byte offset, not only aligned ones, and reads each position both as float32 and
    /// as float64.
    /// </summary>
    private static IEnumerable<DiagnosticLegacyAcousticRawValueHit> FindRawValueHits(byte[] data, IReadOnlyList<DiagnosticLegacyDat1StringHit> strings, IReadOnlyList<double> expected, double tolerance)
    {
        if (expected.Count == 0)
            yield break;

        for (var offset = 0; offset + 4 <= data.Length; offset++)
        {
            var single = (double)BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset));
            // Where fewer than eight bytes remain there is no room for a double, so NaN is used
            // and the finiteness test rejects it.
            double? dbl = offset + 8 <= data.Length ? BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(offset)) : null;
            foreach (var (value, size) in new[] { (single, 4), (dbl ?? double.NaN, 8) })
            {
                // The first expected value in list order within tolerance is reported, so one
                // offset can give two hits, one for each width.
                var match = expected.Where(e => double.IsFinite(value) && Math.Abs(value - e) <= tolerance).Cast<double?>().FirstOrDefault();
                if (match is null)
                    continue;

                // The label is the last string in list order that starts at or before the offset
                // and at most 512 bytes earlier. It is empty when there is none.
                var nearby = strings.LastOrDefault(x => x.Offset <= offset && offset - x.Offset <= 512)?.Text ?? string.Empty;
                yield return new DiagnosticLegacyAcousticRawValueHit(
                    offset,
                    size == 4 ? ((float)value).ToString("R", CultureInfo.InvariantCulture) : value.ToString("R", CultureInfo.InvariantCulture),
                    match.Value.ToString("R", CultureInfo.InvariantCulture),
                    Math.Abs(value - match.Value).ToString("G6", CultureInfo.InvariantCulture),
                    Convert.ToHexString(data.AsSpan(offset, size)),
                    nearby);
            }
        }
    }
}
