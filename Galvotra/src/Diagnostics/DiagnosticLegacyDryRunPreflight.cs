/*
 * Reports whether a legacy dry run may proceed to live diagnosis, with counts of blocking issues,
 * warnings and missing scalar, spectrum and signal inputs, the issues themselves, and a one-line
 * text form.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunPreflight(
    bool IsReadyForLiveDiagnosis,
    int BlockingIssueCount,
    int WarningIssueCount,
    int MissingScalarInputCount,
    int MissingSpectrumInputCount,
    int MissingSignalInputCount,
    IReadOnlyList<DiagnosticLegacyDryRunPreflightIssue> Issues)
{
    /// <summary>
    /// Default for when no preflight result exists: not ready, all counts zero, no issues, so
    /// ToString shows it as blocked with zero blockers.
    /// </summary>
    public static DiagnosticLegacyDryRunPreflight Unknown { get; } = new(
        IsReadyForLiveDiagnosis: false,
        BlockingIssueCount: 0,
        WarningIssueCount: 0,
        MissingScalarInputCount: 0,
        MissingSpectrumInputCount: 0,
        MissingSignalInputCount: 0,
        Issues: Array.Empty<DiagnosticLegacyDryRunPreflightIssue>());

    public override string ToString()
    {
        // Only the blocked form lists blocker and missing-input counts; the ready form reports
        // warnings alone.
        if (!IsReadyForLiveDiagnosis)
        {
            return $"live preflight: blocked; blockers={BlockingIssueCount}; scalar={MissingScalarInputCount}; spectrum={MissingSpectrumInputCount}; signal={MissingSignalInputCount}; warnings={WarningIssueCount}";
        }

        return $"live preflight: ready; warnings={WarningIssueCount}";
    }
}

/// <summary>
/// Only severity, code, message and recommendation are required; the rest locate the issue and
/// default to Unknown or null.
/// </summary>
public sealed record DiagnosticLegacyDryRunPreflightIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Message,
    string Recommendation,
    ProcessorInputKind InputKind = ProcessorInputKind.Unknown,
    int? DiagnosisParameterId = null,
    string? DiagnosisParameterName = null,
    int? RouteItemId = null,
    string? TagAddr = null,
    string? Source = null,
    string? Comment = null);
