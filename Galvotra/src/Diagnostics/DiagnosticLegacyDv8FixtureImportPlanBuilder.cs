/*
 * Builds, without touching a database, a fixture plan from one exported .dat1 measurement. The
 * route items feed the DV-8 DEFP export, and the resulting diagnosis-parameter batch decides which
 * items enter the diagnostic route, while the export's spectra and signals become sample records.
 * The measure route keeps every route item and the diagnostic route only the bound ones, both
 * sorted by point, channel and id. Tag addresses and device paths are derived the same way for
 * both routes, and frequency type and direction are stored through DiagnosticSampleMetadataStore
 * as each sample record is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Собирает полный ДВ-8-плоский fixture из одного .dat1-рейса + рассчитанного ДЕФП.
/// Ничего не пишет в БД; результат передают в <see cref="DiagnosticLegacyDiagnosticsFixtureDryRunService"/>
/// (dry-run) или импортируют вручную.
/// </summary>
public static class DiagnosticLegacyDv8FixtureImportPlanBuilder
{
    public static DiagnosticLegacyDv8FixtureImportPlan Build(
        DiagnosticLegacyDat1MeasurementExport measurementExport,
        int uid = 8,
        int diagnosticRouteId = 7001,
        int? measureRouteId = null,
        bool includeVelocities = true,
        double? rpm = null,
        double? fo = null)
    {
        ArgumentNullException.ThrowIfNull(measurementExport);
        // Without an explicit measure route id the measure route reuses the diagnostic route id,
        // so with the defaults both are 7001.
        var effectiveMeasureRouteId = measureRouteId ?? diagnosticRouteId;
        var routeItems = measurementExport.RouteIndex.RouteItems;

        // The parameter batch is built before the route fixture because BuildRouteFixture reads
        // its bindings to choose diagnostic route items; rpm falls back to 994.18 when not given.
        var parameters = LegacyDiesDiagnosisParameterImporter.BuildBatch(
            DiagnosticLegacyDv8DefpExportBuilder.Build(new DiagnosticLegacyDv8DefpExportOptions(
                Uid: uid,
                DiagnosticRouteId: diagnosticRouteId,
                Rpm: rpm ?? 994.18,
                Fo: fo,
                RouteItems: routeItems,
                IncludeSupportVelocities: includeVelocities)));
        var routeFixture = BuildRouteFixture(uid, diagnosticRouteId, effectiveMeasureRouteId, routeItems, parameters, measurementExport.SourceName);
        // Materialized so the plan holds a fixed array instead of a lazy sequence that would rerun
        // BuildSamplesRecord, and its metadata store and DateTimeOffset.Now calls, on every
        // enumeration.
        var samples = BuildMeasurementSamples(uid, measurementExport.Input).ToArray();

        return new DiagnosticLegacyDv8FixtureImportPlan(
            routeFixture,
            parameters,
            samples,
            measurementExport.Summary,
            $"dv8-dat1-fixture: {measurementExport.SourceName}");
    }

    private static DiagnosticRouteFixtureImportBatch BuildRouteFixture(
        int uid,
        int diagnosticRouteId,
        int measureRouteId,
        IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem> routeItems,
        DiagnosisParameterImportBatch parameters,
        string sourceName)
    {
        // Every route item becomes a measure route item, ordered by point number, then channel,
        // then route item id, so the output order does not depend on the export's order.
        var orderedRouteItems = routeItems
            .OrderBy(x => x.PtNo)
            .ThenBy(x => x.ChannelNo)
            .ThenBy(x => x.RouteItemId)
            .Select(x => new MeasureRouteItemRecord(
                id: x.RouteItemId,
                tagAddr: BuildTagAddr(uid, x.ChannelNo, x.TagAddr),
                devicePath: BuildDevicePath(x)))
            .ToArray();

        // Only bindings that carry a route item id count, and the set collapses several parameters
        // bound to the same item into one entry.
        var boundRouteItemIds = parameters.Bindings
            .Where(static x => x.RouteItemId.HasValue)
            .Select(static x => x.RouteItemId!.Value)
            .ToHashSet();
        // Unbound items are left out of the diagnostic route but stay in the measure route; the
        // ordering matches the measure route's.
        var diagnosticRouteItems = routeItems
            .Where(x => boundRouteItemIds.Contains(x.RouteItemId))
            .OrderBy(x => x.PtNo)
            .ThenBy(x => x.ChannelNo)
            .ThenBy(x => x.RouteItemId)
            .Select(x => new DiagnosisRouteItemRecord(
                id: x.RouteItemId,
                tagAddr: BuildTagAddr(uid, x.ChannelNo, x.TagAddr),
                devicePath: BuildDevicePath(x)))
            .ToArray();

        var measureRoute = new MeasureRouteRecord(
            Id: measureRouteId,
            Uid: uid,
            RouteTypeId: 0,
            Items: orderedRouteItems);

        // The diagnostic route references the measure route both by id and by embedding the same
        // record, with no device assigned.
        var diagnosticRoute = new DiagnosticRouteRecord(
            Id: diagnosticRouteId,
            Uid: uid,
            MeasureRouteId: measureRouteId,
            DeviceId: null,
            Name: $"ДВ-8 legacy test route #{diagnosticRouteId}",
            Items: diagnosticRouteItems,
            MeasureRoute: measureRoute);

        return new DiagnosticRouteFixtureImportBatch(uid, diagnosticRoute, measureRoute, $"dv8-dat1-route-fixture: {sourceName}");
    }

    private static IEnumerable<MeasurementSamplesRecord> BuildMeasurementSamples(
        int uid,
        DiagnosticLegacyDryRunInput input)
    {
        // Spectra are yielded before signals, and a null list is treated as empty.
        foreach (var spectrum in input.Spectra ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
        {
            yield return BuildSamplesRecord(uid, spectrum, AcsType.Spectrum);
        }

        foreach (var signal in input.Signals ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
        {
            yield return BuildSamplesRecord(uid, signal, AcsType.Signal);
        }
    }

    private static MeasurementSamplesRecord BuildSamplesRecord(
        int uid,
        DiagnosticLegacyDryRunSamplesInput samples,
        AcsType acsType)
    {
        // A missing timestamp becomes the current time at build, a missing duration zero;
        // FilterFreq is clamped to at least 0 and AvgCount to at least 1 (AvgCount 0 becomes 1); a
        // blank spectrum variant becomes "Undefined". The device channel mirrors the unit channel.
        var record = new MeasurementSamplesRecord(
            Id: 0,
            MeasurementId: 0,
            UnitId: uid,
            UnitChannelNo: samples.ChannelNo,
            DeviceId: 0,
            DeviceChannelNo: samples.ChannelNo,
            UsedDeviceProfileId: 0,
            DeviceOrUnitKey: 0,
            Ts: samples.Ts ?? DateTimeOffset.Now,
            Duration: samples.Duration ?? TimeSpan.Zero,
            AcsType: acsType,
            AcsMode: ParseAcsModeOrDefault(samples.AcsMode, acsType, AcsMode.Ordinary),
            AcsId: samples.AcsId,
            UpperFreq: samples.UpperFreq,
            FilterFreq: Math.Max(0, samples.FilterFreq),
            AvgCount: Math.Max(1, samples.AvgCount),
            SpectrumVariant: NormalizeString(samples.SpectrumVariant) ?? "Undefined",
            Samples: samples.Samples);

        // Frequency type and direction are kept beside the record rather than in it; blank text
        // gives null, unknown text throws from ParseNullableEnum.
        DiagnosticSampleMetadataStore.Set(
            record,
            ParseNullableEnum<AcsFreqType>(samples.FrequencyType),
            ParseNullableEnum<Direction>(samples.Direction));

        return record;
    }

    private static string BuildTagAddr(int uid, int channelNo, string? tagAddr)
    {
        var normalized = NormalizeString(tagAddr);
        if (normalized is null)
        {
            // Blank tag addresses get a synthesized one, e.g. uid 8, channel 3 gives "Unit 8 Ch
            // 3".
            return $"Unit {uid} Ch {channelNo}";
        }

        // DV-8 !Rt stores verbose route item text in TAG_ADDR.  Keep it, but make sure the same
        // string still resolves to the current unit/current plain .dat1 channel.
        if (RouteItemCanResolveChannel(normalized, uid))
        {
            return normalized;
        }

        // Text that does not resolve keeps its content behind a resolvable prefix, e.g. "Unit 8 Ch
        // 3; " followed by the original text.
        return $"Unit {uid} Ch {channelNo}; {normalized}";
    }

    private static bool RouteItemCanResolveChannel(string tagAddr, int uid)
    {
        // A throwaway record with id 0 exists only to reuse its TryGetUnitChannelKey parsing for
        // this uid.
        var probe = new MeasureRouteItemRecord(0, tagAddr, null, null);
        return probe.TryGetUnitChannelKey(uid, out _);
    }

    private static string BuildDevicePath(DiagnosticLegacyDat1MeasurementRouteItem item)
    {
        // Null name parts become empty segments under string interpolation, leaving consecutive
        // slashes in the path.
        return $"legacy-dies/dat1/{item.UnitId}/pt-{item.PtNo}/{item.TypeName}/{item.ModeName}/{item.DirectionName}/{item.UnitsName}/{item.LowHighName}/{item.UpperFreq}";
    }

    private static AcsMode ParseAcsModeOrDefault(string? value, AcsType acsType, AcsMode defaultValue)
    {
        var normalized = NormalizeString(value);
        if (normalized is null)
        {
            return defaultValue;
        }

        if (acsType == AcsType.Signal)
        {
            // For signals, "Signal" and "SigImpulse" in any case map to the impulse mode before
            // general enum parsing.
            if (normalized.Equals("Signal", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("SigImpulse", StringComparison.OrdinalIgnoreCase))
            {
                return AcsMode.SigImpluse;
            }
        }

        // Non-blank text that matches no AcsMode throws inside ParseNullableEnum, so the default
        // here applies only to blank input handled above.
        return ParseNullableEnum<AcsMode>(normalized) ?? defaultValue;
    }

    private static TEnum? ParseNullableEnum<TEnum>(string? value) where TEnum : struct, Enum
    {
        var normalized = NormalizeString(value);
        if (normalized is null)
        {
            return null;
        }

        // Matching ignores case, and numeric text is also accepted by Enum.TryParse.
        if (!Enum.TryParse<TEnum>(normalized, ignoreCase: true, out var parsed))
        {
            // The message quotes the original, untrimmed value.
            throw new InvalidOperationException($"Неизвестное значение {typeof(TEnum).Name}: '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns trimmed text, or null for null, empty or whitespace-only input, so callers test one
    /// case for absence.
    /// </summary>
    private static string? NormalizeString(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
