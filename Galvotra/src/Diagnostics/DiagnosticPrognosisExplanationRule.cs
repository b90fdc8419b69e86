/*
 * Immutable record carrying one explanation rule's severity, code, title and details; DefectGroup
 * and SeverityScore are optional and default to null.
 */
namespace Galvotra.Diagnostics
{
    public sealed record DiagnosticPrognosisExplanationRule(
        DiagnosisParameterImportIssueSeverity Severity,
        string Code,
        string Title,
        string Details,
        string DefectGroup = null,
        double? SeverityScore = null);
}
