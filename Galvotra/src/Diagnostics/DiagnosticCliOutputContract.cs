/*
 * The kinds of JSON result a diagnostic CLI command can print. Unknown is 0; the other members are
 * numbered consecutively from 1 in declaration order.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Вид результата, который CLI-команда выводит в JSON.
/// </summary>
public enum DiagnosticCliOutputContract
{
    /// <summary>
    /// Zero, so a default value names no contract.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Adding a member anywhere but the end renumbers every later member.
    /// </summary>
    ValidationReport,
    ImportBatchOrResult,
    LegacyCompatibilityReport,
    DiagnosticInputTemplate,
    DiagnosticSmokeFixture,
    OfflineSelfCheckResult,
    LegacyDat1Inspection,
    LegacyDat1ConfigExport,
    LegacyDat1MeasurementsExport,
    LegacyAcousticScalarScanReport,
    LegacyRmsParameterAnalysisReport,
    LegacyDiagnosisParameterExport,
    LegacyDat1MeasurementLinkReport,
    LegacyDryRunResult,
    LegacyDryRunAnalysis,
    LegacyExpectedReport,
    LegacyExpectedReportComparison,
    LegacyVelocityCalibrationReport,
    LegacyDryRunComparison,
    DataSourceRunAnalysis,
    DataSourceRunResult,
    DiagnosticsResult,
    NatsSmokeTestResult,
    DiagnosticRunQueryResult,
    DiagnosticRunCleanupResult,
    RunMaintenanceAnalysis,
    PrognosisAnalysis,
    UnsupportedLegacyReport
}
