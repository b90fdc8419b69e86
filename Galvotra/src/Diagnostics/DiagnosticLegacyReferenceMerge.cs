/*
 * Declares immutable records for a legacy reference parameter instance, its optional route
 * selector, and a key pairing template key with target point.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Every parameter has a default, so new DiagnosticLegacyReferenceRouteSelector() gives Spectrum,
/// Ordinary, Vert, Accel, High, upper frequency 10000 and fallback allowed; passing null explicitly
/// clears a field.
/// </summary>
public sealed record DiagnosticLegacyReferenceRouteSelector(
    string? TypeName = "Spectrum",
    string? ModeName = "Ordinary",
    string? Direction = "Vert",
    string? UnitsName = "Accel",
    string? FrequencyType = "High",
    int? RequiredUpperFreq = 10000,
    bool AllowSyntheticFallback = true);

/// <summary>
/// Only TemplateKey and TargetPoint are required; every other member defaults to null.
/// </summary>
public sealed record DiagnosticLegacyReferenceParameterInstance(
    string TemplateKey,
    int TargetPoint,
    int? Id = null,
    string? Name = null,
    string? DependencyTemplateKey = null,
    int? DependencyId = null,
    DiagnosticLegacyReferenceRouteSelector? RouteSelector = null,
    int? TargetEntryNo = null,
    int? FulcrumNo = null,
    int? TargetNo = null,
    int? UseCount = null,
    double? LoLimit = null,
    double? HiLimit = null,
    double? LoLimitDefault = null,
    double? HiLimitDefault = null,
    double? Weight = null,
    bool? Enabled = null,
    bool? IsNot = null,
    string? ChannelId = null,
    string? DefectGroup = null);

/// <summary>
/// Record struct equality compares both members, so instances sharing TemplateKey (case-sensitive)
/// and TargetPoint yield equal keys.
/// </summary>
internal readonly record struct DiagnosticLegacyReferenceInstanceKey(string TemplateKey, int TargetPoint);
