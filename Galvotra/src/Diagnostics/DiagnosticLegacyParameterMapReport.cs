/*
 * Immutable parameter-mapping report. Its counts are computed from Items on every access and are
 * not stored.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyParameterMapReport(
    int? SelectedDiagnosisId,
    string UnitId,
    int LegacyParameterCount,
    int BackendParameterCount,
    IReadOnlyList<LegacyBackendParameterMapItem> Items,
    IReadOnlyList<LegacyUnmappedParameterItem> UnmappedLegacyParameters,
    IReadOnlyList<LegacyUnmappedBackendParameterItem> UnmappedBackendParameters,
    IReadOnlyList<string> Warnings)
{
    public int MappedCount => Items.Count;

    /// <summary>
    /// Several items can share one backend parameter, so this can be below MappedCount; for
    /// example, three items on two IDs give 2.
    /// </summary>
    public int UniqueBackendMappedCount => Items.Select(x => x.BackendParameterId).Distinct().Count();

    /// <summary>
    /// Clamped at zero: if Items outnumbers LegacyParameterCount, for example 12 against 10, the
    /// result is 0, not -2.
    /// </summary>
    public int UnmappedLegacyCount => Math.Max(0, LegacyParameterCount - MappedCount);

    /// <summary>
    /// Each confidence and kind count rescans Items on every read.
    /// </summary>
    public int HighConfidenceCount => Items.Count(x => x.Confidence == LegacyBackendParameterMapConfidence.High);

    public int MediumConfidenceCount => Items.Count(x => x.Confidence == LegacyBackendParameterMapConfidence.Medium);

    public int LowConfidenceCount => Items.Count(x => x.Confidence == LegacyBackendParameterMapConfidence.Low);

    public int DirectMatchCount => Items.Count(x => x.Kind == LegacyBackendParameterMapKind.Direct);

    public int DerivedMatchCount => Items.Count(x => x.Kind == LegacyBackendParameterMapKind.Derived);

    public int DiagnosticMatchCount => Items.Count(x => x.Kind == LegacyBackendParameterMapKind.Diagnostic);
}
