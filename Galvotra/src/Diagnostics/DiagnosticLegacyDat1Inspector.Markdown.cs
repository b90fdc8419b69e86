/*
 * Turns legacy .dat1 inspection results into Markdown reports and supplies the byte-level helpers
 * that load the file and find MFC CString values in it. Both ToMarkdown overloads only read a
 * finished result object. They write sections in a fixed order and cap long tables, adding a note
 * with the full total. ReadDat1Payload returns the raw bytes, from the file itself or from one
 * chosen ZIP entry. ScanMfcStrings tries a CString read at every byte offset.
 * FindMfcCStringOffsets searches for a known ASCII text, then asks IsMfcCStringPrefix to confirm
 * that a CString read one byte earlier has exactly that text's length.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyDat1Inspector
{
    /// <summary>
    /// Renders an inspection result as one Markdown document: a header, a summary, class markers,
    /// acoustic candidates, the first CAcsMode records, strings and recommendations. It only reads
    /// the inspection and never changes it.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacyDat1Inspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);

        var sb = new StringBuilder();
        sb.AppendLine("# Legacy DIES .dat1 inspection");
        sb.AppendLine();
        sb.AppendLine($"- Source: `{inspection.SourceName}`");
        if (!string.IsNullOrWhiteSpace(inspection.ArchiveEntryName))
        {
            sb.AppendLine($"- Archive entry: `{inspection.ArchiveEntryName}`");
        }
        // Only the file size is formatted with the invariant culture, so the byte count has no
        // culture-specific group separators.
        sb.AppendLine($"- File size: {inspection.FileSize.ToString(CultureInfo.InvariantCulture)} bytes");
        sb.AppendLine($"- Format hint: **{inspection.FormatHint}**");
        sb.AppendLine($"- Looks like .dat1: **{inspection.LooksLikeDat1}**");
        sb.AppendLine();

        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Strings: {inspection.Summary.StringHitCount}; distinct={inspection.Summary.DistinctStringCount}");
        sb.AppendLine($"- Class markers: {inspection.Summary.ClassMarkerCount}");
        sb.AppendLine($"- CAcsMode records: {inspection.Summary.AcsModeCount}; plausible={inspection.Summary.PlausibleAcsModeCount}");
        sb.AppendLine($"- Acoustic candidates: {inspection.Summary.AcousticCandidateCount}; plausible={inspection.Summary.PlausibleAcousticCandidateCount}");
        sb.AppendLine($"- Spectra/signals/scalars: {inspection.Summary.SpectrumCandidateCount}/{inspection.Summary.SignalCandidateCount}/{inspection.Summary.ScalarCandidateCount}");
        // ValueOrDash wraps the summary values that may be absent, so a missing unit or time still
        // yields a filled cell.
        sb.AppendLine($"- Probable unit id: {ValueOrDash(inspection.Summary.ProbableUnitId)}");
        sb.AppendLine($"- Probable unit name: {ValueOrDash(inspection.Summary.ProbableUnitName)}");
        sb.AppendLine($"- Measurement time range: {ValueOrDash(inspection.Summary.EarliestMeasurementTime)} .. {ValueOrDash(inspection.Summary.LatestMeasurementTime)}");
        sb.AppendLine($"- Configuration markers: {inspection.Summary.HasConfigurationMarkers}");
        sb.AppendLine($"- Measurement candidates: {inspection.Summary.HasMeasurementCandidates}");
        sb.AppendLine($"- Diagnostic text: {inspection.Summary.HasDiagnosticText}");
        sb.AppendLine();

        sb.AppendLine("## Class markers");
        sb.AppendLine();
        // An empty list prints a sentence instead of a table, so the report never shows a header
        // row with no data under it.
        if (inspection.ClassMarkers.Count == 0)
        {
            sb.AppendLine("No known class markers found.");
        }
        else
        {
            // In the Markdown alignment row, "---:" right-aligns the numeric columns and "---"
            // leaves the text columns at the default.
            sb.AppendLine("| # | Name | Count | First offset | Last offset |");
            sb.AppendLine("|---:|---|---:|---:|---:|");
            // Row numbers are one-based (i + 1); they count display order, not positions in the
            // file.
            for (var i = 0; i < inspection.ClassMarkers.Count; i++)
            {
                var marker = inspection.ClassMarkers[i];
                sb.AppendLine($"| {i + 1} | `{EscapeTable(marker.Name)}` | {marker.Count} | {marker.FirstOffset} | {marker.LastOffset} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Acoustic candidates");
        sb.AppendLine();
        if (inspection.AcousticCandidates.Count == 0)
        {
            sb.AppendLine("No acoustic candidates parsed after CAcsMode records.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Unit | Pt | Type | Mode | Direction | Size | UpperFreq | Time | LowHigh | Packed bytes | Plausible | Problem |");
            sb.AppendLine("|---:|---:|---|---:|---|---|---|---:|---:|---|---|---:|---|---|");
            // Acoustic candidates are the only inspection table with no row cap, so every
            // candidate is written however many there are.
            for (var i = 0; i < inspection.AcousticCandidates.Count; i++)
            {
                var candidate = inspection.AcousticCandidates[i];
                // MeasurementTime is nullable. The "O" round-trip format is applied only when it
                // has a value, and null falls through to ValueOrDash. A null Problem becomes an
                // empty cell.
                sb.AppendLine($"| {i + 1} | {candidate.AcsModeOffset} | `{EscapeTable(candidate.UnitId)}` | {candidate.PtNo} | {candidate.TypeName} | {candidate.ModeName} | {candidate.DirectionName} | {candidate.Size} | {candidate.UpperFreq} | {ValueOrDash(candidate.MeasurementTime?.ToString("O"))} | {candidate.LowHighName} | {candidate.PackedDataLength} | {candidate.IsPlausible} | {EscapeTable(candidate.Problem ?? string.Empty)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## First CAcsMode records");
        sb.AppendLine();
        if (inspection.AcsModes.Count == 0)
        {
            sb.AppendLine("No CAcsMode records parsed.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Unit | Pt | Enabled | Type | Mode | Direction | Units | Size | UpperFreq | NumAvg | Comment | Plausible | Problem |");
            sb.AppendLine("|---:|---:|---|---:|---|---|---|---|---|---:|---:|---:|---|---|---|");
            // Take(50) runs before Select, so index counts only the shown rows and stays in the
            // range 0..49.
            foreach (var (record, index) in inspection.AcsModes.Take(50).Select((x, i) => (x, i)))
            {
                sb.AppendLine($"| {index + 1} | {record.Offset} | `{EscapeTable(record.UnitId)}` | {record.PtNo} | {record.Enabled} | {record.TypeName} | {record.ModeName} | {record.DirectionName} | {record.UnitsName} | {record.Size} | {record.UpperFreq} | {record.NumAvg} | {EscapeTable(record.Comment)} | {record.IsPlausible} | {EscapeTable(record.Problem ?? string.Empty)} |");
            }
            if (inspection.AcsModes.Count > 50)
            {
                // The leading "\n" leaves a blank line after the table, so the note is not read as
                // another table row. For example, 73 records give 50 rows and then "total=73".
                sb.AppendLine($"\nOnly first 50 CAcsMode records are shown; total={inspection.AcsModes.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Strings");
        sb.AppendLine();
        if (inspection.Strings.Count == 0)
        {
            sb.AppendLine("No readable MFC CString values found.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Length | Text |");
            sb.AppendLine("|---:|---:|---:|---|");
            // Strings are capped at 80 rows, with the same pairing of index and row as the
            // CAcsMode table above.
            foreach (var (hit, index) in inspection.Strings.Take(80).Select((x, i) => (x, i)))
            {
                sb.AppendLine($"| {index + 1} | {hit.Offset} | {hit.Length} | {EscapeTable(hit.Text)} |");
            }
            if (inspection.Strings.Count > 80)
            {
                sb.AppendLine($"\nOnly first 80 strings are shown; total={inspection.Strings.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Recommendations");
        sb.AppendLine();
        // Each recommendation becomes one bullet. An empty list leaves only the heading.
        foreach (var recommendation in inspection.Recommendations)
        {
            sb.AppendLine($"- {recommendation}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Renders a config export as Markdown in the same style as the inspection report. It adds
    /// unit, parameter, text-hit and marker-window sections, with caps of 40, 120, 120 and 40
    /// entries.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacyDat1ConfigExport config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var sb = new StringBuilder();
        sb.AppendLine("# Legacy DIES .dat1 config export");
        sb.AppendLine();
        sb.AppendLine($"- Source: `{config.SourceName}`");
        if (!string.IsNullOrWhiteSpace(config.ArchiveEntryName))
        {
            sb.AppendLine($"- Archive entry: `{config.ArchiveEntryName}`");
        }
        sb.AppendLine($"- File size: {config.FileSize.ToString(CultureInfo.InvariantCulture)} bytes");
        // These three flags are read from config.Summary, unlike the inspection report, which
        // reads LooksLikeDat1 from the inspection itself.
        sb.AppendLine($"- Looks like .dat1: **{config.Summary.LooksLikeDat1}**");
        sb.AppendLine($"- Configuration markers: **{config.Summary.HasConfigurationMarkers}**");
        sb.AppendLine($"- Diagnostic markers: **{config.Summary.HasDiagnosticMarkers}**");
        sb.AppendLine();

        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Strings: {config.Summary.StringHitCount}; distinct={config.Summary.DistinctStringCount}");
        sb.AppendLine($"- Class markers: {config.Summary.ClassMarkerCount}");
        sb.AppendLine($"- CElement: {config.Summary.ElementMarkerCount}");
        sb.AppendLine($"- CAcsMode: {config.Summary.AcsModeMarkerCount}");
        sb.AppendLine($"- CRDiagParam: {config.Summary.DiagnosticParameterMarkerCount}");
        sb.AppendLine($"- CRDiagState: {config.Summary.DiagnosticStateMarkerCount}");
        sb.AppendLine($"- Parsed CUnit candidates: {config.Summary.ParsedUnitCandidateCount}");
        sb.AppendLine($"- Parsed diagnostic parameters: {config.Summary.ParsedDiagnosticParameterCount}");
        sb.AppendLine($"- legacy-export parameters/bindings: {config.Summary.LegacyExportParameterCount}/{config.Summary.LegacyExportBindingCount}");
        sb.AppendLine($"- Text hits: diagnostic={config.Summary.DiagnosticTextCount}; defect={config.Summary.DefectTextCount}; route={config.Summary.RouteTextCount}; script={config.Summary.ScriptTextCount}");
        sb.AppendLine($"- Marker windows: {config.Summary.MarkerWindowCount}");
        sb.AppendLine($"- Probable unit id/name: {ValueOrDash(config.Summary.ProbableUnitId)} / {ValueOrDash(config.Summary.ProbableUnitName)}");
        sb.AppendLine($"- Measurement time range: {ValueOrDash(config.Summary.EarliestMeasurementTime)} .. {ValueOrDash(config.Summary.LatestMeasurementTime)}");
        sb.AppendLine();

        sb.AppendLine("## Parsed CUnit candidates");
        sb.AppendLine();
        if (config.UnitCandidates.Count == 0)
        {
            sb.AppendLine("No CUnit candidates parsed yet.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Number | UnitId | Name | Template | Route | Master | Problem |");
            sb.AppendLine("|---:|---:|---:|---|---|---|---|---:|---|");
            foreach (var (unit, index) in config.UnitCandidates.Take(40).Select((x, i) => (x, i)))
            {
                // ValueOrDash runs before EscapeTable, so a missing optional field still yields a
                // non-empty cell.
                sb.AppendLine($"| {index + 1} | {unit.Offset} | {unit.Number} | {EscapeTable(unit.UnitId)} | {EscapeTable(unit.Name)} | {EscapeTable(ValueOrDash(unit.TemplateName))} | {EscapeTable(ValueOrDash(unit.RouteName))} | {unit.MasterShaftNo} | {EscapeTable(ValueOrDash(unit.Problem))} |");
            }
            if (config.UnitCandidates.Count > 40)
            {
                sb.AppendLine($"\nOnly first 40 CUnit candidates are shown; total={config.UnitCandidates.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Parsed diagnostic parameters / DAT1 measurement bindings");
        sb.AppendLine();
        if (config.DiagnosticParameters.Count == 0)
        {
            sb.AppendLine("No CRDiagParam records or synthetic DAT1 measurement bindings parsed yet.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Id | Name | ChannelId | Scheme | Flags | Manual | Problem |");
            sb.AppendLine("|---:|---:|---:|---|---|---:|---:|---|---|");
            // This table lists both parsed CRDiagParam records and synthetic DAT1 measurement
            // bindings, as the empty-case message below says.
            foreach (var (parameter, index) in config.DiagnosticParameters.Take(120).Select((x, i) => (x, i)))
            {
                sb.AppendLine($"| {index + 1} | {parameter.Offset} | {parameter.Id} | {EscapeTable(parameter.Name)} | {EscapeTable(ValueOrDash(parameter.ChannelId))} | {parameter.ProcScheme} | {parameter.ProcFlags} | {parameter.ManualInput} | {EscapeTable(ValueOrDash(parameter.Problem))} |");
            }
            if (config.DiagnosticParameters.Count > 120)
            {
                sb.AppendLine($"\nOnly first 120 parsed diagnostic parameters are shown; total={config.DiagnosticParameters.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Diagnostic/config text hits");
        sb.AppendLine();
        if (config.TextHits.Count == 0)
        {
            sb.AppendLine("No diagnostic/config text hits found.");
        }
        else
        {
            sb.AppendLine("| # | Offset | Kind | Text |");
            sb.AppendLine("|---:|---:|---|---|");
            foreach (var (hit, index) in config.TextHits.Take(120).Select((x, i) => (x, i)))
            {
                sb.AppendLine($"| {index + 1} | {hit.Offset} | {EscapeTable(hit.Kind)} | {EscapeTable(hit.Text)} |");
            }
            if (config.TextHits.Count > 120)
            {
                sb.AppendLine($"\nOnly first 120 text hits are shown; total={config.TextHits.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Marker windows");
        sb.AppendLine();
        if (config.MarkerWindows.Count == 0)
        {
            sb.AppendLine("No marker windows found.");
        }
        else
        {
            // Each marker window gets its own "###" heading and its own small table instead of
            // rows in one shared table.
            foreach (var window in config.MarkerWindows.Take(40))
            {
                sb.AppendLine($"### {EscapeTable(window.MarkerName)} @ {window.MarkerOffset}");
                if (window.NearbyStrings.Count == 0)
                {
                    sb.AppendLine("No nearby strings.");
                }
                else
                {
                    sb.AppendLine("| Offset | Kind | Text |");
                    sb.AppendLine("|---:|---|---|");
                    foreach (var hit in window.NearbyStrings)
                    {
                        // Nearby strings within a window are not capped; only the number of
                        // windows is limited to 40.
                        sb.AppendLine($"| {hit.Offset} | {EscapeTable(hit.Kind)} | {EscapeTable(hit.Text)} |");
                    }
                    // The blank line closes this window's table before the next "###" heading
                    // begins.
                    sb.AppendLine();
                }
            }
            if (config.MarkerWindows.Count > 40)
            {
                sb.AppendLine($"\nOnly first 40 marker windows are shown; total={config.MarkerWindows.Count}.");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Recommendations");
        sb.AppendLine();
        foreach (var recommendation in config.Recommendations)
        {
            sb.AppendLine($"- {recommendation}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Loads the .dat1 bytes and records where they came from. A non-ZIP path is read whole and has
    /// a null archive entry. A ZIP path yields the bytes of one entry plus that entry's full name.
    /// The exception messages are in Russian.
    /// </summary>
    private static Dat1Payload ReadDat1Payload(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Файл .dat1 не найден: " + path, path);
        }

        // The choice rests only on the ".zip" extension (any case); the file's contents are not
        // checked.
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            return new Dat1Payload(File.ReadAllBytes(path), path, null);
        }

        // The archive stays open only until the method returns, so the chosen entry is copied
        // fully into memory before that.
        using var archive = ZipFile.OpenRead(path);
        // Entries with an empty Name, such as directory entries, are skipped. Entries ending in
        // ".dat1" sort first, and larger ones win within each group. For example, a.txt (500
        // bytes), b.dat1 (100 bytes) and c.dat1 (200 bytes) give c.dat1. If no entry is left, an
        // InvalidOperationException is thrown.
        var entry = archive.Entries
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .OrderByDescending(x => string.Equals(Path.GetExtension(x.Name), ".dat1", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.Length)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("ZIP не содержит файлов: " + path);

        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // FullName keeps the entry's folder path inside the archive, not just its file name.
        return new Dat1Payload(ms.ToArray(), path, entry.FullName);
    }

    /// <summary>
    /// Tries a CString read at every byte offset and keeps the readable results that pass
    /// LooksLikeUsefulText. Each hit records its start offset, the total length from the read, and
    /// the kind "mfc-cstring".
    /// </summary>
    private static IEnumerable<DiagnosticLegacyDat1StringHit> ScanMfcStrings(byte[] data, DiagnosticLegacyDat1InspectionOptions options)
    {
        var hits = new List<DiagnosticLegacyDat1StringHit>();
        // The scan stops as soon as MaxStringHits hits are collected, so later strings in a large
        // file are dropped. After a hit it moves on one byte, not past the string.
        for (var i = 0; i < data.Length && hits.Count < options.MaxStringHits; i++)
        {
            if (!TryReadMfcCString(data, i, options.MaxStringLength, out var text, out var totalLength, out _))
            {
                continue;
            }

            if (!LooksLikeUsefulText(text))
            {
                continue;
            }

            hits.Add(new DiagnosticLegacyDat1StringHit(i, totalLength, text, "mfc-cstring"));
        }

        return hits;
    }

    /// <summary>
    /// A lazy iterator: nothing is scanned until the result is enumerated. It yields the offset of
    /// each CString prefix whose text exactly matches the given text.
    /// </summary>
    private static IEnumerable<int> FindMfcCStringOffsets(byte[] data, string text, int maxStringLength)
    {
        // A null or empty text yields no offsets, because an empty pattern would match at every
        // position.
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        // The text is encoded as ASCII, so any character outside ASCII becomes '?' and only
        // matches a literal '?' byte.
        var ascii = Encoding.ASCII.GetBytes(text);

        // The upper bound keeps the compared slice inside data. For a 5-byte text in a 100-byte
        // buffer, i runs from 0 to 95.
        for (var i = 0; i <= data.Length - ascii.Length; i++)
        {
            if (!data.AsSpan(i, ascii.Length).SequenceEqual(ascii))
            {
                continue;
            }

            // Despite its name, this variable holds the candidate prefix offset: the single byte
            // just before the match. For example, "CUnit" found at offset 10 is checked as a
            // CString starting at 9.
            var length = i - 1;
            // A match at offset 0 gives -1 and is skipped, because no prefix byte can come before
            // it.
            if (length >= 0 && IsMfcCStringPrefix(data, length, ascii.Length, maxStringLength))
            {
                yield return length;
            }
        }
    }

    /// <summary>
    /// Confirms that a CString read at the offset is valid and reports a total equal to
    /// expectedLength, the text's byte count.
    /// </summary>
    private static bool IsMfcCStringPrefix(byte[] data, int offset, int expectedLength, int maxStringLength)
    {
        // This bounds check guards direct callers; FindMfcCStringOffsets already skips negative
        // offsets.
        if (offset < 0 || offset >= data.Length)
        {
            return false;
        }

        if (!TryReadMfcCString(data, offset, maxStringLength, out _, out var total, out _))
        {
            return false;
        }

        // Requiring an exact length match rejects cases where the text found is only part of a
        // longer string read from the same prefix.
        return total == expectedLength;
    }
}
