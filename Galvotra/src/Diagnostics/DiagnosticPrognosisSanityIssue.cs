namespace Galvotra.Diagnostics;

/// <summary>
/// Элемент sanity-check между diagnosis и prognosis.
/// Он не является ошибкой диагностики или RUL, а показывает слабую
/// согласованность формального индекса вероятности неисправности и
/// информационно-ориентированного prognosis.
/// </summary>
public sealed record DiagnosticPrognosisSanityIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Title,
    string Details,
    FaultState State,
    DiagnosticDiagnosisQualityLevel QualityLevel,
    string? DefectGroup = null,
    double? SeverityScore = null);
