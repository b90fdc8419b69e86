/*
 * Holds the results of reading a legacy SQL dump for one unit, with per-table row counts,
 * summaries, parameter and state lists, route items and warnings, as one immutable record whose
 * few computed properties read from its own members.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// As a positional record, equality compares the collection members by reference, not by content.
/// </summary>
public sealed record DiagnosticLegacySqlDumpReport(
    string SourcePath,
    string UnitId,
    int? RequestedDiagnosisId,
    int? SelectedDiagnosisId,
    IReadOnlyDictionary<string, int> TableCounts,
    LegacyDiesDictionarySummary Dictionaries,
    IReadOnlyList<LegacyDiesDumpUnitSummary> Units,
    IReadOnlyList<LegacyDiesDumpDiagnosisSummary> DiagnosisHistory,
    LegacyDiesDumpDiagnosisSummary? SelectedDiagnosis,
    IReadOnlyList<LegacyDiesDumpProcSchemeSummary> LatestDParamSchemeSummary,
    IReadOnlyList<LegacyDiesDumpProcSchemeSummary> ReferenceParameterSchemeSummary,
    IReadOnlyList<LegacyDiesDumpAcousticSummary> AcousticSummary,
    IReadOnlyList<LegacyDiesDumpReferenceParameter> ReferenceParameters,
    IReadOnlyList<LegacyDiesDumpReferenceState> ReferenceStates,
    IReadOnlyList<LegacyDiesDumpDiagnosisParameter> LatestDParams,
    IReadOnlyList<LegacyDiesDumpDiagnosisState> LatestDStates,
    IReadOnlyList<LegacyDiesDumpRouteItem> RouteItems,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Tests the SelectedDiagnosis object, not SelectedDiagnosisId.
    /// </summary>
    public bool HasSelectedDiagnosis => this.SelectedDiagnosis != null;

    /// <summary>
    /// Recomputed on each read from LatestDParams, so it throws if that list was passed as null.
    /// </summary>
    public int LatestDParamCount => this.LatestDParams.Count;

    public int LatestDStateCount => this.LatestDStates.Count;
}
