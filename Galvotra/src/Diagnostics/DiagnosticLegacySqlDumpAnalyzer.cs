/*
 * Builds a read-only report from a legacy PostgreSQL text dump, which may be gzip-compressed.
 * LegacyPostgresCopyDump parses the whole dump, and each needed table is mapped into a private row
 * record. Analyze picks a unit filter and one diagnosis, then narrows diagnosis parameters and
 * states by that diagnosis id, and route items and acoustic records by unit. Reference tables and
 * table counts are reported whole. The public name helpers turn integer codes into labels for the
 * report. Every method is static and keeps no state between calls.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Galvotra.Diagnostics;

/// <summary>
/// Useful summary of a legacy diagnostic SQL dump. It does not restore rows into NpgSql26;
/// it only extracts the DIESDB metadata needed to inspect the legacy Galvotra configuration.
/// </summary>
public static class DiagnosticLegacySqlDumpAnalyzer
{
    /// <summary>
    /// Chooses gzip decompression only from a ".gz" extension, compared case-insensitively; the
    /// file content is not sniffed. Caller options keep their own SourcePath, and the path is
    /// filled in only when SourcePath is null.
    /// </summary>
    public static DiagnosticLegacySqlDumpReport AnalyzeFile(string path, DiagnosticLegacySqlDumpAnalyzeOptions? options = null)
    {
        // Rejects a null, empty or whitespace-only path with an exception before touching the file
        // system.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var file = File.OpenRead(path);
        Stream stream = file;

        if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            // leaveOpen is true so that disposing the gzip wrapper does not close the file; the
            // file is closed by its own using declaration.
            stream = new GZipStream(file, CompressionMode.Decompress, leaveOpen: true);
        }

        // Disposes the gzip wrapper when there is one. Without gzip this is the same object as the
        // file, and disposing a stream twice is allowed.
        using var _ = stream;
        // StreamReader built from a stream defaults to UTF-8 and switches encoding if a byte order
        // mark is present.
        using var reader = new StreamReader(stream);

        // The with expression produces a copy, so the caller's options instance is left unchanged.
        var effectiveOptions = options is null
            ? new DiagnosticLegacySqlDumpAnalyzeOptions(SourcePath: path)
            : options with { SourcePath = options.SourcePath ?? path };

        return Analyze(reader, effectiveOptions);
    }

    /// <summary>
    /// Parses the entire dump into memory before any filtering, so memory use grows with the whole
    /// dump and not with the selected unit.
    /// </summary>
    public static DiagnosticLegacySqlDumpReport Analyze(TextReader reader, DiagnosticLegacySqlDumpAnalyzeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Null options mean no unit filter, no requested diagnosis and the option defaults.
        options ??= new DiagnosticLegacySqlDumpAnalyzeOptions();

        var dump = LegacyPostgresCopyDump.Read(reader);

        // Wraps the dump's per-table counts in a read-only view so the report cannot change them.
        var tableCounts = new ReadOnlyDictionary<string, int>(dump.TableCounts);
        var warnings = new List<string>();

        // Each table is materialised to an array because the lists are enumerated many times
        // below, for example once per unit inside the unit summaries.
        var units = dump.Rows("units").Select(UnitRow.From).ToArray();
        var diagnoses = dump.Rows("diagnoses").Select(DiagnosisRow.From).ToArray();
        var dparams = dump.Rows("dparams").Select(DParamRow.From).ToArray();
        var dstates = dump.Rows("dstates").Select(DStateRow.From).ToArray();
        var routeItems = dump.Rows("routeitems").Select(RouteItemRow.From).ToArray();
        var acoustics = dump.Rows("acoustics").Select(AcousticRow.From).ToArray();
        var rdiagParams = dump.Rows("rdiagparams").Select(RDiagParamRow.From).ToArray();
        var rdiagStates = dump.Rows("rdiagstates").Select(RDiagStateRow.From).ToArray();

        // A blank or whitespace filter becomes null, which means no unit filter; otherwise the
        // filter is trimmed.
        var unitFilter = NormalizeFilter(options.UnitId);

        // The filter matches either the unit id or the unit name through StringEquals. Newest
        // DDate comes first, and a null DDate sorts as the smallest value, so it lands last. Equal
        // dates put the higher Did first.
        var selectedUnitDiagnoses = diagnoses
            .Where(x => unitFilter is null || StringEquals(x.UnitId, unitFilter) || StringEquals(x.UnitName, unitFilter))
            .OrderByDescending(x => x.DDate)
            .ThenByDescending(x => x.Did)
            .ToArray();

        // A requested Did is searched across all diagnoses and ignores the unit filter, so it can
        // select another unit's diagnosis. Without one, the newest filtered diagnosis wins. With
        // no filter at all, that is the newest diagnosis in the whole dump.
        var selectedDiagnosis = options.DiagnosisId is not null
            ? diagnoses.FirstOrDefault(x => x.Did == options.DiagnosisId.Value)
            : selectedUnitDiagnoses.FirstOrDefault();

        // A requested Did that is missing leaves nothing selected; there is no fallback to the
        // latest diagnosis, and a warning is recorded instead.
        if (options.DiagnosisId is not null && selectedDiagnosis is null)
        {
            warnings.Add($"Диагноз did={options.DiagnosisId.Value} не найден в дампе.");
        }

        // Also fires alongside the previous warning when both a unit filter and a missing Did were
        // given. With no Did requested, it means the filter matched no diagnosis.
        if (selectedDiagnosis is null && unitFilter is not null)
        {
            warnings.Add($"Для unit '{unitFilter}' не найдены diagnosis rows.");
        }

        var selectedDid = selectedDiagnosis?.Did;
        // The selected diagnosis decides the unit. Only when nothing is selected, or its UnitId is
        // null, does the raw filter text stand in, and it is then compared against UnitId columns.
        var effectiveUnitId = selectedDiagnosis?.UnitId ?? unitFilter;

        // With no selected diagnosis, parameters and states are empty arrays rather than every row
        // in the dump.
        var selectedDparams = selectedDid is null
            ? []
            : dparams.Where(x => x.Did == selectedDid.Value).ToArray();

        var selectedDstates = selectedDid is null
            ? []
            : dstates.Where(x => x.Did == selectedDid.Value).ToArray();

        // A null effective unit disables this filter, so route items from every unit are returned.
        var selectedRouteItems = routeItems
            .Where(x => effectiveUnitId is null || StringEquals(x.UnitId, effectiveUnitId))
            .ToArray();

        var selectedAcoustics = acoustics
            .Where(x => effectiveUnitId is null || StringEquals(x.UnitId, effectiveUnitId))
            .ToArray();

        // The per-unit counts run over the full tables, not the selected subsets. Diagnoses count
        // when either the unit id or the unit name matches. Units sort by name, or by id when the
        // name is null.
        var unitSummaries = units
            .Where(x => unitFilter is null || StringEquals(x.UnitId, unitFilter) || StringEquals(x.UnitName, unitFilter))
            .Select(x => new LegacyDiesDumpUnitSummary(
                x.Uid,
                x.UnitId,
                x.UnitName,
                x.DiagEnabled,
                x.RouteName,
                x.LastDiagTime,
                routeItems.Count(r => StringEquals(r.UnitId, x.UnitId)),
                acoustics.Count(a => StringEquals(a.UnitId, x.UnitId)),
                diagnoses.Count(d => StringEquals(d.UnitId, x.UnitId) || StringEquals(d.UnitName, x.UnitName))))
            .OrderBy(x => x.UnitName ?? x.UnitId)
            .ToArray();

        if (unitSummaries.Length == 0 && effectiveUnitId is not null)
        {
            unitSummaries =
            [
                new LegacyDiesDumpUnitSummary(
                    Uid: null,
                    UnitId: effectiveUnitId,
                    UnitName: selectedDiagnosis?.UnitName,
                    DiagnosisEnabled: null,
                    RouteName: null,
                    LastDiagnosisTime: null,
                    RouteItemCount: selectedRouteItems.Length,
                    AcousticCount: selectedAcoustics.Length,
                    DiagnosisCount: selectedUnitDiagnoses.Length)
            ];
        }

        // TopCount is clamped to at least one, so 0 or -5 still yields up to one history entry.
        // Each entry counts its parameters and states over the full tables.
        var diagnosisSummaries = selectedUnitDiagnoses
            .Take(Math.Max(1, options.TopCount))
            .Select(x => BuildDiagnosisSummary(x, dparams, dstates))
            .ToArray();

        // Bearing-related counts come straight from the dump's table counts and are 0 for absent
        // tables. The other counts are lengths of the parsed row arrays.
        var dictionary = new LegacyDiesDictionarySummary(
            ReferenceParameterCount: rdiagParams.Length,
            ReferenceStateCount: rdiagStates.Length,
            BearingCount: CountTable(dump, "bearings"),
            BearingTypeCount: CountTable(dump, "beartypes"),
            BearingFirmCount: CountTable(dump, "bearfirms"),
            ConfigBearingCount: CountTable(dump, "cfgbearings"),
            UnitCount: units.Length,
            RouteItemCount: routeItems.Length,
            AcousticCount: acoustics.Length,
            DiagnosisCount: diagnoses.Length,
            DParamCount: dparams.Length,
            DStateCount: dstates.Length);

        // Groups only the selected diagnosis's parameters by processing-scheme code; a null scheme
        // sorts after every real code.
        var procSchemeNamesFromDparams = selectedDparams
            .GroupBy(x => x.ProcScheme)
            .Select(g => new LegacyDiesDumpProcSchemeSummary(
                g.Key,
                ProcSchemeName(g.Key),
                g.Count()))
            .OrderBy(x => x.ProcScheme ?? int.MaxValue)
            .ToArray();

        // Covers all reference parameters regardless of unit. Their scheme is a non-nullable int
        // read with a default of 0, so a missing value appears as "Unknown(0)".
        var procSchemeNamesFromRdiag = rdiagParams
            .GroupBy(x => x.ProcScheme)
            .Select(g => new LegacyDiesDumpProcSchemeSummary(
                g.Key,
                ProcSchemeName(g.Key),
                g.Count()))
            .OrderBy(x => x.ProcScheme ?? int.MaxValue)
            .ToArray();

        // Grouping on an anonymous type compares every listed member, so two records share a group
        // only when unit and all channel settings match. Each group reports its row count, the
        // count of rows with non-blank packed data, and the earliest and latest non-null dates.
        var acousticSummaries = selectedAcoustics
            .GroupBy(x => new
            {
                x.UnitId,
                x.Type,
                x.Mode,
                x.Direction,
                x.Units,
                x.LowHigh,
                x.UpperFreq
            })
            .Select(g => new LegacyDiesDumpAcousticSummary(
                g.Key.UnitId,
                g.Key.Type,
                AcousticTypeName(g.Key.Type),
                g.Key.Mode,
                AcousticModeName(g.Key.Mode),
                g.Key.Direction,
                DirectionName(g.Key.Direction),
                g.Key.Units,
                AcousticUnitsName(g.Key.Units),
                g.Key.LowHigh,
                LowHighName(g.Key.LowHigh),
                g.Key.UpperFreq,
                g.Count(),
                g.Count(x => !string.IsNullOrWhiteSpace(x.PackedData)),
                MinDate(g.Select(x => x.MDate)),
                MaxDate(g.Select(x => x.MDate))))
            .OrderBy(x => x.Type)
            .ThenBy(x => x.Mode)
            .ThenBy(x => x.Direction)
            .ThenBy(x => x.UpperFrequency)
            .ToArray();

        // Reference parameters are neither unit- nor diagnosis-specific and are returned in full,
        // ordered by DpId.
        var referenceParams = rdiagParams
            .Select(x => new LegacyDiesDumpReferenceParameter(
                x.DpId,
                x.Name,
                x.TargetType,
                x.ProcScheme,
                ProcSchemeName(x.ProcScheme),
                x.ProcFlags,
                x.HiLimitScript,
                x.LoLimitScript,
                x.SubScript,
                x.MainScript,
                x.Algorithm,
                x.LeftBoundScript,
                x.RightBoundScript,
                x.GearMeshFrequencyScript,
                x.Model,
                x.PolynomialPower))
            .OrderBy(x => x.DpId)
            .ToArray();

        // Reference states are likewise returned in full, ordered by DsId.
        var referenceStates = rdiagStates
            .Select(x => new LegacyDiesDumpReferenceState(
                x.DsId,
                x.ScopeId,
                x.Name,
                x.TargetClassId,
                x.TargetIndex,
                x.Enabled,
                x.Jobs,
                x.Config))
            .OrderBy(x => x.DsId)
            .ToArray();

        // Orders by point, then target, then name; a null point or target is mapped to
        // int.MaxValue so it sorts last.
        var diagnosisParameters = selectedDparams
            .Select(x => new LegacyDiesDumpDiagnosisParameter(
                x.DpId,
                x.Did,
                x.PointNo,
                x.Name,
                x.TargetNo,
                x.LoLimit,
                x.HiLimit,
                x.Value,
                x.LimitChanged,
                x.ProcScheme,
                ProcSchemeName(x.ProcScheme),
                x.BlockName,
                x.IsNot,
                x.ForecastDate,
                x.ForecastValue,
                x.CalcInfo))
            .OrderBy(x => x.PointNo ?? int.MaxValue)
            .ThenBy(x => x.TargetNo ?? int.MaxValue)
            .ThenBy(x => x.Name)
            .ToArray();

        // Strongest states come first, then the most probable. A null is mapped to double.MinValue
        // so it sinks to the end, and name breaks remaining ties.
        var diagnosisStates = selectedDstates
            .Select(x => new LegacyDiesDumpDiagnosisState(
                x.DsId,
                x.Did,
                x.IsUser,
                x.Name,
                x.BlockNo,
                x.BlockName,
                x.TargetDescription,
                x.Probability,
                x.Strength,
                x.ForecastDate,
                x.ForecastValue))
            .OrderByDescending(x => x.Strength ?? double.MinValue)
            .ThenByDescending(x => x.Probability ?? double.MinValue)
            .ThenBy(x => x.Name)
            .ToArray();

        // Orders route items by point, direction, mode and upper frequency, with nulls of each key
        // sorting after real values.
        var routeItemSummaries = selectedRouteItems
            .Select(x => new LegacyDiesDumpRouteItem(
                x.UnitId,
                x.PointNo,
                x.Enabled,
                x.Type,
                AcousticTypeName(x.Type),
                x.Mode,
                AcousticModeName(x.Mode),
                x.Direction,
                DirectionName(x.Direction),
                x.Units,
                AcousticUnitsName(x.Units),
                x.LowHigh,
                LowHighName(x.LowHigh),
                x.UpperFreq,
                x.Comment))
            .OrderBy(x => x.PointNo ?? int.MaxValue)
            .ThenBy(x => x.Direction ?? int.MaxValue)
            .ThenBy(x => x.Mode ?? int.MaxValue)
            .ThenBy(x => x.UpperFrequency ?? int.MaxValue)
            .ToArray();

        // The selected diagnosis is summarised separately from the history, so it appears even
        // when it lies outside the TopCount window or belongs to another unit.
        return new DiagnosticLegacySqlDumpReport(
            SourcePath: options.SourcePath,
            UnitId: effectiveUnitId,
            RequestedDiagnosisId: options.DiagnosisId,
            SelectedDiagnosisId: selectedDid,
            TableCounts: tableCounts,
            Dictionaries: dictionary,
            Units: unitSummaries,
            DiagnosisHistory: diagnosisSummaries,
            SelectedDiagnosis: selectedDiagnosis is null ? null : BuildDiagnosisSummary(selectedDiagnosis, dparams, dstates),
            LatestDParamSchemeSummary: procSchemeNamesFromDparams,
            ReferenceParameterSchemeSummary: procSchemeNamesFromRdiag,
            AcousticSummary: acousticSummaries,
            ReferenceParameters: referenceParams,
            ReferenceStates: referenceStates,
            LatestDParams: diagnosisParameters,
            LatestDStates: diagnosisStates,
            RouteItems: routeItemSummaries,
            Warnings: warnings);
    }

    /// <summary>
    /// An absent table counts as 0 rather than throwing.
    /// </summary>
    private static int CountTable(LegacyPostgresCopyDump dump, string table)
        => dump.TableCounts.TryGetValue(table, out var value) ? value : 0;

    private static string? NormalizeFilter(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank values never match anything, including another blank value. Matching trims both sides
    /// and ignores case, so " ABC " equals "abc".
    /// </summary>
    private static bool StringEquals(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parameter and state counts are taken over the full lists passed in, matched only by Did.
    /// </summary>
    private static LegacyDiesDumpDiagnosisSummary BuildDiagnosisSummary(
        DiagnosisRow diagnosis,
        IReadOnlyList<DParamRow> dparams,
        IReadOnlyList<DStateRow> dstates)
        => new(
            Did: diagnosis.Did,
            UnitId: diagnosis.UnitId,
            UnitName: diagnosis.UnitName,
            DiagnosisDate: diagnosis.DDate,
            InspectDate: diagnosis.IDate,
            Enabled: diagnosis.Enabled,
            IsPrognosis: diagnosis.IsPrognosis,
            SpinFrequency: diagnosis.SpinFreq,
            ProbabilityHigh: diagnosis.PrbLevHigh,
            ProbabilityLow: diagnosis.PrbLevLow,
            ProbabilityNone: diagnosis.PrbLevNone,
            ObjectId: diagnosis.ObjectId,
            Comment: diagnosis.Comment,
            ParameterCount: dparams.Count(x => x.Did == diagnosis.Did),
            StateCount: dstates.Count(x => x.Did == diagnosis.Did));

    /// <summary>
    /// Returns null when the sequence is empty or holds only nulls; otherwise the earliest date.
    /// </summary>
    private static DateTime? MinDate(IEnumerable<DateTime?> values)
    {
        var result = values.Where(x => x is not null).Select(x => x!.Value).ToArray();
        return result.Length == 0 ? null : result.Min();
    }

    /// <summary>
    /// Mirrors MinDate but returns the latest non-null date.
    /// </summary>
    private static DateTime? MaxDate(IEnumerable<DateTime?> values)
    {
        var result = values.Where(x => x is not null).Select(x => x!.Value).ToArray();
        return result.Length == 0 ? null : result.Max();
    }

    /// <summary>
    /// Codes absent from the table fall to the default arm with the number kept, so 3 gives
    /// "Unknown(3)". The number is formatted with the invariant culture, and a null code gives
    /// plain "Unknown".
    /// </summary>
    public static string ProcSchemeName(int? value)
        => value switch
        {
            1 => "User",
            2 => "Rms",
            4 => "A",
            5 => "R",
            6 => "D",
            7 => "M",
            8 => "Excess",
            9 => "Slide",
            10 => "Tech",
            11 => "Scalar",
            12 => "SignalRms",
            13 => "SignalPeak",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Same scheme for acoustic types: null gives "Unknown", and an unlisted code such as 7 gives
    /// "Unknown(7)".
    /// </summary>
    public static string AcousticTypeName(int? value)
        => value switch
        {
            1 => "Signal",
            2 => "Spectrum",
            3 => "Scalar",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Mode codes start at 0, unlike the other lookups here, so 0 maps to a label rather than to
    /// Unknown.
    /// </summary>
    public static string AcousticModeName(int? value)
        => value switch
        {
            0 => "Ordinary",
            1 => "Rounded",
            2 => "Envelope",
            3 => "Phase",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Unlisted direction codes, including 0, fall to the Unknown arm with the number kept.
    /// </summary>
    public static string DirectionName(int? value)
        => value switch
        {
            1 => "Vert",
            2 => "Horiz",
            3 => "Axial",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Measurement-unit codes 1 to 3 are labelled, and any other value falls to the Unknown arm.
    /// </summary>
    public static string AcousticUnitsName(int? value)
        => value switch
        {
            1 => "Accel",
            2 => "Velocity",
            3 => "Displacement",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Only 1 and 2 are labelled; anything else, including 0, becomes Unknown with its number.
    /// </summary>
    public static string LowHighName(int? value)
        => value switch
        {
            1 => "Low",
            2 => "High",
            null => "Unknown",
            _ => $"Unknown({value.Value.ToString(CultureInfo.InvariantCulture)})"
        };

    /// <summary>
    /// Every field is nullable, so columns missing from a row stay null instead of receiving
    /// defaults.
    /// </summary>
    private sealed record UnitRow(
        int? Uid,
        string? UnitId,
        string? UnitName,
        bool? DiagEnabled,
        string? RouteName,
        DateTime? LastDiagTime)
    {
        /// <summary>
        /// Column names are read exactly as they appear in the dump, including "lastdigtime".
        /// </summary>
        public static UnitRow From(LegacyPostgresCopyRow row)
            => new(
                Uid: row.Int("uid"),
                UnitId: row.Text("unitid"),
                UnitName: row.Text("unitname"),
                DiagEnabled: row.Bool("diagenabled"),
                RouteName: row.Text("routename"),
                LastDiagTime: row.DateTime("lastdigtime"));
    }

    /// <summary>
    /// Did, Enabled and IsPrognosis are non-nullable, so missing values become 0 and false. Several
    /// diagnoses lacking a did would therefore all share Did 0.
    /// </summary>
    private sealed record DiagnosisRow(
        int Did,
        string? UnitId,
        string? UnitName,
        DateTime? DDate,
        DateTime? IDate,
        bool Enabled,
        double? PrbLevHigh,
        double? PrbLevLow,
        double? PrbLevNone,
        double? SpinFreq,
        string? Comment,
        bool IsPrognosis,
        string? ObjectId)
    {
        /// <summary>
        /// Maps raw columns through typed accessors; only did, enabled and isprognosis receive
        /// fallbacks.
        /// </summary>
        public static DiagnosisRow From(LegacyPostgresCopyRow row)
            => new(
                Did: row.Int("did") ?? 0,
                UnitId: row.Text("unitid"),
                UnitName: row.Text("unitname"),
                DDate: row.DateTime("ddate"),
                IDate: row.DateTime("idate"),
                Enabled: row.Bool("enabled") ?? false,
                PrbLevHigh: row.Double("prblevhigh"),
                PrbLevLow: row.Double("prblevlow"),
                PrbLevNone: row.Double("prblevnone"),
                SpinFreq: row.Double("spinfreq"),
                Comment: row.Text("comment"),
                IsPrognosis: row.Bool("isprognosis") ?? false,
                ObjectId: row.Text("objectid"));
    }

    /// <summary>
    /// Did is used to join these rows to their diagnosis; a missing did becomes 0, as in
    /// DiagnosisRow.
    /// </summary>
    private sealed record DParamRow(
        int Did,
        int? PointNo,
        string? Name,
        int? TargetNo,
        double? LoLimit,
        double? HiLimit,
        double? Value,
        bool LimitChanged,
        int? ProcScheme,
        string? BlockName,
        int DpId,
        bool? IsNot,
        DateTime? ForecastDate,
        double? ForecastValue,
        string? CalcInfo)
    {
        /// <summary>
        /// The stored value comes from the "dvalue" column and forecasts from "fdate" and "fvalue";
        /// DpId falls back to 0 when absent.
        /// </summary>
        public static DParamRow From(LegacyPostgresCopyRow row)
            => new(
                Did: row.Int("did") ?? 0,
                PointNo: row.Int("ptno"),
                Name: row.Text("name"),
                TargetNo: row.Int("tgtno"),
                LoLimit: row.Double("lolimit"),
                HiLimit: row.Double("hilimit"),
                Value: row.Double("dvalue"),
                LimitChanged: row.Bool("limitchanged") ?? false,
                ProcScheme: row.Int("procscheme"),
                BlockName: row.Text("blockname"),
                DpId: row.Int("dpid") ?? 0,
                IsNot: row.Bool("isnot"),
                ForecastDate: row.DateTime("fdate"),
                ForecastValue: row.Double("fvalue"),
                CalcInfo: row.Text("calcinfo"));
    }

    /// <summary>
    /// Did, IsUser and DsId get defaults of 0 or false; Strength and Probability stay nullable so
    /// the ordering above can push missing values last.
    /// </summary>
    private sealed record DStateRow(
        int Did,
        bool IsUser,
        string? Name,
        int? BlockNo,
        string? BlockName,
        string? TargetDescription,
        double? Probability,
        double? Strength,
        int DsId,
        DateTime? ForecastDate,
        double? ForecastValue)
    {
        /// <summary>
        /// Probability is read from "prb" and the target description from "tgtdescr".
        /// </summary>
        public static DStateRow From(LegacyPostgresCopyRow row)
            => new(
                Did: row.Int("did") ?? 0,
                IsUser: row.Bool("isuser") ?? false,
                Name: row.Text("name"),
                BlockNo: row.Int("blockno"),
                BlockName: row.Text("blockname"),
                TargetDescription: row.Text("tgtdescr"),
                Probability: row.Double("prb"),
                Strength: row.Double("strength"),
                DsId: row.Int("dsid") ?? 0,
                ForecastDate: row.DateTime("fdate"),
                ForecastValue: row.Double("fvalue"));
    }

    /// <summary>
    /// UnitId drives the per-unit filtering and counts; a null UnitId never matches through
    /// StringEquals.
    /// </summary>
    private sealed record AcousticRow(
        string? UnitId,
        int? Type,
        int? Mode,
        int? Direction,
        int? Units,
        int? LowHigh,
        int? UpperFreq,
        string? PackedData,
        DateTime? MDate)
    {
        /// <summary>
        /// PackedData is kept as raw text, and only its presence is counted in the acoustic
        /// summary.
        /// </summary>
        public static AcousticRow From(LegacyPostgresCopyRow row)
            => new(
                UnitId: row.Text("unitid"),
                Type: row.Int("type"),
                Mode: row.Int("mode"),
                Direction: row.Int("direction"),
                Units: row.Int("units"),
                LowHigh: row.Int("lowhigh"),
                UpperFreq: row.Int("upperfreq"),
                PackedData: row.Text("packeddata"),
                MDate: row.DateTime("mdate"));
    }

    /// <summary>
    /// Enabled defaults to false when the column is missing; the channel codes stay nullable and
    /// are labelled by the name helpers.
    /// </summary>
    private sealed record RouteItemRow(
        string? UnitId,
        int? PointNo,
        bool Enabled,
        int? Type,
        int? Mode,
        int? Direction,
        int? Units,
        int? LowHigh,
        int? UpperFreq,
        string? Comment)
    {
        /// <summary>
        /// Uses the same channel column names as AcousticRow, so both feed the same label helpers.
        /// </summary>
        public static RouteItemRow From(LegacyPostgresCopyRow row)
            => new(
                UnitId: row.Text("unitid"),
                PointNo: row.Int("ptno"),
                Enabled: row.Bool("enabled") ?? false,
                Type: row.Int("type"),
                Mode: row.Int("mode"),
                Direction: row.Int("direction"),
                Units: row.Int("units"),
                LowHigh: row.Int("lowhigh"),
                UpperFreq: row.Int("upperfreq"),
                Comment: row.Text("comment"));
    }

    /// <summary>
    /// Most numeric fields are non-nullable and default to 0 when missing, unlike the
    /// diagnosis-level records.
    /// </summary>
    private sealed record RDiagParamRow(
        int DpId,
        string? Name,
        int TargetType,
        string? HiLimitScript,
        string? LoLimitScript,
        string? SubScript,
        string? MainScript,
        string? Algorithm,
        string? LeftBoundScript,
        string? RightBoundScript,
        string? GearMeshFrequencyScript,
        long ProcFlags,
        int ProcScheme,
        int Model,
        int PolynomialPower)
    {
        /// <summary>
        /// The scheme code is read from the "procschema" column, not "procscheme" as in DParamRow,
        /// and the name from "dpname"; ProcFlags is read as a long.
        /// </summary>
        public static RDiagParamRow From(LegacyPostgresCopyRow row)
            => new(
                DpId: row.Int("dpid") ?? 0,
                Name: row.Text("dpname"),
                TargetType: row.Int("tgttype") ?? 0,
                HiLimitScript: row.Text("hilimitscript"),
                LoLimitScript: row.Text("lolimitscript"),
                SubScript: row.Text("subscript"),
                MainScript: row.Text("mainscript"),
                Algorithm: row.Text("algorithm"),
                LeftBoundScript: row.Text("lboundscript"),
                RightBoundScript: row.Text("rboundscript"),
                GearMeshFrequencyScript: row.Text("fzubscript"),
                ProcFlags: row.Long("procflags") ?? 0,
                ProcScheme: row.Int("procschema") ?? 0,
                Model: row.Int("model") ?? 0,
                PolynomialPower: row.Int("polypower") ?? 0);
    }

    /// <summary>
    /// Enabled stays nullable while the ids default to 0, so a missing flag is reported as unknown
    /// rather than false.
    /// </summary>
    private sealed record RDiagStateRow(
        int DsId,
        int ScopeId,
        string? Name,
        int TargetClassId,
        int TargetIndex,
        bool? Enabled,
        string? Jobs,
        string? Config)
    {
        /// <summary>
        /// Reads the "jobs" and "cfg" columns as plain text without parsing them.
        /// </summary>
        public static RDiagStateRow From(LegacyPostgresCopyRow row)
            => new(
                DsId: row.Int("dsid") ?? 0,
                ScopeId: row.Int("scopeid") ?? 0,
                Name: row.Text("name"),
                TargetClassId: row.Int("tgtclassid") ?? 0,
                TargetIndex: row.Int("tgtidx") ?? 0,
                Enabled: row.Bool("isenabled"),
                Jobs: row.Text("jobs"),
                Config: row.Text("cfg"));
    }
}
