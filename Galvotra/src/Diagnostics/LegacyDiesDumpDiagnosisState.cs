/*
 * Holds the diagnosis result for one target as an immutable record whose constructor copies eleven
 * values into init-only properties and whose Deconstruct hands them back in the same order;
 * equality compares every property.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Состояние диагностирования из устаревшего дампа «диэ0» (результат вычисления для одной цели).
/// </summary>
public sealed record LegacyDiesDumpDiagnosisState
{
    /// <summary>
    /// Values are kept as given with no range checks, so a Probability or Strength of 1.5, a
    /// negative number or null is stored unchanged.
    /// </summary>
    public LegacyDiesDumpDiagnosisState(int DsId, int Did, bool IsUser, string? Name, int? BlockNo, string? BlockName, string? TargetDescription, double? Probability, double? Strength, DateTime? ForecastDate, double? ForecastValue)
    {
        this.DsId = DsId;
        this.Did = Did;
        this.IsUser = IsUser;
        this.Name = Name;
        this.BlockNo = BlockNo;
        this.BlockName = BlockName;
        this.TargetDescription = TargetDescription;
        this.Probability = Probability;
        this.Strength = Strength;
        this.ForecastDate = ForecastDate;
        this.ForecastValue = ForecastValue;
    }

    public int DsId { get; init; }

    public int Did { get; init; }

    /// <summary>
    /// IsUser is required and cannot be null, unlike the nullable values that follow it.
    /// </summary>
    public bool IsUser { get; init; }

    /// <summary>Имя описания состояния.</summary>
    public string? Name { get; init; }

    public int? BlockNo { get; init; }

    public string? BlockName { get; init; }

    public string? TargetDescription { get; init; }

    public double? Probability { get; init; }

    public double? Strength { get; init; }

    public DateTime? ForecastDate { get; init; }

    public double? ForecastValue { get; init; }

    /// <summary>
    /// The out list mirrors the constructor's eleven parameters, so both must be edited together
    /// when a property is added or reordered.
    /// </summary>
    public void Deconstruct(out int DsId, out int Did, out bool IsUser, out string? Name, out int? BlockNo, out string? BlockName, out string? TargetDescription, out double? Probability, out double? Strength, out DateTime? ForecastDate, out double? ForecastValue)
    {
        DsId = this.DsId;
        Did = this.Did;
        IsUser = this.IsUser;
        Name = this.Name;
        BlockNo = this.BlockNo;
        BlockName = this.BlockName;
        TargetDescription = this.TargetDescription;
        Probability = this.Probability;
        Strength = this.Strength;
        ForecastDate = this.ForecastDate;
        ForecastValue = this.ForecastValue;
    }
}
