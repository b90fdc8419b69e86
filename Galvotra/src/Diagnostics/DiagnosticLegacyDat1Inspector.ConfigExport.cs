/*
 * Turns what was parsed from a legacy .dat1 binary into summaries, a legacy parameter export, text
 * classifications and operator recommendations, and also decodes one CAcsMode record from raw
 * bytes. BuildSummary condenses strings, class markers, CAcsMode records and acoustic candidates
 * into a DiagnosticLegacyDat1Summary, which BuildFormatHint and BuildRecommendations then read. On
 * the config-export path, BuildLegacyExport maps diagnostic parameters into DTOs and route
 * bindings. BuildConfigSummary needs that export already built, because it reports its parameter
 * and binding counts, and BuildConfigExportRecommendations reads the resulting summary. The
 * helpers are stateless except for the shared KnownMarkerNames list consulted during text
 * classification.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyDat1Inspector
{
    /// <summary>
    /// Builds a parameter from a CAcsMode route item when no CRDiagParam body is parsed. "Signal"
    /// maps to SignalRms and scheme 12, and "Scalar" maps to Scalar and scheme 11. Any other type
    /// name, including null-like cases, falls to SpectrumRms and scheme 2 (Rms). The point number
    /// is the FulcrumNo.
    /// </summary>
    private static DiagnosticLegacyDat1ConfigDiagnosticParameter BuildSyntheticDiagnosticParameter(
        int id,
        long offset,
        long endOffset,
        string typeName,
        int ptNo,
        string channelId,
        string problem) =>
        new(
            Offset: offset,
            EndOffset: endOffset,
            Id: id,
            Guid: string.Empty,
            Name: $"dat1-synthetic-{id.ToString(CultureInfo.InvariantCulture)}",
            TargetEntryNo: 0,
            UserCreated: false,
            ManualInput: false,
            HiLimitScript: null,
            LoLimitScript: null,
            DPSetScript: null,
            MainDPScript: null,
            Algorithm: typeName switch
            {
                "Scalar" => "Scalar",
                "Signal" => "SignalRms",
                _ => "SpectrumRms"
            },
            LeftBoundScript: null,
            RightBoundScript: null,
            GearMeshFrequencyScript: null,
            ProcFlags: 0,
            ProcScheme: typeName switch
            {
                "Signal" => 12,
                "Scalar" => 11,
                _ => 2
            },
            Model: 0,
            PolynomialPower: 0,
            ChannelId: channelId,
            FulcrumNo: ptNo,
            IsPlausible: true,
            Problem: problem);

    /// <summary>
    /// Produces the import-ready export: one parameter DTO per named diagnostic parameter, plus
    /// route bindings only when a route id was supplied in options.
    /// </summary>
    private static LegacyDiesDiagnosisParameterExport BuildLegacyExport(
        DiagnosticLegacyDat1Inspection inspection,
        IReadOnlyList<DiagnosticLegacyDat1ConfigDiagnosticParameter> diagnosticParameters,
        DiagnosticLegacyDat1ConfigExportOptions options)
    {
        // The uid is chosen in order: the explicit option, then the trailing number of the
        // probable unit id, then 0. For example "unit-042" gives 42, while "U0" gives 0 only
        // through the final fallback, because TryExtractTrailingNumber rejects zero.
        var uid = options.Uid ?? TryExtractTrailingNumber(inspection.Summary.ProbableUnitId) ?? 0;

        // Parameters with a blank name are dropped. The rest keep their Id, copy ChannelId into
        // both the processor and SourceTagAddr, and use FulcrumNo as SortOrder, or 0 when it is
        // null. DiagnosticRouteId is copied even when it is null.
        var parameters = diagnosticParameters
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new LegacyDiesDiagnosisParameterDto(
                Id: x.Id,
                Name: x.Name,
                FulcrumNo: x.FulcrumNo,
                TargetNo: x.TargetEntryNo,
                Processor: new LegacyDiesProcessorDto(
                    Name: x.Name,
                    ChannelId: x.ChannelId,
                    TargetEntryNo: x.TargetEntryNo,
                    UserCreated: x.UserCreated,
                    ManualInput: x.ManualInput,
                    HiLimitScript: x.HiLimitScript,
                    LoLimitScript: x.LoLimitScript,
                    DPSetScript: x.DPSetScript,
                    MainDPScript: x.MainDPScript,
                    Algorithm: x.Algorithm,
                    LeftBoundScript: x.LeftBoundScript,
                    RightBoundScript: x.RightBoundScript,
                    GearMeshFrequencyScript: x.GearMeshFrequencyScript,
                    ProcFlags: x.ProcFlags,
                    ProcScheme: x.ProcScheme,
                    Model: x.Model,
                    PolynomialPower: x.PolynomialPower),
                DiagnosticRouteId: options.DiagnosticRouteId,
                SourceTagAddr: x.ChannelId,
                SortOrder: x.FulcrumNo ?? 0))
            .ToArray();

        // With no route id the bindings array is empty rather than null. Otherwise there is
        // exactly one binding per exported parameter, so the two counts match, and the
        // binding-less recommendation depends on this.
        var bindings = options.DiagnosticRouteId is not { } routeId
            ? Array.Empty<LegacyDiesDiagnosisRouteBindingDto>()
            : parameters
                .Select(x => new LegacyDiesDiagnosisRouteBindingDto(
                    DiagnosisParameterId: x.Id,
                    DiagnosticRouteId: routeId,
                    SourceTagAddr: x.SourceTagAddr,
                    SortOrder: x.SortOrder))
                .ToArray();

        return new LegacyDiesDiagnosisParameterExport(
            Uid: uid,
            Parameters: parameters,
            Bindings: bindings,
            Source: "dat1-config-export");
    }

    /// <summary>
    /// Must be called after BuildLegacyExport, since the export's parameter and binding counts are
    /// part of the summary.
    /// </summary>
    private static DiagnosticLegacyDat1ConfigSummary BuildConfigSummary(
        DiagnosticLegacyDat1Inspection inspection,
        IReadOnlyList<DiagnosticLegacyDat1ConfigTextHit> textHits,
        IReadOnlyList<DiagnosticLegacyDat1ConfigMarkerWindow> markerWindows,
        IReadOnlyList<DiagnosticLegacyDat1ConfigUnitCandidate> unitCandidates,
        IReadOnlyList<DiagnosticLegacyDat1ConfigDiagnosticParameter> diagnosticParameters,
        LegacyDiesDiagnosisParameterExport legacyExport)
    {
        // Counts come from the first marker entry with the exact name; MarkerCount returns 0 when
        // the name is absent.
        var cElementCount = MarkerCount(inspection.ClassMarkers, "CElement");
        var cAcsModeCount = MarkerCount(inspection.ClassMarkers, "CAcsMode");
        var cRDiagParamCount = MarkerCount(inspection.ClassMarkers, "CRDiagParam");
        // The state count adds the CRDiagState and CRDiagStateScope markers together, so either
        // one alone makes it non-zero.
        var cRDiagStateCount = MarkerCount(inspection.ClassMarkers, "CRDiagState") + MarkerCount(inspection.ClassMarkers, "CRDiagStateScope");

        // Diagnostic markers are reported when any evidence is present: parameter or state
        // markers, parsed parameters, or text hits that ClassifyConfigText labelled "diagnostic"
        // or "defect". The binding count tolerates a null Bindings list by using 0.
        return new DiagnosticLegacyDat1ConfigSummary(
            LooksLikeDat1: inspection.LooksLikeDat1,
            HasConfigurationMarkers: inspection.Summary.HasConfigurationMarkers,
            HasDiagnosticMarkers: cRDiagParamCount > 0 || cRDiagStateCount > 0 || diagnosticParameters.Count > 0 || textHits.Any(x => x.Kind is "diagnostic" or "defect"),
            StringHitCount: inspection.Summary.StringHitCount,
            DistinctStringCount: inspection.Summary.DistinctStringCount,
            ClassMarkerCount: inspection.Summary.ClassMarkerCount,
            ElementMarkerCount: cElementCount,
            AcsModeMarkerCount: cAcsModeCount,
            DiagnosticParameterMarkerCount: cRDiagParamCount,
            DiagnosticStateMarkerCount: cRDiagStateCount,
            DiagnosticTextCount: textHits.Count(x => x.Kind == "diagnostic"),
            DefectTextCount: textHits.Count(x => x.Kind == "defect"),
            RouteTextCount: textHits.Count(x => x.Kind == "route"),
            ScriptTextCount: textHits.Count(x => x.Kind == "script"),
            MarkerWindowCount: markerWindows.Count,
            ParsedUnitCandidateCount: unitCandidates.Count,
            ParsedDiagnosticParameterCount: diagnosticParameters.Count,
            LegacyExportParameterCount: legacyExport.Parameters.Count,
            LegacyExportBindingCount: legacyExport.Bindings?.Count ?? 0,
            ProbableUnitId: inspection.Summary.ProbableUnitId,
            ProbableUnitName: inspection.Summary.ProbableUnitName,
            EarliestMeasurementTime: inspection.Summary.EarliestMeasurementTime,
            LatestMeasurementTime: inspection.Summary.LatestMeasurementTime);
    }

    /// <summary>
    /// Yields exactly one message from the first if/else chain, which depends on parsed-parameter
    /// and marker counts, then up to three conditional hints, and always a closing next-step line,
    /// so at least two messages come out.
    /// </summary>
    private static IEnumerable<string> BuildConfigExportRecommendations(DiagnosticLegacyDat1ConfigSummary summary)
    {
        // Parsed parameters together with CRDiagParam markers are treated as real parsed bodies.
        // Parsed parameters without markers are described as synthetic ones built from CAcsMode
        // items.
        if (summary.ParsedDiagnosticParameterCount > 0 && summary.DiagnosticParameterMarkerCount > 0)
        {
            yield return $"Распарсены CRDiagParam-записи ({summary.ParsedDiagnosticParameterCount}); поле legacyExport можно использовать как замену legacy-export.json для импортера/diagnose-file.";
        }
        else if (summary.ParsedDiagnosticParameterCount > 0)
        {
            yield return $"CRDiagParam-записи в .dat1 не найдены; построены синтетические параметры/привязки по CAcsMode route items ({summary.ParsedDiagnosticParameterCount}). Это временная замена legacy-export.json для link/diagnose-file.";
        }
        else if (summary.DiagnosticParameterMarkerCount > 0)
        {
            // This branch means markers were seen but no parameter came out of parsing.
            yield return "Найдены CRDiagParam-маркеры, но тело не распарсено; проверьте версию CArchive и порядок Serialize() в старом ДИЭС.";
        }
        else
        {
            yield return "CRDiagParam-маркеры пока не найдены в распознанном CString-индексе; используйте textHits/markerWindows для уточнения формата конфигурационной секции.";
        }

        // Happens when parameters were exported but no route id was given, because
        // BuildLegacyExport then leaves bindings empty.
        if (summary.LegacyExportParameterCount > 0 && summary.LegacyExportBindingCount == 0)
        {
            yield return "legacyExport построен без bindings; для автоматической связки с route-map передайте --route или заполните DiagnosticRouteId позже.";
        }

        if (summary.DiagnosticTextCount > 0 || summary.DefectTextCount > 0)
        {
            yield return "Найдены диагностические/дефектные строки; их можно использовать для сверки классификатора дефектов и технического заключения.";
        }

        if (summary.AcsModeMarkerCount > 0)
        {
            yield return "CAcsMode-маркеры найдены; измерительные route items следует связывать через route-map из export-dies-dat1-measurements.";
        }

        // Always emitted last, whatever the counts.
        yield return "Следующий шаг — прогнать link-dies-dat1-measurements на legacyExport из config export и route-map измерений.";
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive. If the list holds several entries with the
    /// same name, only the first one's Count is used.
    /// </summary>
    private static int MarkerCount(IReadOnlyList<DiagnosticLegacyDat1ClassMarker> markers, string name) =>
        markers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal))?.Count ?? 0;

    /// <summary>
    /// Returns the first matching label in a fixed priority order: class-marker, diagnostic,
    /// defect, route, script, unit, measurement, or null. A string that contains both "диаг" and
    /// "дефект" is therefore labelled "diagnostic". Blank text yields null.
    /// </summary>
    private static string? ClassifyConfigText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Exact, case-sensitive match against KnownMarkerNames, checked on the unlowered text
        // before any keyword test.
        if (KnownMarkerNames.Contains(text, StringComparer.Ordinal)) return "class-marker";

        // The lowercased copy feeds the keyword groups, although ContainsAny compares ignoring
        // case in any case.
        var lower = text.ToLowerInvariant();

        if (ContainsAny(lower,
                "диаг",
                "diagn",
                "состояни",
                "предупреж",
                "опас",
                "авар"))
        {
            return "diagnostic";
        }

        if (ContainsAny(lower,
                "дефект",
                "defect",
                "bearing",
                "износ",
                "дисбаланс",
                "расцентров",
                "подшип",
                "редукт",
                "муфт",
                "лопат",
                "зуб",
                "ротор",
                "ремн"))
        {
            return "defect";
        }

        if (ContainsAny(lower,
                "маршрут",
                "route",
                "point",
                "режим",
                "mode",
                "точк",
                "опор",
                "направ"))
        {
            return "route";
        }

        // Script fragments are searched in the original text. Matching is still case-insensitive
        // through ContainsAny, so "hilimit" also counts.
        if (ContainsAny(text,
                "get_",
                "return",
                "Math.",
                "Fоп",
                "Fзуб",
                "Fск",
                "HiLimit",
                "LoLimit",
                "DPSet"))
        {
            return "script";
        }

        // Threshold and limit words are also classed as script, but only after the higher-priority
        // groups have failed to match.
        if (ContainsAny(lower,
                "порог",
                "limit",
                "устав",
                "границ"))
        {
            return "script";
        }

        // Unit detection runs after the keyword groups, so a unit name that contains, say, "route"
        // gets the label "route".
        if (IsProbableUnitName(text) || IsProbableUnitId(text)) return "unit";

        // These short stems, for example "сп", match broadly. They are tested last so they only
        // label text nothing else claimed.
        if (ContainsAny(lower,
                "сп",
                "скз",
                "огиб",
                "вибр"))
        {
            return "measurement";
        }

        return null;
    }

    /// <summary>
    /// Returns true at the first needle found anywhere in text, using ordinal case-insensitive
    /// comparison. An empty needle list yields false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
    {
        foreach (var value in values)
        {
            if (text.Contains(value, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Collapses null, empty or whitespace-only input to null and trims everything else.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();

    /// <summary>
    /// Finds the last run of digits in the string and parses it. For "Unit-12a", end stops at '2'
    /// (index 6) and start stops at '-' (index 4), so "12" is parsed and 12 is returned. Strings
    /// with no digits, a zero, or a run too large for int yield null.
    /// </summary>
    private static int? TryExtractTrailingNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        int end = value.Length - 1;
        while (end >= 0 && !char.IsDigit(value[end])) end--;
        if (end < 0) return null;

        int start = end;
        while (start >= 0 && char.IsDigit(value[start])) start--;

        // The range start+1..end+1 is exactly the digit run, because start stopped one before it
        // and end points at its last digit.
        return int.TryParse(value[(start + 1)..(end + 1)], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : null;
    }

    /// <summary>
    /// Hyphens and underscores become spaces, and the tokens are scanned left to right; the first
    /// match wins. For "pump_pt-7" the tokens are "pump", "pt" and "7", which gives 7. "pt12" and
    /// "оп3" give 12 and 3 through the prefix checks.
    /// </summary>
    private static int? TryExtractPointNo(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var normalized = value.Replace('-', ' ').Replace('_', ' ');
        var tokens = normalized.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];

            if (token.Equals("pt", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("point", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("точка", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("оп", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("опора", StringComparison.OrdinalIgnoreCase))
            {
                // The keyword counts only when the next token is a positive integer. Otherwise the
                // loop falls through to the prefix checks, which fail for bare "pt", "оп" or
                // "опора" because their suffixes are not numbers.
                if (i + 1 < tokens.Length && int.TryParse(tokens[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var next) && next > 0)
                {
                    return next;
                }
            }

            if (token.StartsWith("pt", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(token[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var suffix) &&
                suffix > 0)
            {
                return suffix;
            }

            if (token.StartsWith("оп", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(token[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ruOpSuffix) &&
                ruOpSuffix > 0)
            {
                return ruOpSuffix;
            }
        }

        return null;
    }

    /// <summary>
    /// Times, the unit id from CAcsMode records and the per-type counts use only plausible records
    /// and candidates. The raw totals are reported alongside so the two can be compared.
    /// </summary>
    private static DiagnosticLegacyDat1Summary BuildSummary(
        IReadOnlyList<DiagnosticLegacyDat1StringHit> strings,
        IReadOnlyList<DiagnosticLegacyDat1ClassMarker> classMarkers,
        IReadOnlyList<DiagnosticLegacyDat1AcsModeRecord> acsModes,
        IReadOnlyList<DiagnosticLegacyDat1AcousticCandidate> acousticCandidates)
    {
        var plausibleAcsModes = acsModes.Where(x => x.IsPlausible).ToArray();
        var plausibleAcoustics = acousticCandidates.Where(x => x.IsPlausible).ToArray();

        // Candidates without a measurement time are dropped by OfType, and the rest are sorted
        // ascending, so the first and last are the earliest and latest.
        var measurementTimes = plausibleAcoustics
            .Select(x => x.MeasurementTime)
            .OfType<DateTimeOffset>()
            .OrderBy(x => x)
            .ToArray();

        // The first plausible CAcsMode with a non-blank UnitId wins. Only when there is none is
        // the first string accepted by IsProbableUnitId used.
        var probableUnitId = plausibleAcsModes.Select(x => x.UnitId).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                             ?? strings.Select(x => x.Text).FirstOrDefault(IsProbableUnitId);

        var probableUnitName = strings.Select(x => x.Text).FirstOrDefault(IsProbableUnitName);
        // Case-insensitive substring test for three word stems across every string hit.
        var hasDiagnosticText = strings.Any(x => x.Text.Contains("дефект", StringComparison.OrdinalIgnoreCase)
                                                 || x.Text.Contains("диаг", StringComparison.OrdinalIgnoreCase)
                                                 || x.Text.Contains("вибрац", StringComparison.OrdinalIgnoreCase));

        // Type codes 1, 2 and 3 among plausible acoustics are counted as spectrum, signal and
        // scalar candidates.
        return new DiagnosticLegacyDat1Summary(
            StringHitCount: strings.Count,
            DistinctStringCount: strings.Select(x => x.Text).Distinct(StringComparer.Ordinal).Count(),
            ClassMarkerCount: classMarkers.Sum(x => x.Count),
            AcsModeCount: acsModes.Count,
            PlausibleAcsModeCount: plausibleAcsModes.Length,
            AcousticCandidateCount: acousticCandidates.Count,
            PlausibleAcousticCandidateCount: plausibleAcoustics.Length,
            SpectrumCandidateCount: plausibleAcoustics.Count(x => x.Type == 1),
            SignalCandidateCount: plausibleAcoustics.Count(x => x.Type == 2),
            ScalarCandidateCount: plausibleAcoustics.Count(x => x.Type == 3),
            ProbableUnitId: probableUnitId,
            ProbableUnitName: probableUnitName,
            EarliestMeasurementTime: measurementTimes.FirstOrDefault() is var first && first != default ? first.ToString("O") : null,
            LatestMeasurementTime: measurementTimes.LastOrDefault() is var last && last != default ? last.ToString("O") : null,
            HasConfigurationMarkers: classMarkers.Any(x => x.Name == "CElement") || classMarkers.Any(x => x.Name == "CSchemePict") || plausibleAcsModes.Length > 0,
            HasMeasurementCandidates: plausibleAcoustics.Length > 0,
            HasDiagnosticText: hasDiagnosticText);
    }

    /// <summary>
    /// Chooses one of four fixed labels from the two flags, preferring the combined one when both
    /// are set.
    /// </summary>
    private static string BuildFormatHint(DiagnosticLegacyDat1Summary summary)
    {
        if (summary.HasConfigurationMarkers && summary.HasMeasurementCandidates) return "MFC CArchive .dat1: configuration + selected acoustics";
        if (summary.HasConfigurationMarkers) return "MFC CArchive .dat1: configuration";
        if (summary.HasMeasurementCandidates) return "MFC CArchive acoustics fragment";
        return "Unknown binary";
    }

    /// <summary>
    /// Each condition is tested independently. The acoustic hint and the zero-candidate warning are
    /// mutually exclusive because both read the same plausible count, and the reference-result
    /// reminder is always added.
    /// </summary>
    private static IEnumerable<string> BuildRecommendations(DiagnosticLegacyDat1Summary summary)
    {
        if (summary.HasConfigurationMarkers)
        {
            yield return "Файл содержит признаки конфигурации старого ДИЭС; следующий шаг — парсер CElement/CUnit и CRDiagParam по Serialize() старого кода.";
        }

        if (summary.HasMeasurementCandidates)
        {
            yield return "Файл содержит выбранные акустические измерения; следующий шаг — распаковка PackedData по CAcsMode/CAcoustic и old DIES Acoustic.Unpack().";
        }

        if (summary.PlausibleAcousticCandidateCount == 0)
        {
            yield return "Акустические данные не распознаны как готовые CAcoustic-кандидаты; проверьте, что экспорт был выполнен как конфигурация+акустика, или передайте отдельный .acs.";
        }

        if (summary.HasDiagnosticText)
        {
            yield return "В строках есть диагностические/дефектные описания; их надо использовать для сверки групп дефектов и технического заключения.";
        }

        yield return "Для строгого сравнения всё равно нужен эталонный результат старого ДИЭС: отчет/Diagnoses/DParams/DStates на дату измерений.";
    }

    /// <summary>
    /// Reads a CAcsMode record at offset in a fixed field order, advancing i by each field's width.
    /// Any read past the data makes it return false with record null. The layout is class name,
    /// unit id, 31 bytes of fixed-width fields, then a trailing string.
    /// </summary>
    private static bool TryReadAcsMode(byte[] data, int offset, int maxStringLength, out DiagnosticLegacyDat1AcsModeRecord? record)
    {
        record = null;

        // Each TryReadMfcCString call moves i to just past the string it read, which chains the
        // sequential parse. The class name must be exactly "CAcsMode".
        if (!TryReadMfcCString(data, offset, maxStringLength, out var className, out _, out var i) || className != "CAcsMode") return false;
        if (!TryReadMfcCString(data, i, maxStringLength, out var unitId, out _, out i)) return false;

        // Fixed-width reads do not advance i themselves, so every manual increment must match the
        // field size, or all later fields will be misaligned.
        if (!TryReadInt16(data, i, out var ptNoShort)) return false;
        i += 2;
        int ptNo = ptNoShort;

        if (!TryReadInt32(data, i, out var enabledRaw)) return false;
        i += 4;

        if (!TryReadByte(data, i, out var typeByteValue)) return false;
        i++;
        var typeByte = typeByteValue;

        if (!TryReadByte(data, i, out var modeByteValue)) return false;
        i++;
        var modeByte = modeByteValue;

        if (!TryReadByte(data, i, out var directionByteValue)) return false;
        i++;
        var directionByte = directionByteValue;

        if (!TryReadByte(data, i, out var unitByteValue)) return false;
        i++;
        var unitByte = unitByteValue;

        if (!TryReadByte(data, i, out var scaleByteValue)) return false;
        i++;
        var scaleByte = scaleByteValue;

        if (!TryReadByte(data, i, out var inputByteValue)) return false;
        i++;
        var inputByte = inputByteValue;

        if (!TryReadInt16(data, i, out var devTypeRaw)) return false;
        i += 2;
        var devType = devTypeRaw;

        if (!TryReadInt32(data, i, out var size)) return false;
        i += 4;

        if (!TryReadInt32(data, i, out var upperFreqHz)) return false;
        i += 4;

        if (!TryReadFloat32(data, i, out var fmax)) return false;
        i += 4;

        if (!TryReadInt16(data, i, out var numAvgRaw)) return false;
        i += 2;
        int numAvg = numAvgRaw;

        if (!TryReadInt16(data, i, out var typeParamRaw)) return false;
        i += 2;
        var typeParam = typeParamRaw;

        if (!TryReadByte(data, i, out var opTypeByte)) return false;
        i++;

        if (!TryReadMfcCString(data, i, maxStringLength, out var opTypeStr, out _, out i)) return false;

        // Range checks do not reject the record; they collect messages instead. For example ptNo
        // -1 with type 0 gives "ptNo=-1; type=0". Direction, units, scale, input, device type and
        // the float field are not range-checked.
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(unitId)) problems.Add("empty unitId");
        if (ptNo is < 0 or > 100000) problems.Add($"ptNo={ptNo}");
        if (enabledRaw is not 0 and not 1) problems.Add($"enabled={enabledRaw}");
        if (typeByte is < 1 or > 3) problems.Add($"type={typeByte}");
        if (modeByte > 64) problems.Add($"mode={modeByte}");
        if (size is < 0 or > 10_000_000) problems.Add($"size={size}");
        if (upperFreqHz is < 0 or > 10_000_000) problems.Add($"upperFreq={upperFreqHz}");
        if (numAvg is < 0 or > 1_000_000) problems.Add($"numAvg={numAvg}");

        var isPlausible = problems.Count == 0;

        // EndOffset is the position after the trailing string, so a caller can resume scanning
        // there. The last three raw values are stored as Synch, GainCode and Comment.
        record = new DiagnosticLegacyDat1AcsModeRecord(
            Offset: offset,
            EndOffset: i,
            UnitId: unitId,
            PtNo: ptNo,
            Enabled: enabledRaw != 0,
            Type: typeByte,
            TypeName: TypeName(typeByte),
            Mode: modeByte,
            ModeName: ModeName(modeByte),
            Direction: directionByteValue,
            DirectionName: DirectionName(directionByteValue),
            Units: unitByte,
            UnitsName: UnitsName(unitByte),
            Scale: scaleByte,
            ScaleName: ScaleName(scaleByte),
            Input: inputByte,
            InputName: InputName(inputByte),
            DevType: devType,
            DevTypeName: DevTypeName(devType),
            Size: size,
            UpperFreq: upperFreqHz,
            FilterFreq: fmax,
            NumAvg: numAvg,
            Synch: typeParam,
            GainCode: opTypeByte,
            Comment: opTypeStr,
            IsPlausible: isPlausible,
            Problem: problems.Count == 0 ? null : string.Join("; ", problems));
        // Returns true for every fully read record, including implausible ones, so callers must
        // check IsPlausible.
        return true;
    }
}
