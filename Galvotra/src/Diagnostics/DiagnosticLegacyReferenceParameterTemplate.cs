/*
 * Groups a diagnostic parameter template's key, naming, kind and legacy processing settings with
 * optional scripts, limits and dependency keys into one immutable value.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Only the first six values are required; the others default to null, zero or false, except
/// UseCount and Weight, which default to 1, and Enabled, which defaults to true. Record equality
/// compares every positional value.
/// </summary>
public sealed record DiagnosticLegacyReferenceParameterTemplate(
    string Key,
    int IdPrefix,
    string NameTemplate,
    DiagnosisParameterKind Kind,
    LegacyProcScheme ProcScheme,
    LegacyProcFlags ProcFlags,
    string? ProcessorName = null,
    string? HiLimitScript = null,
    string? LoLimitScript = null,
    string? DPSetScript = null,
    string? MainDPScript = null,
    string? Algorithm = null,
    string? LeftBoundScript = null,
    string? RightBoundScript = null,
    string? GearMeshFrequencyScript = null,
    string? DependencyTemplateKey = null,
    string? RouteSelectorDependencyTemplateKey = null,
    DiagnosticLegacyReferenceRouteSelector? RouteSelector = null,
    int TargetEntryNo = 0,
    int UseCount = 1,
    double? LoLimit = null,
    double? HiLimit = null,
    double? LoLimitDefault = null,
    double? HiLimitDefault = null,
    double Weight = 1d,
    bool Enabled = true,
    bool IsNot = false,
    bool UserCreated = false,
    bool ManualInput = false,
    int Model = 0,
    int PolynomialPower = 0,
    string? DefectGroup = null);
