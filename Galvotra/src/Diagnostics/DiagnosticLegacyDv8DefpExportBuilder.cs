/*
 * Assembles the legacy diagnosis-parameter export for unit ДВ-8 and hands it as one definition to
 * DiagnosticLegacyReferenceExportBuilder.Build. Build first fills every missing option from the
 * constants below, then BuildTemplates creates the СКЗ-А and ДефП templates plus, on request,
 * three velocity templates, and BuildInstances binds those templates to measurement points.
 * Templates and instances are linked only by the private key strings, so a key used in an instance
 * or as a dependency must match a template key exactly. Direction text is matched through
 * NormalizeDirection only when choosing the spectrum flag, accepting English and Cyrillic
 * abbreviations.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Legacy bearing export template for the ДВ-8 reference fixture.
///
/// Builds RMS-acceleration and bearing-defect parameters for the target
/// points, optionally adding the support velocity parameters, and passes
/// them to the generic reference export builder.
/// </summary>
public static class DiagnosticLegacyDv8DefpExportBuilder
{
    public const int DefaultUid = 8;
    public const int DefaultDiagnosticRouteId = 7001;
    public const double DefaultRpm = 994.18;
    /// <summary>
    /// Equals 994.18 / 60, about 16.57 revolutions per second; Build derives fo from the resolved
    /// rpm instead, so this matches the exported Fo only when Rpm is left at its default.
    /// </summary>
    public const double DefaultFo = DefaultRpm / 60.0;
    public const double DefaultLeftFrequency = 1d;
    public const double DefaultRightFrequency = 10000d;
    public const string DefaultDirection = "Vert";
    public const string DefaultFrequencyType = "High";
    public const string DefaultAcsMode = "Ordinary";
    public const int DefaultUpperFreq = 10000;

    /// <summary>
    /// Velocity defaults describe a fixed 10..1000 Hz low band, separate from the 1..10000 Hz high
    /// band used for acceleration.
    /// </summary>
    public const double DefaultVelocityLeftFrequency = 10d;
    public const double DefaultVelocityRightFrequency = 1000d;
    public const string DefaultVelocityFrequencyType = "Low";
    public const string DefaultVelocityAcsMode = "Ordinary";
    public const int DefaultVelocityUpperFreq = 1000;

    /// <summary>
    /// These keys are the join between templates and instances, and ДефП names СКЗ-А through them
    /// as dependency and selector source.
    /// </summary>
    private const string SkzATemplateKey = "skz-a";
    private const string DefpTemplateKey = "defp";
    private const string VelocityVertTemplateKey = "velocity-v";
    private const string VelocityHorizTemplateKey = "velocity-h";
    private const string VelocityAxialTemplateKey = "velocity-a";

    public static LegacyDiesDiagnosisParameterExport Build(
        DiagnosticLegacyDv8DefpExportOptions? options = null)
    {
        // A null options object is treated the same as one with every field unset.
        options ??= new DiagnosticLegacyDv8DefpExportOptions();

        var uid = options.Uid ?? DefaultUid;
        var diagnosticRouteId = options.DiagnosticRouteId ?? DefaultDiagnosticRouteId;
        var rpm = options.Rpm ?? DefaultRpm;
        // Fo follows the resolved rpm unless given, so Rpm 1500 without Fo yields 1500 / 60 = 25.
        var fo = options.Fo ?? (rpm / 60.0);
        // A null or empty list falls back to points 3 and 4; duplicates are kept, so a point
        // listed twice gets two СКЗ-А/ДефП pairs.
        var targetPoints = options.TargetPoints is { Count: > 0 }
            ? options.TargetPoints
            : [3, 4];
        // Normalize only trims and maps blank text to null, so "  гор " becomes "гор" in the
        // selector and Source text, while the flag logic still reads it as horizontal.
        var direction = Normalize(options.Direction) ?? DefaultDirection;
        var frequencyType = Normalize(options.FrequencyType) ?? DefaultFrequencyType;
        var acsMode = Normalize(options.AcsMode) ?? DefaultAcsMode;
        var upper = options.RequiredUpperFreq ?? DefaultUpperFreq;
        var leftFrequency = options.LeftFrequency ?? DefaultLeftFrequency;
        var rightFrequency = options.RightFrequency ?? DefaultRightFrequency;
        // Only an explicit true enables velocities; null and false both leave them off.
        var includeVelocities = options.IncludeSupportVelocities == true;
        var velocityLeftFrequency = options.VelocityLeftFrequency ?? DefaultVelocityLeftFrequency;
        var velocityRightFrequency = options.VelocityRightFrequency ?? DefaultVelocityRightFrequency;

        // The synthetic route is allowed only when the caller supplies no route items, either null
        // or an empty list.
        var selector = new DiagnosticLegacyReferenceRouteSelector(
            TypeName: "Spectrum",
            ModeName: acsMode,
            Direction: direction,
            UnitsName: "Accel",
            FrequencyType: frequencyType,
            RequiredUpperFreq: upper,
            AllowSyntheticFallback: options.RouteItems is null || options.RouteItems.Count == 0);

        var templates = BuildTemplates(
            selector,
            leftFrequency,
            rightFrequency,
            direction,
            includeVelocities,
            velocityLeftFrequency,
            velocityRightFrequency);
        // ToArray runs the lazy iterator once, so the definition holds a fixed instance list.
        var instances = BuildInstances(targetPoints, includeVelocities).ToArray();

        // The Source text prints Fo in round-trip G17 but the band limits in G6, so a limit of
        // 12345.678 would appear as "12345.7" there while the templates keep full precision.
        return DiagnosticLegacyReferenceExportBuilder.Build(
            new DiagnosticLegacyReferenceExportDefinition(
                Uid: uid,
                DiagnosticRouteId: diagnosticRouteId,
                Rpm: rpm,
                Fo: fo,
                Templates: templates,
                Instances: instances,
                RouteItems: options.RouteItems,
                UnitId: "ДВ-8",
                Source:
                    "dv8-reference-fixture: generic reference-template export; " +
                    $"Fo={fo.ToString("G17", CultureInfo.InvariantCulture)}; direction={direction}; " +
                    $"{leftFrequency.ToString("G6", CultureInfo.InvariantCulture)}.." +
                    $"{rightFrequency.ToString("G6", CultureInfo.InvariantCulture)} Гц; velocities={(includeVelocities ? "on" : "off")}"));
    }

    /// <summary>
    /// Both acceleration templates share the one caller-derived selector; ДефП carries a formula
    /// rather than bounds, and with Fo at 25 its expression 10 * (1 + Fo / 50) works out to 15.
    /// </summary>
    private static IReadOnlyList<DiagnosticLegacyReferenceParameterTemplate> BuildTemplates(
        DiagnosticLegacyReferenceRouteSelector selector,
        double leftFrequency,
        double rightFrequency,
        string direction,
        bool includeVelocities,
        double velocityLeftFrequency,
        double velocityRightFrequency)
    {
        // The СКЗ-А template is listed first because the ДефП template refers to it by key as both
        // dependency and route-selector source.
        var templates = new List<DiagnosticLegacyReferenceParameterTemplate>
        {
            new(
                Key: SkzATemplateKey,
                IdPrefix: 83,
                NameTemplate: "СКЗ-А {point}-1",
                Kind: DiagnosisParameterKind.R,
                ProcScheme: LegacyProcScheme.Rms,
                ProcFlags: BuildSkzAFlags(direction),
                ProcessorName: "СКЗ-А",
                LeftBoundScript: leftFrequency.ToString("G17", CultureInfo.InvariantCulture),
                RightBoundScript: rightFrequency.ToString("G17", CultureInfo.InvariantCulture),
                RouteSelector: selector,
                DefectGroup: "Подшипники"),
            new(
                Key: DefpTemplateKey,
                IdPrefix: 84,
                NameTemplate: "ДефП {point}-1 / Дефект подшипника {point}",
                Kind: DiagnosisParameterKind.User,
                ProcScheme: LegacyProcScheme.User,
                ProcFlags: LegacyProcFlags.None,
                ProcessorName: "ДефП",
                MainDPScript: "10 * (1 + Fo / 50)",
                DPSetScript: "{dep}",
                DependencyTemplateKey: SkzATemplateKey,
                RouteSelectorDependencyTemplateKey: SkzATemplateKey,
                DefectGroup: "Подшипники"),
        };

        // Velocity templates are appended after the acceleration pair and take the velocity band,
        // not the caller's acceleration bounds.
        if (includeVelocities)
        {
            // The vertical template always uses DefaultDirection "Vert", whatever direction the
            // caller chose for acceleration.
            templates.Add(BuildVelocityTemplate(
                VelocityVertTemplateKey,
                851,
                "В.Виброскорость {point}-1",
                "В.Виброскорость",
                DefaultDirection,
                velocityLeftFrequency,
                velocityRightFrequency));
            templates.Add(BuildVelocityTemplate(
                VelocityHorizTemplateKey,
                852,
                "Г.Виброскорость {point}-1",
                "Г.Виброскорость",
                "Horiz",
                velocityLeftFrequency,
                velocityRightFrequency));
            templates.Add(BuildVelocityTemplate(
                VelocityAxialTemplateKey,
                853,
                "О.Виброскорость {point}-1",
                "О.Виброскорость",
                "Axial",
                velocityLeftFrequency,
                velocityRightFrequency));
        }

        return templates;
    }

    /// <summary>
    /// Velocity templates always use the fixed low-band selector and allow the synthetic route,
    /// independent of the caller's acceleration settings.
    /// </summary>
    private static DiagnosticLegacyReferenceParameterTemplate BuildVelocityTemplate(
        string key,
        int idPrefix,
        string nameTemplate,
        string processorName,
        string direction,
        double leftFrequency,
        double rightFrequency) =>
        new(
            Key: key,
            IdPrefix: idPrefix,
            NameTemplate: nameTemplate,
            Kind: DiagnosisParameterKind.R,
            ProcScheme: LegacyProcScheme.Rms,
            ProcFlags: BuildVelocityFlags(direction),
            ProcessorName: processorName,
            LeftBoundScript: leftFrequency.ToString("G17", CultureInfo.InvariantCulture),
            RightBoundScript: rightFrequency.ToString("G17", CultureInfo.InvariantCulture),
            RouteSelector: new DiagnosticLegacyReferenceRouteSelector(
                TypeName: "Spectrum",
                ModeName: DefaultVelocityAcsMode,
                Direction: direction,
                UnitsName: "Accel",
                FrequencyType: DefaultVelocityFrequencyType,
                RequiredUpperFreq: DefaultVelocityUpperFreq,
                AllowSyntheticFallback: true));

    /// <summary>
    /// Instances are produced lazily: all acceleration pairs come first, in ascending point order,
    /// then the fixed velocity set.
    /// </summary>
    private static IEnumerable<DiagnosticLegacyReferenceParameterInstance> BuildInstances(
        IEnumerable<int> targetPoints,
        bool includeVelocities)
    {
        // OrderBy sorts ascending and keeps duplicates, so points [4, 3, 4] give 3, 4, 4.
        foreach (var targetPoint in targetPoints.OrderBy(x => x))
        {
            yield return new DiagnosticLegacyReferenceParameterInstance(
                TemplateKey: SkzATemplateKey,
                TargetPoint: targetPoint);
            // Each ДефП instance follows its СКЗ-А instance for the same point, which it names as
            // dependency and route-selector source; points 4 and above get weight 2, lower points 0.5.
            yield return new DiagnosticLegacyReferenceParameterInstance(
                TemplateKey: DefpTemplateKey,
                TargetPoint: targetPoint,
                Weight: targetPoint >= 4
                    ? 2d
                    : 0.5);
        }

        // Without velocities the sequence ends after the acceleration pairs.
        if (!includeVelocities)
        {
            yield break;
        }

        // Velocity instances ignore targetPoints and always cover points 1 to 4, each with weight
        // 0.
        foreach (var pair in EnumerateSupportVelocityInstances())
        {
            yield return new DiagnosticLegacyReferenceParameterInstance(
                TemplateKey: pair.Template,
                TargetPoint: pair.Point,
                Weight: 0);
        }
    }

    /// <summary>
    /// Yields ten fixed pairs: points 1 and 4 get vertical and horizontal only, points 2 and 3 also
    /// get axial.
    /// </summary>
    private static IEnumerable<(int Point, string Template)> EnumerateSupportVelocityInstances()
    {
        yield return (1, VelocityVertTemplateKey);
        yield return (1, VelocityHorizTemplateKey);
        yield return (2, VelocityVertTemplateKey);
        yield return (2, VelocityHorizTemplateKey);
        yield return (2, VelocityAxialTemplateKey);
        yield return (3, VelocityVertTemplateKey);
        yield return (3, VelocityHorizTemplateKey);
        yield return (3, VelocityAxialTemplateKey);
        yield return (4, VelocityVertTemplateKey);
        yield return (4, VelocityHorizTemplateKey);
    }

    /// <summary>
    /// СКЗ-А reads the high band with both bounds taken as frequencies from ordinary spectra, plus
    /// the flag for its direction.
    /// </summary>
    private static LegacyProcFlags BuildSkzAFlags(string direction) =>
        LegacyProcFlags.HighFreq
        | LegacyProcFlags.LeftUseFreq
        | LegacyProcFlags.RightUseFreq
        | LegacyProcFlags.OrdSpectra
        | DirectionFlag(direction);

    /// <summary>
    /// Velocity parameters differ from СКЗ-А by using the low band and adding SpeedSpectra.
    /// </summary>
    private static LegacyProcFlags BuildVelocityFlags(string direction) =>
        LegacyProcFlags.LowFreq
        | LegacyProcFlags.LeftUseFreq
        | LegacyProcFlags.RightUseFreq
        | LegacyProcFlags.OrdSpectra
        | LegacyProcFlags.SpeedSpectra
        | DirectionFlag(direction);

    /// <summary>
    /// The direction is first mapped to its canonical word and then lowercased, so "г" becomes
    /// "Horiz", then "horiz", then HorzSpectra; null or an unrecognised word falls to
    /// AllDirSpectra.
    /// </summary>
    private static LegacyProcFlags DirectionFlag(string direction) =>
        NormalizeDirection(direction)?.ToLowerInvariant() switch
        {
            "vert" => LegacyProcFlags.VertSpectra,
            "horiz" => LegacyProcFlags.HorzSpectra,
            "axial" => LegacyProcFlags.AxialSpectra,
            _ => LegacyProcFlags.AllDirSpectra,
        };

    /// <summary>
    /// Returns null for null, empty or whitespace input, which lets callers chain ?? to a default.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? NormalizeDirection(string? value)
    {
        // Lowercasing serves only the match below; "VERT" and "в" both map to "Vert".
        var normalized = Normalize(value)?.ToLowerInvariant();
        // An unmatched value is returned trimmed in its original case, so "Radial" comes back as
        // "Radial" and DirectionFlag then picks AllDirSpectra.
        return normalized switch
        {
            "hor" or "гор" or "horiz" or "horizontal" or "h" or "г"
                => "Horiz",
            "вер" or "vert" or "vertical" or "v" or "в"
                => DefaultDirection,
            "axial" or "ax" or "ос" or "a" or "о"
                => "Axial",
            _ => Normalize(value),
        };
    }
}
