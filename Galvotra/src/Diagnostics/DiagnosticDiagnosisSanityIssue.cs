namespace Galvotra.Diagnostics;

/// <summary>
/// Описывает проблему корректности внутри одного диагноза.
/// </summary>
public sealed record DiagnosticDiagnosisSanityIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Title,
    string Details,
    FaultState State,
    DiagnosticDiagnosisQualityLevel QualityLevel,
    string? DefectGroup = null,
    double? SeverityScore = null);
