/*
 * Wraps the validator's issue list. ErrorCount and WarningCount recount Issues on every read. A
 * report is valid when no issue has Error severity, so warnings alone never make it invalid.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Результат проверки legacy-выгрузки или пакета импорта диагностических параметров.
/// </summary>
public sealed record DiagnosisParameterImportValidationReport(IReadOnlyList<DiagnosisParameterImportIssue> Issues)
{
    public int ErrorCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    public bool IsValid => ErrorCount == 0;
}

public sealed record DiagnosisParameterImportIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Message,
    int? DiagnosisParameterId = null,
    string? Field = null);
