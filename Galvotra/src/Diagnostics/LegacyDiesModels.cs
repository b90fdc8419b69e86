namespace Galvotra.Diagnostics;

/// <summary>
/// Exported parameter rows extracted from legacy DIES <c>ENChiPar_List</c>.
/// </summary>
public sealed record LegacyDiesDiagnosisParameterExport(
    int Uid,
    IReadOnlyList<LegacyDiesDiagnosisParameterDto> Parameters,
    IReadOnlyList<LegacyDiesDiagnosisRouteBindingDto>? Bindings = null,
    string Source = "legacy-dies-export");

/// <summary>
/// Flattened DIES parameter row with both ENChiPar_List and defect-identifier details.
/// </summary>
public sealed record LegacyDiesDiagnosisParameterDto(
    int Id,
    string Name,
    string? Kind = null,
    int? FulcrumNo = null,
    int? TargetNo = null,
    int UseCount = 0,
    double? LoLimit = null,
    double? HiLimit = null,
    double? LoLimitDefault = null,
    double? HiLimitDefault = null,
    double Weight = 1,
    bool Enabled = true,
    bool IsNot = false,
    IReadOnlyDictionary<string, double>? LegacyVariables = null,
    string? DefectGroup = null,
    LegacyDiesProcessorDto? Processor = null,
    LegacyDiesDiagnosisParameterDto? MainParameter = null,
    IReadOnlyList<LegacyDiesDiagnosisParameterDto>? SubParameters = null,
    int? DiagnosticRouteId = null,
    int? RouteItemId = null,
    string? SourceTagAddr = null,
    int SortOrder = 0);
