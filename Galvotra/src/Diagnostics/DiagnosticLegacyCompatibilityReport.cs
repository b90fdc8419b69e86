namespace Galvotra.Diagnostics;

/// <summary>
/// Отчёт совместимости legacy-параметров с расчётом: скрипты, алгоритмы, входы.
/// </summary>
public sealed record DiagnosticLegacyCompatibilityReport(
    int ParameterCount,
    int ScriptCount,
    int AlgorithmCount,
    IReadOnlyList<DiagnosticLegacyCompatibilityIssue> Issues)
{
    /// <summary>
    /// Each count is recomputed by scanning Issues on every access.
    /// </summary>
    public int ErrorCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    public int InfoCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);
}

/// <summary>
/// One finding for one field of one parameter. ProcessorName and Expression may be null.
/// </summary>
public sealed record DiagnosticLegacyCompatibilityIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Message,
    int ParameterId,
    string ParameterName,
    string? ProcessorName,
    string Field,
    string? Expression);
