/*
 * Describes one parameter of a route's diagnostic slot: its limits, weight, enable and negation
 * flags, an optional processor, child parameters and an optional main parameter. FromProcessor is
 * the factory that fills the common fields with defaults and normalizes inputs that the primary
 * constructor stores exactly as given.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Параметр диагностического слота маршрута.
/// </summary>
/// <param name="SubParameters">Дочерние параметры альтернативы, группы или суммируемого набора.</param>
/// <param name="LegacyVariables">Переменные legacy-процессора.</param>
public sealed record DiagnosisParameterRecord(
    int Id,
    string Name,
    DiagnosisParameterKind Kind,
    int? FulcrumNo,
    int? TargetNo,
    int UseCount,
    double? LoLimit,
    double? HiLimit,
    double? LoLimitDefault,
    double? HiLimitDefault,
    double Weight,
    bool Enabled,
    bool IsNot,
    ProcessorRecord? Processor,
    IReadOnlyList<DiagnosisParameterRecord> SubParameters,
    int? DiagnosticRouteId = null,
    int? RouteItemId = null,
    string? SourceTagAddr = null,
    DiagnosisParameterRecord? MainParameter = null,
    IReadOnlyDictionary<string, double>? LegacyVariables = null,
    string? DefectGroup = null)
{
    /// <summary>
    /// DiagnosticRouteId, RouteItemId and SourceTagAddr are left null; callers that need them can
    /// set them afterwards with a with-expression. The defaults are weight 1.0, enabled, not
    /// negated and use count 0.
    /// </summary>
    public static DiagnosisParameterRecord FromProcessor(
        int id,
        string name,
        DiagnosisParameterKind kind,
        ProcessorRecord? processor,
        int? fulcrumNo = null,
        int? targetNo = null,
        IReadOnlyList<DiagnosisParameterRecord>? subParameters = null,
        double? loLimit = null,
        double? hiLimit = null,
        double? loLimitDefault = null,
        double? hiLimitDefault = null,
        double weight = 1.0,
        int useCount = 0,
        bool enabled = true,
        bool isNot = false,
        DiagnosisParameterRecord? mainParameter = null,
        IReadOnlyDictionary<string, double>? legacyVariables = null,
        string? defectGroup = null)
    {
        // A null subParameters becomes an empty list, so SubParameters from this factory is never
        // null. defectGroup is passed through
        // DiagnosticLegacyDefectGroupClassifier.NormalizeGroup, a step that direct construction
        // skips.
        return new DiagnosisParameterRecord(
            Id: id,
            Name: name,
            Kind: kind,
            FulcrumNo: fulcrumNo,
            TargetNo: targetNo,
            UseCount: useCount,
            LoLimit: loLimit,
            HiLimit: hiLimit,
            LoLimitDefault: loLimitDefault,
            HiLimitDefault: hiLimitDefault,
            Weight: weight,
            Enabled: enabled,
            IsNot: isNot,
            Processor: processor,
            SubParameters: subParameters ?? [],
            MainParameter: mainParameter,
            LegacyVariables: legacyVariables,
            DefectGroup: DiagnosticLegacyDefectGroupClassifier.NormalizeGroup(defectGroup));
    }
}
