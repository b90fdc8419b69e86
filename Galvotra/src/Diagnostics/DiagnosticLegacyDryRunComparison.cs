using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Provides OFF-мета сравнения между legacy runtime snapshot и
/// нормализованным Diagnosis (compatibility) snapshot.
///
/// Это не production runtime switch: объект нужен для dry-run,
/// диагностического отчёта и регрессионных тестов перед переключением.
/// </summary>
public sealed record DiagnosticLegacyDryRunComparison(
    string LeftName,
    string RightName,
    double Tolerance,
    bool IsEquivalent,
    FaultState LeftState,
    FaultState RightState,
    DiagnosticLegacyDryRunComparisonSummary Summary,
    IReadOnlyList<DiagnosticLegacyDryRunDifference> Differences)
{
    public int DifferenceCount => Differences.Count;

    /// <summary>
    /// Each severity count walks Differences again on every read; nothing is cached, so repeated
    /// reads on a large list repeat the scan.
    /// </summary>
    public int ErrorCount => Differences.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount => Differences.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    /// <summary>
    /// A severity value other than Error, Warning or Info falls into none of these counts, so their
    /// sum can be lower than DifferenceCount.
    /// </summary>
    public int InfoCount => Differences.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

    public override string ToString()
    {
        // This one-line form leaves out InfoCount and the Summary record, so use those members
        // directly when a report needs them.
        return
            $"dry-run comparison: equivalent={IsEquivalent}; differences={DifferenceCount}; errors={ErrorCount}; warnings={WarningCount}; left={LeftState}; right={RightState}";
    }
}

/// <summary>
/// Краткая статистика pre-flight dry-run сравнения.
/// </summary>
public sealed record DiagnosticLegacyDryRunComparisonSummary(
    int LeftStateCount,
    int RightStateCount,
    int MatchedStateCount,
    int MissingInLeftCount,
    int MissingInRightCount,
    int StatusDifferenceCount,
    int FaultStateDifferenceCount,
    int ValueDifferenceCount,
    int SummaryDifferenceCount,
    int PreflightDifferenceCount,
    int TraceDifferenceCount);

/// <summary>
/// Одна диагностическая разница между DiagnosticLegacyRuntime и
/// DiagnosisCompatibilityRuntime.
/// </summary>
public sealed record DiagnosticLegacyDryRunDifference(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Title,
    string Details,
    string LeftValue = null,
    string RightValue = null,
    int? DiagnosisParameterId = null,
    string DiagnosisParameterName = null,
    int? RouteItemId = null,
    string TagAddr = null,
    string Field = null);
