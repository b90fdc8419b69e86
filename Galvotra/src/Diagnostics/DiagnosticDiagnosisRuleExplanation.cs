using Microsoft.Extensions.Configuration;

namespace Galvotra.Diagnostics;

/// <summary>
/// Explains which rule produced a diagnosis.
/// </summary>
public sealed record DiagnosticDiagnosisRuleExplanation(string Code, string Group, FaultState State, string Title, string Details, double SeverityScore, double? Exceed, int ContributingStateCount, string PrimaryDefectName);
