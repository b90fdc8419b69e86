/*
 * Reads a DAT1 payload, either from a path through ReadDat1Payload or from a byte array, and runs
 * one inspection pass over it. That pass scans strings, then ACS mode records, then acoustic
 * candidates and class markers, and condenses them into a summary, a format hint and
 * recommendations. Three exports build on that pass: a configuration export, a dump of non-finite
 * packed float samples, and a measurement export that feeds dry-run reconstruction inputs. Every
 * path-based entry point validates the path and then delegates to its byte-array overload. No
 * state is kept between calls, so each export runs its own fresh inspection.
 */
namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyDat1Inspector
{
    private const ushort MfcBigCountMarker = 0xffff;

    public static DiagnosticLegacyDat1Inspection InspectFile(string path, DiagnosticLegacyDat1InspectionOptions? options = null)
    {
        // A null, empty or whitespace-only path is rejected before any read is attempted.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The payload supplies the bytes together with the source name and archive entry name,
        // which are passed into the result unchanged.
        var payload = ReadDat1Payload(path);
        return Inspect(payload.Data, payload.SourceName, payload.ArchiveEntryName, options);
    }

    public static DiagnosticLegacyDat1ConfigExport ExportConfigFile(string path, DiagnosticLegacyDat1ConfigExportOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var payload = ReadDat1Payload(path);
        return ExportConfig(payload.Data, payload.SourceName, payload.ArchiveEntryName, options);
    }

    public static DiagnosticLegacyDat1ConfigExport ExportConfig(byte[] data, string sourceName = "memory.dat1", string? archiveEntryName = null, DiagnosticLegacyDat1ConfigExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A null options object becomes the defaults, so the option reads below never see null.
        options ??= new DiagnosticLegacyDat1ConfigExportOptions();
        // When the caller gives no inspection limits, the configuration export uses larger ones
        // than a plain Inspect call: 10000 string hits, 5000 ACS mode records and 1024 acoustic
        // candidates.
        var inspectionOptions = options.InspectionOptions ?? new DiagnosticLegacyDat1InspectionOptions(MaxStringHits: 10000, MaxAcsModeRecords: 5000, MaxAcousticCandidates: 1024);
        var inspection = Inspect(data, sourceName, archiveEntryName, inspectionOptions);
        // A negative limit is passed on as 0 rather than being rejected.
        var diagnosticHits = BuildConfigTextHits(inspection.Strings, Math.Max(0, options.MaxDiagnosticTextHits)).ToArray();
        // The context width is clamped to 0..8192 bytes, so 10000 becomes 8192 and -5 becomes 0.
        var markerWindows = BuildConfigMarkerWindows(data, inspection.Strings, inspectionOptions, Math.Max(0, options.MaxMarkerWindows), Math.Clamp(options.MarkerWindowContextBytes, 0, 8192)).ToArray();
        var unitCandidates = ScanUnitCandidates(data, inspection.Strings, inspectionOptions).ToArray();
        var diagnosticParameters = ScanDiagnosticParameters(data, inspection.Strings, inspectionOptions).ToArray();
        // Synthetic parameters built from the inspected measurements are used only when the direct
        // scan finds no parameters at all.
        if (diagnosticParameters.Length == 0)
        {
            diagnosticParameters = BuildSyntheticDiagnosticParametersFromMeasurements(inspection).ToArray();
        }
        // The legacy export has to follow the parameter step because it takes the parameter array,
        // possibly the synthetic one, as input.
        var legacyExport = BuildLegacyExport(inspection, diagnosticParameters, options);
        // The summary is built last because it draws on every collection produced above.
        var summary = BuildConfigSummary(inspection, diagnosticHits, markerWindows, unitCandidates, diagnosticParameters, legacyExport);

        return new DiagnosticLegacyDat1ConfigExport(
            sourceName,
            archiveEntryName,
            data.LongLength,
            summary,
            inspection.ClassMarkers,
            diagnosticHits,
            markerWindows,
            unitCandidates,
            diagnosticParameters,
            legacyExport,
            BuildConfigExportRecommendations(summary).ToArray());
    }

    public static DiagnosticLegacyDat1Inspection Inspect(byte[] data, string sourceName = "memory.dat1", string? archiveEntryName = null, DiagnosticLegacyDat1InspectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new DiagnosticLegacyDat1InspectionOptions();

        // The order is fixed by data dependencies: ACS mode scanning takes the strings, acoustic
        // candidates take the modes, and class markers take the strings.
        var strings = ScanMfcStrings(data, options).ToArray();
        var acsModes = ScanAcsModes(data, strings, options).ToArray();
        var acousticCandidates = BuildAcousticCandidates(data, acsModes, options).ToArray();
        var classMarkers = BuildClassMarkers(data, strings, options).ToArray();
        // The format hint and recommendations are derived from the summary alone, not from the raw
        // scans.
        var summary = BuildSummary(strings, classMarkers, acsModes, acousticCandidates);
        var formatHint = BuildFormatHint(summary);
        var recommendations = BuildRecommendations(summary).ToArray();

        return new DiagnosticLegacyDat1Inspection(
            sourceName,
            archiveEntryName,
            data.Length,
            formatHint,
            summary.HasConfigurationMarkers || summary.HasMeasurementCandidates,
            summary,
            classMarkers,
            strings,
            acsModes,
            acousticCandidates,
            recommendations);
    }

    public static DiagnosticLegacyDat1MeasurementExport ExportMeasurementsFile(string path, DiagnosticLegacyDat1MeasurementExportOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var payload = ReadDat1Payload(path);
        return ExportMeasurements(payload.Data, payload.SourceName, payload.ArchiveEntryName, options);
    }

    public static DiagnosticLegacyDat1PackedDataDump DumpPackedDataNonFiniteFile(string path, DiagnosticLegacyDat1PackedDataDumpOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var payload = ReadDat1Payload(path);
        return DumpPackedDataNonFinite(payload.Data, payload.SourceName, payload.ArchiveEntryName, options);
    }

    public static DiagnosticLegacyDat1PackedDataDump DumpPackedDataNonFinite(byte[] data, string sourceName = "memory.dat1", string? archiveEntryName = null, DiagnosticLegacyDat1PackedDataDumpOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new DiagnosticLegacyDat1PackedDataDumpOptions();
        // options.InspectionOptions may be null, in which case Inspect falls back to its own
        // defaults.
        var inspection = Inspect(data, sourceName, archiveEntryName, options.InspectionOptions);
        // Only plausible candidates are kept, sorted by time with undated ones first (they sort as
        // MinValue), then by point, direction and offset. recordIndex in each finding refers to
        // this order.
        var measurements = inspection.AcousticCandidates
            .Where(x => x.IsPlausible)
            .OrderBy(x => x.MeasurementTime ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.PtNo)
            .ThenBy(x => x.Direction)
            .ThenBy(x => x.AcsModeOffset)
            .ToArray();
        var maxItems = Math.Max(0, options.MaxItems);
        var contextBytes = Math.Clamp(options.ContextBytes, 0, 4096);
        var totalNonFiniteSamples = 0;
        var findings = new List<DiagnosticLegacyDat1PackedDataDumpItem>();

        for (var recordIndex = 0; recordIndex < measurements.Length; recordIndex++)
        {
            var measurement = measurements[recordIndex];
            // A record is skipped unless it holds float32 packed samples and its packed range lies
            // fully inside the data. For example, offset 100 with length 40 on 120 bytes of data
            // is skipped.
            if (!HasFloat32PackedSamples(measurement) || measurement.PackedDataOffset < 0 || measurement.PackedDataOffset + measurement.PackedDataLength > data.LongLength)
            {
                continue;
            }

            // The range check above keeps the offset within the array length, which a byte array
            // keeps within int range.
            var offset = (int)measurement.PackedDataOffset;
            // The count read is the smaller of the record's effective sample count and the number
            // of whole 4-byte words. A 10-byte range holds 2 words, so an effective count of 5
            // reads only 2 samples.
            var sampleCount = Math.Min(EffectivePackedSampleCount(measurement), (int)Math.Min(measurement.PackedDataLength / 4, int.MaxValue));
            for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                var sampleOffset = offset + sampleIndex * 4;
                // BitConverter reads in the machine's byte order.
                var value = BitConverter.ToSingle(data, sampleOffset);
                if (float.IsFinite(value))
                {
                    continue;
                }

                // Every non-finite sample is counted, but only the first maxItems are stored. With
                // maxItems 0 the total is still reported while no findings are kept.
                totalNonFiniteSamples++;
                if (findings.Count >= maxItems)
                {
                    continue;
                }

                // Finding numbers are 1-based and follow the order in which samples are stored.
                findings.Add(BuildPackedDataDumpItem(data, measurement, recordIndex, findings.Count + 1, sampleIndex, sampleOffset, contextBytes));
            }
        }

        var summary = new DiagnosticLegacyDat1PackedDataDumpSummary(
            measurements.Length,
            totalNonFiniteSamples,
            findings.Count,
            inspection.Summary.ProbableUnitId,
            inspection.Summary.EarliestMeasurementTime,
            inspection.Summary.LatestMeasurementTime);
        var recommendations = BuildPackedDataDumpRecommendations(summary).ToArray();

        return new DiagnosticLegacyDat1PackedDataDump(
            sourceName,
            archiveEntryName,
            summary,
            findings,
            recommendations);
    }

    public static DiagnosticLegacyDat1MeasurementExport ExportMeasurements(byte[] data, string sourceName = "memory.dat1", string? archiveEntryName = null, DiagnosticLegacyDat1MeasurementExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new DiagnosticLegacyDat1MeasurementExportOptions();
        var inspection = Inspect(data, sourceName, archiveEntryName, options.InspectionOptions);
        // The same plausible-only filter and time, point, direction, offset ordering are used as
        // in the packed-data dump.
        var measurements = inspection.AcousticCandidates
            .Where(x => x.IsPlausible)
            .OrderBy(x => x.MeasurementTime ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.PtNo)
            .ThenBy(x => x.Direction)
            .ThenBy(x => x.AcsModeOffset)
            .ToArray();
        // LatestOnly keeps one candidate per unit, point, type, mode, direction, units, upper
        // frequency and low/high combination. The newest time wins, and a tie goes to the larger
        // offset. The survivors are then ordered by point, direction, mode and upper frequency, so
        // time no longer leads the order.
        if (options.LatestOnly)
        {
            measurements = measurements
                .GroupBy(x => new { x.UnitId, x.PtNo, x.Type, x.Mode, x.Direction, x.Units, x.UpperFreq, x.LowHigh })
                .Select(g => g.OrderByDescending(x => x.MeasurementTime ?? DateTimeOffset.MinValue).ThenByDescending(x => x.AcsModeOffset).First())
                .OrderBy(x => x.PtNo)
                .ThenBy(x => x.Direction)
                .ThenBy(x => x.Mode)
                .ThenBy(x => x.UpperFreq)
                .ToArray();
        }

        var speedInputs = new List<DiagnosticLegacyDryRunSamplesInput>();
        var signalInputs = new List<DiagnosticLegacyDryRunSamplesInput>();
        var scalarInputs = new List<DiagnosticLegacyDryRunScalarInput>();
        var records = new List<DiagnosticLegacyDat1MeasurementRecord>();
        // This yields the latest measurement time. When no candidate has a time, DefaultIfEmpty
        // gives default(DateTimeOffset), which the next line turns into null.
        var fallbackDate = measurements.Select(x => x.MeasurementTime).OfType<DateTimeOffset>().DefaultIfEmpty().Max();
        // An explicit options.Date always takes precedence over the derived date.
        var effectiveDate = options.Date ?? (fallbackDate == default ? null : fallbackDate);

        for (var i = 0; i < measurements.Length; i++)
        {
            var candidate = measurements[i];
            var diagnosticRouteItemId = BuildDat1RouteItemId(candidate);
            var channelNo = BuildDat1ChannelNo(candidate);
            var diagnosticRouteKey = BuildDat1RouteKey(candidate);
            var tagAddr = BuildDat1TagAddr(candidate);
            var spectrumVariant = BuildDat1SpectrumVariant(candidate);
            float[] unpacked = Array.Empty<float>();
            var sampleCountAfterNonFiniteReplacement = 0;
            var rawNonFiniteCount = 0;
            var postNonFiniteCount = 0;
            IReadOnlyList<DiagnosticLegacyDat1NonFiniteSample> nonFiniteSamples = Array.Empty<DiagnosticLegacyDat1NonFiniteSample>();
            var wasUnpacked = false;
            string? unpackError = null;
            // This value survives only when samples are not requested. Otherwise
            // TryUnpackPackedData overwrites method and unpackError, even when it fails.
            var method = "metadata-only";
            if (options.IncludeSamples && TryUnpackPackedData(data, candidate, out var values, out method, out unpackError))
            {
                wasUnpacked = true;
                // The sample limit is applied before the post-unpack non-finite scan, so that scan
                // sees only the limited samples.
                unpacked = ApplySampleLimit(values, options.MaxSamplesPerRecord);
                var maximumNonFiniteExamplesPerRecord = Math.Max(0, options.MaxNonFiniteExamplesPerRecord);
                var rawReport = CollectRawNonFiniteSamples(data, candidate, maximumNonFiniteExamplesPerRecord);
                var postReport = CollectPostUnpackNonFiniteSamples(data, candidate, unpacked, maximumNonFiniteExamplesPerRecord);
                rawNonFiniteCount = rawReport.Count;
                postNonFiniteCount = postReport.Count;
                // Raw and post-unpack examples are joined and capped at twice the per-record
                // maximum, one share for each report. A maximum of 0 keeps none.
                nonFiniteSamples = rawReport.Samples
                    .Concat(postReport.Samples)
                    .Take(maximumNonFiniteExamplesPerRecord == 0 ? 0 : maximumNonFiniteExamplesPerRecord * 2)
                    .ToArray();
                // Replacement happens only after both reports have been taken, so the reports
                // still see the original non-finite values.
                sampleCountAfterNonFiniteReplacement = ReplaceNonFiniteSamplesInPlace(unpacked);
                if (sampleCountAfterNonFiniteReplacement > 0)
                {
                    // The method tag and problem text record that exported samples were changed,
                    // while the manifest counts keep the original findings.
                    method += ";non-finite-reported;json-non-finite->0";
                    unpackError = AppendProblem(unpackError, $"non-finite samples reported in manifest and replaced with 0 only in exported JSON samples: {sampleCountAfterNonFiniteReplacement}");
                }
            }

            // Type 1 becomes a speed input using the candidate's mode name, and type 2 becomes a
            // signal input with an estimated duration. Type 3 becomes a scalar input from its
            // first sample only when samples exist. Any other type appears only in records.
            if (candidate.Type == 1)
            {
                speedInputs.Add(new DiagnosticLegacyDryRunSamplesInput(
                    diagnosticRouteItemId,
                    channelNo,
                    unpacked,
                    candidate.UpperFreq,
                    candidate.MeasurementTime,
                    null,
                    tagAddr,
                    i + 1,
                    spectrumVariant,
                    candidate.ModeName,
                    candidate.LowHighName,
                    DirectionEnumName(candidate.Direction),
                    Math.Max(1, candidate.NumAvg),
                    (int)Math.Round(candidate.FilterFreq)));
            }
            else if (candidate.Type == 2)
            {
                signalInputs.Add(new DiagnosticLegacyDryRunSamplesInput(
                    diagnosticRouteItemId,
                    channelNo,
                    unpacked,
                    candidate.UpperFreq,
                    candidate.MeasurementTime,
                    EstimateSignalDuration(candidate),
                    tagAddr,
                    i + 1,
                    spectrumVariant,
                    "Signal",
                    candidate.LowHighName,
                    DirectionEnumName(candidate.Direction),
                    Math.Max(1, candidate.NumAvg),
                    (int)Math.Round(candidate.FilterFreq)));
            }
            else if (candidate.Type == 3 && unpacked.Length > 0)
            {
                scalarInputs.Add(new DiagnosticLegacyDryRunScalarInput(diagnosticRouteItemId, channelNo, unpacked[0], candidate.MeasurementTime, 0, tagAddr));
            }

            records.Add(new DiagnosticLegacyDat1MeasurementRecord(
                i + 1,
                diagnosticRouteItemId,
                channelNo,
                diagnosticRouteKey,
                tagAddr,
                spectrumVariant,
                candidate.UnitId,
                candidate.PtNo,
                candidate.TypeName,
                candidate.ModeName,
                candidate.DirectionName,
                candidate.UnitsName,
                candidate.ScaleName,
                candidate.DevTypeName,
                candidate.Size,
                candidate.UpperFreq,
                candidate.MeasurementTime,
                candidate.LowHighName,
                candidate.PackedDataOffset,
                candidate.PackedDataLength,
                unpacked.Length,
                sampleCountAfterNonFiniteReplacement,
                rawNonFiniteCount,
                postNonFiniteCount,
                nonFiniteSamples,
                method,
                wasUnpacked,
                unpackError));
        }

        // Times are sorted so that the summary can report the first and last as round-trip "O"
        // strings, or null when there are none.
        var dates = records.Select(x => x.MeasurementTime).OfType<DateTimeOffset>().OrderBy(x => x).ToArray();
        var routeIndex = BuildMeasurementRouteIndex(records);
        // The reconstruction input bundles the caller's uid, route id and effective date with the
        // three input lists built above.
        var reconstructionInput = new DiagnosticLegacyDryRunInput(options.Uid, options.DiagnosticRouteId, effectiveDate, scalarInputs, speedInputs, signalInputs);
        var summary = new DiagnosticLegacyDat1MeasurementExportSummary(
            measurements.Length,
            records.Count,
            speedInputs.Count,
            signalInputs.Count,
            scalarInputs.Count,
            records.Count(x => x.Unpacked),
            options.IncludeSamples ? records.Count(x => !x.Unpacked) : 0,
            records.Sum(x => x.NonFiniteSampleCount),
            records.Sum(x => x.RawNonFiniteSampleCount),
            records.Sum(x => x.PostUnpackNonFiniteSampleCount),
            routeIndex.MeasurementTimeCount,
            routeIndex.RouteItemCount,
            routeIndex.LatestRouteItemCount,
            routeIndex.PointCount,
            inspection.Summary.ProbableUnitId,
            options.Uid,
            options.DiagnosticRouteId,
            effectiveDate?.ToString("O"),
            dates.Length == 0 ? null : dates.First().ToString("O"),
            dates.Length == 0 ? null : dates.Last().ToString("O"));
        return new DiagnosticLegacyDat1MeasurementExport(sourceName, archiveEntryName, summary, routeIndex, reconstructionInput, records, BuildMeasurementExportRecommendations(summary, options).ToArray());
    }
}
