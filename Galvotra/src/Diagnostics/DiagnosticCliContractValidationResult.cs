/*
 * Immutable carriers for a CLI contract check. The result holds the command, a validity flag, the
 * expected output contract, counts per severity and a list of issues, and each issue carries a
 * severity, code, title and details. Both constructors turn null strings and a null issue list
 * into empty values, so readers never get null there. Only LiveNatsReadiness stays nullable, and
 * it defaults to null.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Результат статической проверки CLI-команды и ожидаемого контракта вывода.
/// </summary>
public sealed class DiagnosticCliContractValidationResult
{
    public DiagnosticCliContractValidationResult(
        string command,
        bool isValid,
        DiagnosticCliOutputContract expectedOutput,
        int errorCount,
        int warningCount,
        int infoCount,
        IReadOnlyList<DiagnosticCliContractValidationIssue> issues,
        DiagnosticLiveNatsReadiness? liveNatsReadiness = null)
    {
        Command = command ?? string.Empty;
        // IsValid and the three counts are stored as given, not worked out from Issues, so callers
        // must keep them in step with the list.
        IsValid = isValid;
        ExpectedOutput = expectedOutput;
        ErrorCount = errorCount;
        WarningCount = warningCount;
        InfoCount = infoCount;
        Issues = issues ?? Array.Empty<DiagnosticCliContractValidationIssue>();
        LiveNatsReadiness = liveNatsReadiness;
    }

    public string Command { get; }

    public bool IsValid { get; }

    public DiagnosticCliOutputContract ExpectedOutput { get; }

    public int ErrorCount { get; }

    public int WarningCount { get; }

    public int InfoCount { get; }

    public IReadOnlyList<DiagnosticCliContractValidationIssue> Issues { get; }

    public DiagnosticLiveNatsReadiness? LiveNatsReadiness { get; }
}

/// <summary>
/// A single finding, whose severity reuses the parameter-import severity type.
/// </summary>
public sealed class DiagnosticCliContractValidationIssue
{
    public DiagnosticCliContractValidationIssue(
        DiagnosisParameterImportIssueSeverity severity,
        string code,
        string title,
        string details)
    {
        Severity = severity;
        Code = code ?? string.Empty;
        Title = title ?? string.Empty;
        Details = details ?? string.Empty;
    }

    public DiagnosisParameterImportIssueSeverity Severity { get; }

    public string Code { get; }

    public string Title { get; }

    public string Details { get; }
}
