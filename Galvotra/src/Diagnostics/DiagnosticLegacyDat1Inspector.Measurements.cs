/*
 * Parses the acoustic measurement tail that follows each mode record in a legacy .dat1 byte array
 * and checks its packed samples for NaN and Infinity, both raw and after unpacking and Rounded
 * normalization. It also builds the route keys, ids, channel numbers and tag addresses used for
 * export, indexes records by measurement time and route, and yields Russian-language
 * recommendation lines from summaries. TryReadAcousticTail produces candidates.
 * HasFloat32PackedSamples and TryGetFloat32SampleOffset decide whether a candidate's bytes can be
 * read as float32 at a 4-byte stride, and the collectors and dump builders depend on that choice.
 * The methods share no state; only ReplaceNonFiniteSamplesInPlace and NormalizeRounded mutate the
 * array they are given.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyDat1Inspector
{
    /// <summary>
    /// The tail holds an 8-byte date, a 2-byte frequency, a 1-byte low/high code, two float32
    /// coefficients and then an array-length header. A null result means the tail could not be read
    /// at all. Other inconsistencies still return a candidate, but with its validity flag false.
    /// </summary>
    private static DiagnosticLegacyDat1AcousticCandidate? TryReadAcousticTail(byte[] data, DiagnosticLegacyDat1AcsModeRecord record)
    {
        var tailStartInt = checked((int)record.EndOffset);
        // The constant part is 8+2+1+4+4 = 19 header bytes plus 4 more, 23 in total. For example,
        // a tail starting at offset 100 needs data.Length of at least 123.
        if (tailStartInt < 0 || tailStartInt + sizeof(double) + sizeof(short) + 1 + 4 + 4 + 4 > data.Length)
            return null;

        // The first 8 bytes are read as a double and passed to TryOleDate. A null result rejects
        // the whole tail, so no candidate exists without a measurement time.
        var measurementTime = TryOleDate(BitConverter.ToDouble(data, tailStartInt));
        if (!measurementTime.HasValue)
            return null;

        var pos = tailStartInt + sizeof(double);
        var freq = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(pos, 2));
        pos += 2;
        var lowHigh = data[pos++];
        var sumCoef = BitConverter.ToSingle(data, pos);
        pos += 4;
        var multCoef = BitConverter.ToSingle(data, pos);
        pos += 4;

        // TryReadArrayLength reports both the packed byte count and the size of the length header
        // itself. The packed bytes start right after that header, and failure rejects the tail.
        if (!TryReadArrayLength(data, pos, out var packedLength, out var arrayHeaderLength))
            return null;

        var packedDataOffset = pos + arrayHeaderLength;
        var nextOffset = packedDataOffset + packedLength;

        // Problems are collected in fixed order and joined with "; ". For example, a NaN sumCoef
        // together with lowHigh 3 yields "sumCoef not finite; lowHigh=3".
        var problemParts = new List<string>();
        if (packedLength < 0)
            problemParts.Add($"packedLength={packedLength}");
        if (nextOffset > data.Length)
            problemParts.Add("packedData выходит за пределы файла");
        if (record.Size > 0 && packedLength == 0)
            problemParts.Add("packedData пустой при ненулевом Size");
        if (!float.IsFinite(sumCoef))
            problemParts.Add("sumCoef not finite");
        if (!float.IsFinite(multCoef))
            problemParts.Add("multCoef not finite");
        // Only low/high codes 0, 1 and 2 pass without a problem entry.
        if (lowHigh > 2)
            problemParts.Add($"lowHigh={lowHigh}");

        return new DiagnosticLegacyDat1AcousticCandidate(
            record.Offset,
            tailStartInt,
            record.UnitId,
            record.PtNo,
            record.Type,
            record.TypeName,
            record.Mode,
            record.ModeName,
            record.Direction,
            record.DirectionName,
            record.Units,
            record.UnitsName,
            record.Scale,
            record.ScaleName,
            record.DevType,
            record.DevTypeName,
            record.Size,
            record.UpperFreq,
            record.FilterFreq,
            record.NumAvg,
            record.Synch,
            record.GainCode,
            measurementTime.Value,
            freq,
            lowHigh,
            LowHighName(lowHigh),
            sumCoef,
            multCoef,
            packedDataOffset,
            packedLength,
            nextOffset,
            problemParts.Count == 0,
            problemParts.Count == 0 ? null : string.Join("; ", problemParts));
    }

    /// <summary>
    /// Builds two views of the same records: groups by exact measurement time, and one entry per
    /// RouteKey covering all times.
    /// </summary>
    private static DiagnosticLegacyDat1MeasurementRouteIndex BuildMeasurementRouteIndex(IReadOnlyList<DiagnosticLegacyDat1MeasurementRecord> records)
    {
        // Records without a time are skipped here. The rest are grouped by exact DateTimeOffset
        // equality, which compares instants, and sorted ascending. Each group key is written in
        // round-trip "O" format. Type counts use exact, case-sensitive TypeName matches, so other
        // type names count only toward the total.
        var measurementTimes = records
            .Where(static record => record.MeasurementTime.HasValue)
            .GroupBy(static record => record.MeasurementTime!.Value)
            .OrderBy(static group => group.Key)
            .Select(static group => new DiagnosticLegacyDat1MeasurementTimeGroup(
                group.Key.ToString("O"),
                group.Count(),
                group.Count(static record => record.TypeName == "Spectrum"),
                group.Count(static record => record.TypeName == "Signal"),
                group.Count(static record => record.TypeName == "Scalar"),
                group.Select(static record => record.PtNo).Distinct().Count(),
                group.Select(static record => record.RouteKey).Distinct(StringComparer.Ordinal).Count()))
            .ToArray();
        // The latest time is the maximum over all timed records, or null when no record has a
        // time.
        var measurementTimeValues = records.Select(static record => record.MeasurementTime).OfType<DateTimeOffset>().ToArray();
        DateTimeOffset? latestTime = measurementTimeValues.Length == 0 ? null : measurementTimeValues.Max();

        // Route groups are ordered by the smallest RouteItemId, ChannelNo and PtNo in each group.
        // Each minimum is taken independently, so the three may come from different records.
        var routeItems = records
            .GroupBy(static record => record.RouteKey, StringComparer.Ordinal)
            .OrderBy(static group => group.Min(static record => record.RouteItemId))
            .ThenBy(static group => group.Min(static record => record.ChannelNo))
            .ThenBy(static group => group.Min(static record => record.PtNo))
            .Select(static group =>
            {
                // The earliest record supplies the descriptive fields and the newest one the latest
                // index; records without a time sort first because null is treated as
                // DateTimeOffset.MinValue.
                var ordered = group.OrderBy(static record => record.MeasurementTime ?? DateTimeOffset.MinValue).ThenBy(static record => record.Index).ToArray();
                var first = ordered[0];
                // The count passed below includes untimed records, while the first and last times
                // use only timed ones. Both times are null when the group has no timed record. The
                // index list is re-sorted ascending, independent of time order.
                var times = group.Select(static record => record.MeasurementTime).OfType<DateTimeOffset>().ToArray();
                return new DiagnosticLegacyDat1MeasurementRouteItem(
                    first.RouteKey,
                    first.RouteItemId,
                    first.ChannelNo,
                    first.TagAddr,
                    first.SpectrumVariant,
                    first.UnitId,
                    first.PtNo,
                    first.TypeName,
                    first.ModeName,
                    first.DirectionName,
                    first.UnitsName,
                    first.ScaleName,
                    first.DevTypeName,
                    first.LowHighName,
                    first.UpperFreq,
                    first.Size,
                    ordered.Length,
                    times.Length == 0 ? null : times.Min().ToString("O"),
                    times.Length == 0 ? null : times.Max().ToString("O"),
                    ordered[^1].Index,
                    ordered.Select(static record => record.Index).Order().ToArray());
            })
            .ToArray();

        // A null MeasurementTime never equals a non-null latestTime, so untimed records are
        // excluded. This lambda is not static because it captures latestTime.
        var latestRouteItemCount = latestTime is null
            ? 0
            : records
                .Where(record => record.MeasurementTime == latestTime)
                .Select(static record => record.RouteKey)
                .Distinct(StringComparer.Ordinal)
                .Count();

        return new DiagnosticLegacyDat1MeasurementRouteIndex(
            measurementTimes.Length,
            routeItems.Length,
            latestRouteItemCount,
            records.Select(static record => record.PtNo).Distinct().Count(),
            measurementTimes,
            routeItems);
    }

    /// <summary>
    /// This is a lazy iterator that runs only when enumerated. Exactly one of the first two lines
    /// is always produced, and the remaining lines follow in fixed order, each depending on its own
    /// summary field or option.
    /// </summary>
    private static IEnumerable<string> BuildMeasurementExportRecommendations(
        DiagnosticLegacyDat1MeasurementExportSummary summary,
        DiagnosticLegacyDat1MeasurementExportOptions options)
    {
        if (summary.ExportedCount == 0)
            yield return "Измерения из .dat1 не экспортированы; сначала проверьте inspect-dies-dat1.";
        else
            yield return "Измерения из .dat1 экспортированы в diagnostic-inputs.json; следующий шаг — связать их с legacy-export.json параметров.";

        if (!summary.Uid.HasValue)
            yield return "Uid в старом .dat1 строковый; для diagnose-file укажите --uid при экспорте или используйте uid из legacy-export.json.";

        if (!summary.DiagnosticRouteId.HasValue)
            yield return "DiagnosticRouteId не указан; для diagnose-file укажите --route после разбора диагностического маршрута.";

        if (summary.RouteItemCount > 0)
            yield return $"Построен route index: routeItems={summary.RouteItemCount}, measurementTimes={summary.MeasurementTimeCount}, latestRouteItems={summary.LatestRouteItemCount}; используйте --route-map для отдельного файла сопоставления.";

        if (summary.UnpackErrorCount > 0)
            yield return "Часть PackedData не распакована; проверьте devType/synch/scale по старому Acoustic.Unpack().";

        if (summary.NonFiniteSampleCount > 0)
            yield return "В распакованных сэмплах были NaN/Infinity; для валидного JSON они заменены на 0 только в diagnostic-inputs.json, а raw/post-unpack детали записаны в manifest.";

        if (!options.LatestOnly)
            yield return "Экспортированы все найденные измерения; для компактного набора по последней дате используйте --latest-only true.";
    }

    /// <summary>
    /// When no raw non-finite sample exists, exactly one line is yielded. Otherwise two lines are
    /// yielded, or three when the dump holds fewer items than the raw count.
    /// </summary>
    private static IEnumerable<string> BuildPackedDataDumpRecommendations(DiagnosticLegacyDat1PackedDataDumpSummary summary)
    {
        if (summary.RawNonFiniteSampleCount == 0)
        {
            yield return "Raw NaN/Infinity в PackedData не найдены; если post-unpack non-finite остаются, проверяйте нормализацию/переполнение.";
            yield break;
        }

        yield return "Raw NaN/Infinity реально найдены в PackedData; используйте dump для сверки байтов с веткой Acoustic.Unpack() старого ДИЭС.";

        if (summary.DumpedItemCount < summary.RawNonFiniteSampleCount)
            yield return "Dump ограничен MaxItems; увеличьте --max-raw-dump-items для большего числа примеров.";

        yield return "Большие конечные float-значения не считаются ошибкой и в dump не фильтруются.";
    }

    /// <summary>
    /// Precondition: sampleOffset through sampleOffset+3 must lie inside data, or AsSpan throws.
    /// The four bytes are shown as both little- and big-endian floats. The context window is
    /// clipped to the file, and the record index is reported one-based.
    /// </summary>
    private static DiagnosticLegacyDat1PackedDataDumpItem BuildPackedDataDumpItem(
        byte[] data,
        DiagnosticLegacyDat1AcousticCandidate candidate,
        int recordIndex,
        int index,
        int sampleIndex,
        int sampleOffset,
        int contextBytes)
    {
        var sampleBytes = data.AsSpan(sampleOffset, 4);
        var bitsLittle = BinaryPrimitives.ReadUInt32LittleEndian(sampleBytes);
        var bitsBig = BinaryPrimitives.ReadUInt32BigEndian(sampleBytes);
        var valueLittle = BitConverter.Int32BitsToSingle(unchecked((int)bitsLittle));
        var valueBig = BitConverter.Int32BitsToSingle(unchecked((int)bitsBig));
        var contextStart = Math.Max(0, sampleOffset - contextBytes);
        var contextEnd = Math.Min(data.Length, sampleOffset + 4 + contextBytes);
        // Example: sampleOffset 10 with contextBytes 16 gives contextStart 0 and prefixLength 10.
        // If data.Length is 20, contextEnd is 20 and the suffix covers bytes 14 to 19, six bytes.
        var prefixLength = sampleOffset - contextStart;
        var suffixStart = sampleOffset + 4;
        var suffixLength = contextEnd - suffixStart;
        var wordViews = BuildPackedDataWordViews(data, sampleOffset, contextBytes).ToArray();
        // The special note applies only to sample 0 of a mode-2 candidate. The same rule appears
        // in BuildRawNonFiniteNote.
        var note = sampleIndex == 0 && candidate.Mode == 2
            ? "raw non-finite находится в первом элементе Rounded-спектра; старый ДИЭС использует этот элемент как источник нормировки."
            : "raw non-finite находится непосредственно в PackedData при чтении как IEEE-754 float32 little-endian.";

        return new DiagnosticLegacyDat1PackedDataDumpItem(
            index,
            recordIndex + 1,
            candidate.UnitId,
            candidate.PtNo,
            candidate.TypeName,
            candidate.ModeName,
            candidate.DirectionName,
            candidate.UnitsName,
            candidate.ScaleName,
            candidate.DevTypeName,
            candidate.MeasurementTime,
            sampleIndex,
            sampleOffset,
            sampleOffset - (int)candidate.PackedDataOffset,
            Convert.ToHexString(sampleBytes),
            $"0x{bitsLittle:X8}",
            FormatSpecialFloat(valueLittle),
            FormatSpecialFloat(valueBig),
            contextStart,
            contextEnd,
            Convert.ToHexString(data.AsSpan(contextStart, prefixLength)),
            suffixLength <= 0 ? string.Empty : Convert.ToHexString(data.AsSpan(suffixStart, suffixLength)),
            wordViews,
            note);
    }

    /// <summary>
    /// Lists 16-bit words around the sample in all four signed/unsigned and endian readings. The
    /// window is clamped to 4 through 64 bytes per side, and start is rounded down to an even
    /// offset. Example: sampleOffset 101 with contextBytes 2 gives start 96 and end 109, so words
    /// are emitted at 96, 98 and so on up to 106.
    /// </summary>
    private static IEnumerable<DiagnosticLegacyDat1PackedDataWordView> BuildPackedDataWordViews(byte[] data, int sampleOffset, int contextBytes)
    {
        var windowBytes = Math.Clamp(contextBytes, 4, 64);
        var start = Math.Max(0, sampleOffset - windowBytes);
        // Capping end at data.Length-1 combined with the loop test offset+1 < end means every word
        // ends before end, so the two-byte span always stays inside data.
        var end = Math.Min(data.Length - 1, sampleOffset + 4 + windowBytes);
        start &= ~1;

        for (var offset = start; offset + 1 < end; offset += 2)
        {
            var bytes = data.AsSpan(offset, 2);
            yield return new DiagnosticLegacyDat1PackedDataWordView(
                offset,
                Convert.ToHexString(bytes),
                BinaryPrimitives.ReadInt16LittleEndian(bytes),
                BinaryPrimitives.ReadUInt16LittleEndian(bytes),
                BinaryPrimitives.ReadInt16BigEndian(bytes),
                BinaryPrimitives.ReadUInt16BigEndian(bytes));
        }
    }

    /// <summary>
    /// A null, empty or whitespace-only existing text is replaced rather than joined, which avoids
    /// a leading "; ".
    /// </summary>
    private static string AppendProblem(string existing, string addition)
    {
        return string.IsNullOrWhiteSpace(existing)
            ? addition
            : existing + "; " + addition;
    }

    /// <summary>
    /// Replaces NaN and both infinities with 0 in the caller's array and returns how many values
    /// were replaced.
    /// </summary>
    private static int ReplaceNonFiniteSamplesInPlace(float[] samples)
    {
        var count = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            if (float.IsFinite(samples[i]))
                continue;

            samples[i] = 0;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Counts every non-finite raw float32 sample, but keeps at most maxExamples detailed examples.
    /// When maxExamples is 0 or less, the total is still counted but no examples are kept.
    /// Candidates that fail the float32 layout check or whose packed range leaves the file report
    /// zero.
    /// </summary>
    private static DiagnosticLegacyDat1NonFiniteSampleReport CollectRawNonFiniteSamples(
        byte[] data,
        DiagnosticLegacyDat1AcousticCandidate candidate,
        int maxExamples)
    {
        if (!HasFloat32PackedSamples(candidate))
            return new DiagnosticLegacyDat1NonFiniteSampleReport(0, Array.Empty<DiagnosticLegacyDat1NonFiniteSample>());

        if (candidate.PackedDataOffset < 0 || candidate.PackedDataOffset + candidate.PackedDataLength > data.Length)
            return new DiagnosticLegacyDat1NonFiniteSampleReport(0, Array.Empty<DiagnosticLegacyDat1NonFiniteSample>());

        var packedOffset = (int)candidate.PackedDataOffset;
        // The sample count is the smaller of the logical count and the whole 4-byte slots
        // available. The slot count is capped at int.MaxValue before the cast. Example: Size 256
        // with 1024 packed bytes reads 256 samples.
        var sampleCount = Math.Min(EffectivePackedSampleCount(candidate), (int)Math.Min(candidate.PackedDataLength / 4, int.MaxValue));
        var examples = new List<DiagnosticLegacyDat1NonFiniteSample>();
        var totalCount = 0;

        for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            var sampleOffset = packedOffset + sampleIndex * 4;
            var value = BitConverter.ToSingle(data, sampleOffset);
            if (float.IsFinite(value))
                continue;

            totalCount++;
            if (examples.Count >= maxExamples)
                continue;

            examples.Add(BuildNonFiniteSample(
                "raw-packed-float32",
                data,
                sampleOffset,
                (int)candidate.PackedDataOffset,
                sampleIndex,
                value,
                BuildRawNonFiniteNote(candidate, sampleIndex, value)));
        }

        return new DiagnosticLegacyDat1NonFiniteSampleReport(totalCount, examples);
    }

    /// <summary>
    /// Scans already-unpacked samples. A sample is mapped back to its source bytes only when the
    /// float32 layout applies. Otherwise the example carries offsets of -1, empty hex and a generic
    /// note.
    /// </summary>
    private static DiagnosticLegacyDat1NonFiniteSampleReport CollectPostUnpackNonFiniteSamples(
        byte[] data,
        DiagnosticLegacyDat1AcousticCandidate candidate,
        float[] samples,
        int maxExamples)
    {
        var examples = new List<DiagnosticLegacyDat1NonFiniteSample>();
        var totalCount = 0;

        for (var sampleIndex = 0; sampleIndex < samples.Length; sampleIndex++)
        {
            var value = samples[sampleIndex];
            if (float.IsFinite(value))
                continue;

            totalCount++;
            if (examples.Count >= maxExamples)
                continue;

            var sampleOffset = TryGetFloat32SampleOffset(candidate, sampleIndex, data.Length);
            var note = sampleOffset.HasValue
                ? BuildPostUnpackNonFiniteNote(data, sampleOffset.Value, value, candidate, sampleIndex)
                : "non-finite value after old DIES unpack/normalization; source byte offset is not a direct float32 sample";

            examples.Add(sampleOffset.HasValue
                ? BuildNonFiniteSample("post-unpack", data, sampleOffset.Value, (int)candidate.PackedDataOffset, sampleIndex, value, note)
                : new DiagnosticLegacyDat1NonFiniteSample("post-unpack", sampleIndex, -1, -1, FormatSpecialFloat(value), string.Empty, string.Empty, note));
        }

        return new DiagnosticLegacyDat1NonFiniteSampleReport(totalCount, examples);
    }

    /// <summary>
    /// Reports the offset both in file terms and relative to the packed data, together with the
    /// four bytes as hex and their little-endian bit pattern.
    /// </summary>
    private static DiagnosticLegacyDat1NonFiniteSample BuildNonFiniteSample(
        string stage,
        byte[] data,
        int sampleOffset,
        int packedDataOffset,
        int sampleIndex,
        float value,
        string note)
    {
        var sampleBytes = data.AsSpan(sampleOffset, 4);
        var bits = BinaryPrimitives.ReadUInt32LittleEndian(sampleBytes);
        return new DiagnosticLegacyDat1NonFiniteSample(
            stage,
            sampleIndex,
            sampleOffset,
            sampleOffset - packedDataOffset,
            FormatSpecialFloat(value),
            Convert.ToHexString(sampleBytes),
            $"0x{bits:X8}",
            note);
    }

    /// <summary>
    /// Type 3 is treated as a single packed value, and every other type uses Size.
    /// </summary>
    private static int EffectivePackedSampleCount(DiagnosticLegacyDat1AcousticCandidate candidate)
    {
        return candidate.Type == 3
            ? 1
            : candidate.Size;
    }

    /// <summary>
    /// Requires at least count*4 bytes, with the product computed in long so a large Size cannot
    /// overflow. Then any listed DevType qualifies, or DevType 12 with Type 3, or an exact count*4
    /// length. Example: Size 1024 with 5000 bytes qualifies for DevType 7 but not for DevType 8.
    /// </summary>
    private static bool HasFloat32PackedSamples(DiagnosticLegacyDat1AcousticCandidate candidate)
    {
        var sampleCount = EffectivePackedSampleCount(candidate);
        if (sampleCount <= 0 || candidate.PackedDataLength < sampleCount * 4L)
            return false;

        return candidate.DevType is 7 or 10 or 14 or 15 or 16 or 17 or 18 or 20 or 21 or 22
            || candidate.DevType == 12 && candidate.Type == 3
            || candidate.PackedDataLength == sampleCount * 4L;
    }

    /// <summary>
    /// The offset is computed in long and rejected if it falls before the file, runs past the file
    /// or leaves the packed region. It is returned only when it fits in int.
    /// </summary>
    private static int? TryGetFloat32SampleOffset(DiagnosticLegacyDat1AcousticCandidate candidate, int sampleIndex, long fileLength)
    {
        if (!HasFloat32PackedSamples(candidate))
            return null;

        var sampleOffset = candidate.PackedDataOffset + sampleIndex * 4L;
        if (sampleOffset < 0 || sampleOffset + 4 > fileLength || sampleOffset + 4 > candidate.PackedDataOffset + candidate.PackedDataLength)
            return null;

        return sampleOffset <= int.MaxValue ? (int)sampleOffset : null;
    }

    private static string BuildRawNonFiniteNote(DiagnosticLegacyDat1AcousticCandidate candidate, int sampleIndex, float value)
    {
        var normalizationNote = sampleIndex == 0 && candidate.Mode == 2
            ? " This is the first Rounded-spectrum value used by old DIES as normalization source."
            : string.Empty;

        return "raw IEEE-754 " + FormatSpecialFloat(value) + " is present in PackedData." + normalizationNote;
    }

    /// <summary>
    /// Re-reads the source float to tell whether the bad value already existed before
    /// normalization. For mode 2, the first raw sample, which is the normalization source, is added
    /// or shown as "unknown".
    /// </summary>
    private static string BuildPostUnpackNonFiniteNote(byte[] data, int sampleOffset, float value, DiagnosticLegacyDat1AcousticCandidate candidate, int sampleIndex)
    {
        var rawValue = BitConverter.ToSingle(data, sampleOffset);
        if (!float.IsFinite(rawValue))
            return "raw PackedData value is already " + FormatSpecialFloat(rawValue) + " before old DIES normalization.";

        if (candidate.Mode == 2)
        {
            var firstRawOffset = TryGetFloat32SampleOffset(candidate, 0, data.Length);
            var firstRaw = firstRawOffset.HasValue ? FormatFloatInvariant(BitConverter.ToSingle(data, firstRawOffset.Value)) : "unknown";
            return "raw PackedData value was finite (" + FormatFloatInvariant(rawValue) + "); " + FormatSpecialFloat(value) + " appeared after old DIES Rounded normalization; first raw sample=" + firstRaw + ".";
        }

        return "raw PackedData value was finite (" + FormatFloatInvariant(rawValue) + "); " + FormatSpecialFloat(value) + " appeared after old DIES unpack/conversion.";
    }

    /// <summary>
    /// Special values get fixed names. Finite values use "R" with the invariant culture, so the
    /// text round-trips and does not depend on the machine's locale.
    /// </summary>
    private static string FormatSpecialFloat(float value)
    {
        if (float.IsNaN(value))
            return "NaN";
        if (float.IsPositiveInfinity(value))
            return "Infinity";
        if (float.IsNegativeInfinity(value))
            return "-Infinity";

        return FormatFloatInvariant(value);
    }

    private static string FormatFloatInvariant(float value)
    {
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the same array when the limit is 0 or less or is already met. Otherwise Array.Resize
    /// allocates a shorter copy, so callers must use the return value. Example: 4096 samples with a
    /// limit of 1000 keep the first 1000.
    /// </summary>
    private static float[] ApplySampleLimit(float[] samples, int maxSamples)
    {
        if (maxSamples <= 0 || samples.Length <= maxSamples)
            return samples;

        Array.Resize(ref samples, maxSamples);
        return samples;
    }

    /// <summary>
    /// Works in place, and only for scale 0 with a positive first sample. The !(x &gt; 0) test also
    /// rejects a NaN first value.
    /// </summary>
    private static void NormalizeRounded(float[] samples, int devType, int scale, int units)
    {
        if (scale != 0 || samples.Length == 0)
            return;

        if (!(samples[0] > 0))
            return;

        // For units 18, 19 and 20, only the first sample is cleared and no scaling is done.
        if (units is 18 or 19 or 20)
        {
            samples[0] = 0f;
            return;
        }

        // Each later sample becomes 100*x/first. Example: first 50 gives a normalization of 0.5,
        // so a sample of 10 becomes 20. A very small positive first value can make the divisor
        // zero or tiny, which yields the post-unpack Infinity or NaN values reported elsewhere.
        var normalization = samples[0] / 100f;
        for (var i = 1; i < samples.Length; i++)
            samples[i] /= normalization;

        // For DevType 8, samples 1 and 2 are cleared after scaling, but only when at least three
        // samples exist.
        if (devType == 8 && samples.Length > 2)
        {
            samples[1] = 0f;
            samples[2] = 0f;
        }

        samples[0] = 0f;
    }

    private static int BuildDat1RouteItemId(DiagnosticLegacyDat1AcousticCandidate candidate)
    {
        // The point number stays readable in the millions; type, direction, mode, units, scale,
        // the whole upper frequency, low/high and size are folded into the lower six digits by a
        // stable FNV-1a hash, so fields no longer overlap (1000 Hz and 10000 Hz, or a spectrum and
        // a signal of one point, get different ids). A point number of 2148 or more overflows and
        // throws.
        var hash = 2166136261u;
        // Every field is hashed byte by byte in this fixed order. Changing the order or the field
        // list changes every generated id.
        foreach (var part in new[] { candidate.Type, candidate.Direction, candidate.Mode, candidate.Units, candidate.Scale, candidate.UpperFreq, candidate.LowHigh, candidate.Size })
        {
            foreach (var b in BitConverter.GetBytes(part))
                hash = unchecked((hash ^ b) * 16777619u);
        }

        // PtNo below 1 counts as 1. Example: PtNo 5 with hash % 1000000 = 123456 gives 5123456.
        // Different candidates of one point can still share an id, because the hash is reduced to
        // six digits.
        return checked(Math.Max(1, candidate.PtNo) * 1000000 + (int)(hash % 1000000u));
    }

    /// <summary>
    /// Example: PtNo 12 with direction 4 (ordinal 3) gives channel 123. Unlisted directions pass
    /// through unchanged, and negative ones become 0.
    /// </summary>
    private static int BuildDat1ChannelNo(DiagnosticLegacyDat1AcousticCandidate candidate)
        => checked(Math.Max(1, candidate.PtNo) * 10 + DirectionOrdinal(candidate.Direction));

    private static int DirectionOrdinal(int direction)
        => direction switch
        {
            1 => 1,
            2 => 2,
            4 => 3,
            _ => Math.Max(0, direction),
        };

    /// <summary>
    /// Joins the fields with '|' and formats numbers with the invariant culture. UnitId comes first
    /// without a label, while every other part carries a name= prefix.
    /// </summary>
    private static string BuildDat1RouteKey(DiagnosticLegacyDat1AcousticCandidate candidate)
        => string.Join(
            '|',
            candidate.UnitId,
            "pt=" + candidate.PtNo.ToString(CultureInfo.InvariantCulture),
            "type=" + candidate.TypeName,
            "mode=" + candidate.ModeName,
            "dir=" + candidate.DirectionName,
            "units=" + candidate.UnitsName,
            "scale=" + candidate.ScaleName,
            "lowHigh=" + candidate.LowHighName,
            "upper=" + candidate.UpperFreq.ToString(CultureInfo.InvariantCulture),
            "size=" + candidate.Size.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Produces space-separated text ending in the upper frequency followed by "Hz".
    /// </summary>
    private static string BuildDat1TagAddr(DiagnosticLegacyDat1AcousticCandidate candidate)
        => $"{candidate.UnitId} Pt{candidate.PtNo} {candidate.DirectionName} {candidate.ModeName} {candidate.LowHighName} {candidate.UpperFreq}Hz";

    /// <summary>
    /// Uses the same layout as the candidate overload, but writes the literal lowHigh=Low, because
    /// a mode record has no low/high field of its own.
    /// </summary>
    private static string BuildDat1RouteKey(DiagnosticLegacyDat1AcsModeRecord mode)
        => string.Join(
            '|',
            mode.UnitId,
            "pt=" + mode.PtNo.ToString(CultureInfo.InvariantCulture),
            "type=" + mode.TypeName,
            "mode=" + mode.ModeName,
            "dir=" + mode.DirectionName,
            "units=" + mode.UnitsName,
            "scale=" + mode.ScaleName,
            "lowHigh=Low",
            "upper=" + mode.UpperFreq.ToString(CultureInfo.InvariantCulture),
            "size=" + mode.Size.ToString(CultureInfo.InvariantCulture));
}
