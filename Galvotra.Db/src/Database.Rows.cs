/*
 * Maps the diagnosis parameter, history, run, state and route tables, the measure route tables and
 * the measurement sample table for the Database partial class as private LINQ to DB row classes.
 * It also declares a record for command responses that carries an insert flag. Each table sets
 * IsColumnAttributeRequired to false, so public properties map to columns by name without needing
 * a Column attribute. DiagnosticHistoryDbRow.FromRun builds a history row from a run record by
 * serializing its states, summary and trace to JSON. MeasurementSamplesDbRow.ToRecord converts a
 * stored sample row back into a MeasurementSamplesRecord.
 */
using System.Text.Json;
using LinqToDB;
using LinqToDB.Mapping;
using Galvotra.Diagnostics;

namespace Galvotra.Db;

public partial class Database: IDisposable, IHubDataSource,
    IDiagnosticHistoryDataSource, IDiagnosticRunDataSource, IDiagnosticRunQueryDataSource, 
    IDiagnosticRunCleanupDataSource, IDiagnosisParameterDataSource, IDiagnosisParameterImportDataSource
{
    private sealed partial record DiagnosisParameterSourceMetadata;

    /// <summary>
    /// With IsColumnAttributeRequired false, adding a public property here adds a mapped column, so
    /// any new property must exist in the table.
    /// </summary>
    [Table(Name = "diagnosis_parameter", IsColumnAttributeRequired = false)]
    private sealed class DiagnosisParameterDbRow
    {
        /// <summary>
        /// Identity columns are skipped by LINQ to DB inserts and filled by the database, so a
        /// value set before insert is not written.
        /// </summary>
        [PrimaryKey, Identity]
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public short Kind { get; set; }

        public int? FulcrumNo { get; set; }

        public int? TargetNo { get; set; }

        public int UseCount { get; set; }

        public double? LoLimit { get; set; }

        public double? HiLimit { get; set; }

        public double? LoLimitDefault { get; set; }

        public double? HiLimitDefault { get; set; }

        public bool IsNot { get; set; }

        public string ChannelId { get; set; }

        public int TargetEntryNo { get; set; }

        /// <summary>
        /// Rows built in code start with weight 1 and, further down, Enabled true unless the caller
        /// overrides them.
        /// </summary>
        public double Weight { get; set; } = 1;

        public bool UserCreated { get; set; }

        public bool ManualInput { get; set; }

        public string? HiLimitScript { get; set; }

        public string? LoLimitScript { get; set; }

        public string? DPSetScript { get; set; }

        public string? MainDPScript { get; set; }

        public bool Enabled { get; set; } = true;

        public string? Algorithm { get; set; }

        public string? LeftBoundScript { get; set; }

        public string? RightBoundScript { get; set; }

        public string? GearMeshFrequencyScript { get; set; }

        public long ProcFlags { get; set; }

        public short ProcScheme { get; set; }

        public int Model { get; set; }

        public int PolynomialPower { get; set; }

        public string SourceJson { get; set; }

        public string ProcessorName { get; set; } = string.Empty;

        [Column(CanBeNull = true)]
        public int DiagnosticRouteId { get; set; }

        [Column(CanBeNull = true)]
        public int? RouteItemId { get; set; }

        [Column(CanBeNull = true)]
        public string? SourceTagAddr { get; set; }
    }

    [Table(Name = "diagnosis_history", IsColumnAttributeRequired = false)]
    private sealed class DiagnosticHistoryDbRow
    {
        [PrimaryKey, Identity]
        public long Id { get; set; }

        public int Uid { get; set; }

        public int DiagnosticRouteId { get; set; }

        public DateTimeOffset Ts { get; set; }

        public short State { get; set; }

        /// <summary>
        /// Defaults to an empty JSON array so that a row with no states still holds valid JSON
        /// text.
        /// </summary>
        public string StatesJson { get; set; } = "[]";

        /// <summary>
        /// The string holds serialized JSON text, but it is sent as the provider's binary JSON type
        /// rather than plain text.
        /// </summary>
        [DataType(DataType.BinaryJson)]
        public string? SummaryJson { get; set; }

        [DataType(DataType.BinaryJson)]
        public string? CalculationTraceJson { get; set; }

        public string? Comment { get; set; }

        public DateTimeOffset CreatedAt { get; set; }

        public Guid? NodeGuid { get; set; }
        
        /// <summary>
        /// Converts State to short and always serializes States with the shared Json.Options.
        /// Summary and trace stay null when absent, so those columns hold SQL NULL rather than the
        /// text "null". CreatedAt and NodeGuid are not assigned and keep their defaults.
        /// </summary>
        public static DiagnosticHistoryDbRow FromRun(DiagnosticRunRecord run)
            => new()
            {
                Id = run.Id,
                Uid = run.Uid,
                DiagnosticRouteId = run.DiagnosticRouteId,
                Ts = run.Date,
                State = (short)run.State,
                StatesJson = JsonSerializer.Serialize(run.States, Json.Options),
                SummaryJson = run.Summary is null ? null : JsonSerializer.Serialize(run.Summary, Json.Options),
                CalculationTraceJson = run.CalculationTrace is null
                    ? null
                    : JsonSerializer.Serialize(run.CalculationTrace, Json.Options),
                Comment = run.Comment
            };
    }

    /// <summary>
    /// Has the same columns as the history row except StatesJson. Per-item states sit in
    /// DiagnosticStateDbRow, whose DiagnosticRunId is a long like this Id.
    /// </summary>
    [Table(Name = "diagnosis_run", IsColumnAttributeRequired = false)]
    private sealed class DiagnosticRunDbRow
    {
        [PrimaryKey, Identity]
        public long Id { get; set; }

        public int Uid { get; set; }

        public int DiagnosticRouteId { get; set; }

        public DateTimeOffset Ts { get; set; }

        public short State { get; set; }

        [DataType(DataType.BinaryJson)]
        public string? SummaryJson { get; set; }

        [DataType(DataType.BinaryJson)]
        public string? CalculationTraceJson { get; set; }

        public string? Comment { get; set; }

        public DateTimeOffset CreatedAt { get; set; }

        public Guid? NodeGuid { get; set; }
    }

    [Table(Name = "diagnosis_state", IsColumnAttributeRequired = false)]
    private sealed class DiagnosticStateDbRow
    {
        [PrimaryKey, Identity]
        public long Id { get; set; }

        public long DiagnosticRunId { get; set; }

        public long RouteItemId { get; set; }

        /// <summary>
        /// Nullable, unlike RouteItemId, so a state row can exist without a linked parameter; name
        /// and processor are then optional text.
        /// </summary>
        public int? DiagnosisParameterId { get; set; }

        public string? DiagnosisParameterName { get; set; }

        public string? ProcessorName { get; set; }

        /// <summary>
        /// TagAddr and Comment default to empty strings, so rows built in code never carry null in
        /// these non-nullable columns.
        /// </summary>
        public string TagAddr { get; set; } = string.Empty;

        public short InputKind { get; set; }

        public int? UnitChannelUid { get; set; }

        public int? UnitChannelNo { get; set; }

        public double? Value { get; set; }

        public short State { get; set; }

        public short Status { get; set; }

        public string Comment { get; set; } = string.Empty;

        public DateTimeOffset? SourceTimestamp { get; set; }
    }

    [Table(Name = "measurement_samples", IsColumnAttributeRequired = false)]
    private sealed class MeasurementSamplesDbRow
    {
        [PrimaryKey, Identity]
        public long Id { get; set; }

        public long MeasurementId { get; set; }

        public int? UnitId { get; set; }

        public int? UnitChannelNo { get; set; }

        public int DeviceId { get; set; }

        public int DeviceChannelNo { get; set; }

        public long UsedDeviceProfileId { get; set; }

        public DateTimeOffset Ts { get; set; }

        public TimeSpan Duration { get; set; }

        public AcsType AcsType { get; set; }

        public AcsMode AcsMode { get; set; }

        public int AcsId { get; set; }

        public int UpperFreq { get; set; }

        public int FilterFreq { get; set; }

        public int AvgCount { get; set; }

        public string SpectrumVariant { get; set; } = "Ampl";

        /// <summary>
        /// Defaults to an empty array, so a row built in code always carries a non-null sample
        /// buffer.
        /// </summary>
        public float[] Samples { get; set; } = [];

        /// <summary>
        /// Arguments are positional and must follow the MeasurementSamplesRecord constructor order
        /// exactly. The eighth is the constant 0L because this table has no column for it. Samples
        /// is passed as the same array instance, not a copy.
        /// </summary>
        public MeasurementSamplesRecord ToRecord()
            => new(
                Id,
                MeasurementId,
                UnitId,
                UnitChannelNo,
                DeviceId,
                DeviceChannelNo,
                UsedDeviceProfileId,
                0L,
                Ts,
                Duration,
                AcsType,
                AcsMode,
                AcsId,
                UpperFreq,
                FilterFreq,
                AvgCount,
                SpectrumVariant,
                Samples);
    }

    [Table(Name = "diagnosis_route", IsColumnAttributeRequired = false)]
    private sealed class DiagnosticRouteDbRow
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }

        public int Uid { get; set; }

        public string Name { get; set; } = string.Empty;

        public int MeasureRouteId { get; set; }

        public int? DeviceId { get; set; }
    }

    [Table(Name = "measure_route", IsColumnAttributeRequired = false)]
    private sealed class MeasureRouteDbRow
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }

        public int Uid { get; set; }

        public int RouteTypeId { get; set; }
    }

    [Table(Name = "diagnosis_route_item", IsColumnAttributeRequired = false)]
    private sealed class DiagnosisRouteItemDbRow
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }

        public string TagAddr { get; set; } = string.Empty;

        [Column(CanBeNull = true)]
        public string? DevicePath { get; set; }
    }

    [Table(Name = "measure_route_item", IsColumnAttributeRequired = false)]
    private sealed class MeasureRouteItemDbRow
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }

        public int? DeviceId { get; set; }

        public string TagAddr { get; set; } = string.Empty;

        [Column(CanBeNull = true)]
        public string? DevicePath { get; set; }
    }

    /// <summary>
    /// Adds an Inserted flag to CmdResponseRecord and forwards the other seven positional values
    /// unchanged to the base constructor.
    /// </summary>
    internal record InsertedCmdResponseRecord(
        long RequestId, 
        Guid ResponderNode, 
        DateTimeOffset Started, 
        DateTimeOffset? Finished, 
        short Progress, 
        string ProgressText, 
        string Response, 
        bool Inserted) : CmdResponseRecord(RequestId, ResponderNode, Started, Finished, Progress, ProgressText, Response);
}
