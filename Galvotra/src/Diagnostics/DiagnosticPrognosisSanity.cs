using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Результат sanity-check между diagnosis и prognosis.
/// Он показывает, что diagnosis и RUL решают разные информационные задачи
/// и поэтому не обязаны быть численно согласованы.
/// </summary>
public sealed record DiagnosticPrognosisSanity(
    bool IsConsistent,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    string Comment,
    IReadOnlyList<DiagnosticPrognosisSanityIssue> Issues)
{
    /// <summary>
    /// Unknown reports consistent with zero counts and no issues, so only its Comment distinguishes
    /// "not computed" from a clean result.
    /// </summary>
    public static DiagnosticPrognosisSanity Unknown { get; } = new(
        true,
        0,
        0,
        0,
        "prognosis sanity-check не рассчитан",
        Array.Empty<DiagnosticPrognosisSanityIssue>());

    /// <summary>
    /// Checks only the list, never the counts.
    /// </summary>
    public bool HasIssues => Issues.Count > 0;
}
