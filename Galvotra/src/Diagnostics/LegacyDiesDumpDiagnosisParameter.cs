/*
 * Describes one condition parameter of a diagnosis rule as an immutable record. The constructor
 * copies sixteen values into init-only properties, and Deconstruct returns them in the same order.
 * Instances can be built, changed by copy with a with expression, compared by value over every
 * property and taken apart positionally.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Параметр условия правила диагностирования из устаревшего дампа «диэ0».
/// </summary>
public sealed record LegacyDiesDumpDiagnosisParameter
{
    /// <summary>
    /// Every argument is stored unchanged with no checks. Null is kept for each nullable value, and
    /// limits such as LoLimit 5 with HiLimit 1 are stored as given.
    /// </summary>
    public LegacyDiesDumpDiagnosisParameter(int DpId, int Did, int? PointNo, string? Name, int? TargetNo, double? LoLimit, double? HiLimit, double? Value, bool LimitChanged, int? ProcScheme, string? ProcSchemeName, string? BlockName, bool? IsNot, DateTime? ForecastDate, double? ForecastValue, string? CalculationInfo)
    {
        this.DpId = DpId;
        this.Did = Did;
        this.PointNo = PointNo;
        this.Name = Name;
        this.TargetNo = TargetNo;
        this.LoLimit = LoLimit;
        this.HiLimit = HiLimit;
        this.Value = Value;
        this.LimitChanged = LimitChanged;
        this.ProcScheme = ProcScheme;
        this.ProcSchemeName = ProcSchemeName;
        this.BlockName = BlockName;
        this.IsNot = IsNot;
        this.ForecastDate = ForecastDate;
        this.ForecastValue = ForecastValue;
        this.CalculationInfo = CalculationInfo;
    }

    public int DpId { get; init; }

    public int Did { get; init; }

    public int? PointNo { get; init; }

    public string? Name { get; init; }

    public int? TargetNo { get; init; }

    public double? LoLimit { get; init; }

    public double? HiLimit { get; init; }

    public double? Value { get; init; }

    /// <summary>
    /// LimitChanged can only be true or false, while IsNot below may also be null, so code reading
    /// IsNot must handle a third state.
    /// </summary>
    public bool LimitChanged { get; init; }

    public int? ProcScheme { get; init; }

    public string? ProcSchemeName { get; init; }

    /// <summary>Имя текстового блока в дампе.</summary>
    public string? BlockName { get; init; }

    public bool? IsNot { get; init; }

    public DateTime? ForecastDate { get; init; }

    public double? ForecastValue { get; init; }

    public string? CalculationInfo { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so a deconstruction needs all sixteen
    /// positions, and a new property must be added to both lists to keep them in step.
    /// </summary>
    public void Deconstruct(out int DpId, out int Did, out int? PointNo, out string? Name, out int? TargetNo, out double? LoLimit, out double? HiLimit, out double? Value, out bool LimitChanged, out int? ProcScheme, out string? ProcSchemeName, out string? BlockName, out bool? IsNot, out DateTime? ForecastDate, out double? ForecastValue, out string? CalculationInfo)
    {
        DpId = this.DpId;
        Did = this.Did;
        PointNo = this.PointNo;
        Name = this.Name;
        TargetNo = this.TargetNo;
        LoLimit = this.LoLimit;
        HiLimit = this.HiLimit;
        Value = this.Value;
        LimitChanged = this.LimitChanged;
        ProcScheme = this.ProcScheme;
        ProcSchemeName = this.ProcSchemeName;
        BlockName = this.BlockName;
        IsNot = this.IsNot;
        ForecastDate = this.ForecastDate;
        ForecastValue = this.ForecastValue;
        CalculationInfo = this.CalculationInfo;
    }
}
