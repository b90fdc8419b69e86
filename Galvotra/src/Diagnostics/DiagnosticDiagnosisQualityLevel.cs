namespace Galvotra.Diagnostics;

/// <summary>
/// Уровень достоверности диагноза или прогноза.
/// </summary>
public enum DiagnosticDiagnosisQualityLevel
{
    Unknown = 0,
    Critical,
    VeryLow,
    Low,
    Medium,
    High
}
