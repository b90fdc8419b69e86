/*
 * Turns an export definition made of parameter templates and per-point instances into a legacy
 * diagnosis parameter export with its route bindings. Build walks the instances in list order and
 * looks up each one's template by key. For each instance it derives an id, an optional dependency
 * id, a route item and a variable set, and fills text fields by substituting placeholders in the
 * template strings. Instance values override template values wherever both exist. Dependencies and
 * borrowed route selectors are found by searching the same instance list for another template key
 * at the same target point. Without a route map, a selector that allows it gets a synthetic route
 * item computed from the point and direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyReferenceExportBuilder
{
    /// <summary>
    /// Both lists must be non-empty. An instance whose template key is unknown, whose dependency
    /// cannot be found, or whose route cannot be matched stops the whole build with
    /// InvalidOperationException.
    /// </summary>
    public static LegacyDiesDiagnosisParameterExport Build(DiagnosticLegacyReferenceExportDefinition definition)
    {
        if (definition.Templates.Count == 0)
            throw new InvalidOperationException("Reference export definition не содержит шаблонов параметров.");
        if (definition.Instances.Count == 0)
            throw new InvalidOperationException("Reference export definition не содержит экземпляров параметров.");

        // Template keys are matched case-insensitively, so two keys differing only in case make
        // ToDictionary throw.
        var templates = definition.Templates.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
        var parameters = new List<LegacyDiesDiagnosisParameterDto>();
        var bindings = new List<LegacyDiesDiagnosisRouteBindingDto>();
        var generated = new Dictionary<DiagnosticLegacyReferenceInstanceKey, LegacyDiesDiagnosisParameterDto>();
        // Pre-incremented when each parameter is built, so SortOrder starts at 1 and follows
        // instance order. The matching binding reuses the same value.
        var rowIndex = 0;

        foreach (var instance in definition.Instances)
        {
            if (!templates.TryGetValue(instance.TemplateKey, out var template))
                throw new InvalidOperationException($"Шаблон '{instance.TemplateKey}' не найден для targetPoint={instance.TargetPoint}.");

            // An explicit instance id wins. Otherwise, for example, prefix 12 and point 3 give
            // 12003.
            var id = instance.Id ?? BuildParameterId(template.IdPrefix, instance.TargetPoint);
            var dependencyId = ResolveDependencyId(instance, template, templates, definition.Instances);
            var route = ResolveRouteItem(definition, instance, template);
            var vars = BuildVariables(definition, instance.TargetPoint);

            var renderedName = Format(template.NameTemplate, instance.TargetPoint, dependencyId, instance.Name);
            // A template without a ProcessorName reuses its NameTemplate, so the processor name
            // then equals the rendered parameter name.
            var processor = new LegacyDiesProcessorDto(
                Format(template.ProcessorName ?? template.NameTemplate, instance.TargetPoint, dependencyId, instance.Name),
                instance.ChannelId,
                instance.TargetEntryNo ?? template.TargetEntryNo,
                template.UserCreated,
                template.ManualInput,
                Format(template.HiLimitScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.LoLimitScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.DPSetScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.MainDPScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.Algorithm, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.LeftBoundScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.RightBoundScript, instance.TargetPoint, dependencyId, instance.Name),
                Format(template.GearMeshFrequencyScript, instance.TargetPoint, dependencyId, instance.Name),
                (long)template.ProcFlags,
                (int)template.ProcScheme,
                template.Model,
                template.PolynomialPower);

            // Fulcrum and target numbers default to the instance's target point. The template's
            // defect group passes through the classifier's normalisation only when the instance
            // has none.
            var value = new LegacyDiesDiagnosisParameterDto(
                Id: id,
                Name: renderedName,
                Kind: template.Kind.ToString(),
                FulcrumNo: instance.FulcrumNo ?? instance.TargetPoint,
                TargetNo: instance.TargetNo ?? instance.TargetPoint,
                UseCount: instance.UseCount ?? template.UseCount,
                LoLimit: instance.LoLimit ?? template.LoLimit,
                HiLimit: instance.HiLimit ?? template.HiLimit,
                LoLimitDefault: instance.LoLimitDefault ?? template.LoLimitDefault,
                HiLimitDefault: instance.HiLimitDefault ?? template.HiLimitDefault,
                Weight: instance.Weight ?? template.Weight,
                Enabled: instance.Enabled ?? template.Enabled,
                IsNot: instance.IsNot ?? template.IsNot,
                LegacyVariables: vars,
                DefectGroup: DiagnosticLegacyDefectGroupClassifier.NormalizeGroup(instance.DefectGroup ?? template.DefectGroup),
                Processor: processor,
                DiagnosticRouteId: definition.DiagnosticRouteId,
                RouteItemId: route?.RouteItemId,
                SourceTagAddr: route?.TagAddr,
                SortOrder: ++rowIndex);

            parameters.Add(value);
            generated[new DiagnosticLegacyReferenceInstanceKey(instance.TemplateKey, instance.TargetPoint)] = value;

            // A binding is emitted only for parameters whose route resolved, so there can be fewer
            // bindings than parameters.
            if (route is not null)
                bindings.Add(new LegacyDiesDiagnosisRouteBindingDto(id, definition.DiagnosticRouteId, route.RouteItemId, route.TagAddr, rowIndex));
        }

        return new LegacyDiesDiagnosisParameterExport(definition.Uid, parameters, bindings, definition.Source);
    }

    /// <summary>
    /// Returns the id of the parameter this instance depends on, computed the same way Build
    /// computes ids. The dependency may come later in the list, because the search covers all
    /// instances and not only the ones already built.
    /// </summary>
    private static int? ResolveDependencyId(
        DiagnosticLegacyReferenceParameterInstance instance,
        DiagnosticLegacyReferenceParameterTemplate template,
        IReadOnlyDictionary<string, DiagnosticLegacyReferenceParameterTemplate> templates,
        IReadOnlyList<DiagnosticLegacyReferenceParameterInstance> instances)
    {
        if (instance.DependencyId.HasValue)
            return instance.DependencyId.Value;

        // The instance's dependency key takes precedence. A blank key on both instance and
        // template means no dependency.
        var dependencyKey = instance.DependencyTemplateKey ?? template.DependencyTemplateKey;
        if (string.IsNullOrWhiteSpace(dependencyKey))
            return null;

        // The first instance with the dependency key at the same target point is used, so
        // duplicates after it are ignored.
        var dependencyInstance = instances.FirstOrDefault(x =>
            string.Equals(x.TemplateKey, dependencyKey, StringComparison.OrdinalIgnoreCase) &&
            x.TargetPoint == instance.TargetPoint);

        if (dependencyInstance is null)
            throw new InvalidOperationException($"Для шаблона '{template.Key}' targetPoint={instance.TargetPoint} не найден dependency '{dependencyKey}'.");

        // This check is needed because an instance can exist under a key that has no template. The
        // dependency template's prefix is required to rebuild its default id.
        if (!templates.TryGetValue(dependencyKey, out var dependencyTemplate))
            throw new InvalidOperationException($"Dependency-шаблон '{dependencyKey}' не найден.");

        return dependencyInstance.Id ?? BuildParameterId(dependencyTemplate.IdPrefix, dependencyInstance.TargetPoint);
    }

    /// <summary>
    /// Returns null when no selector applies. Otherwise it returns either a synthetic item, when
    /// the route map is empty and fallback is allowed, or the best match from the route map.
    /// </summary>
    private static DiagnosticLegacyDat1MeasurementRouteItem? ResolveRouteItem(
        DiagnosticLegacyReferenceExportDefinition definition,
        DiagnosticLegacyReferenceParameterInstance instance,
        DiagnosticLegacyReferenceParameterTemplate template)
    {
        var selector = instance.RouteSelector ?? template.RouteSelector;

        // A selector is borrowed from a dependency instance, or from its template, only when
        // neither this instance nor its template has one. If no such instance exists at this
        // point, the selector stays null and the parameter gets no route.
        if (selector is null && !string.IsNullOrWhiteSpace(template.RouteSelectorDependencyTemplateKey))
        {
            var dependencyInstance = definition.Instances.FirstOrDefault(x =>
                string.Equals(x.TemplateKey, template.RouteSelectorDependencyTemplateKey, StringComparison.OrdinalIgnoreCase) &&
                x.TargetPoint == instance.TargetPoint);

            if (dependencyInstance is not null)
            {
                var dependencyTemplate = definition.Templates.FirstOrDefault(x =>
                    string.Equals(x.Key, dependencyInstance.TemplateKey, StringComparison.OrdinalIgnoreCase));

                selector = dependencyInstance.RouteSelector ?? dependencyTemplate?.RouteSelector;
            }
        }

        if (selector is null)
            return null;

        // A null or empty route map is an error only for selectors without synthetic fallback.
        if (definition.RouteItems is null || definition.RouteItems.Count == 0)
        {
            if (selector.AllowSyntheticFallback)
                return BuildFallbackRouteItem(definition, instance.TargetPoint, selector);

            throw new InvalidOperationException($"Route-map не передан, а шаблон '{template.Key}' требует locator/route-selector.");
        }

        var targetPoint = instance.TargetPoint;

        // Text fields are compared trimmed and case-insensitively, and blank counts as null, so a
        // blank selector field matches only blank route fields. Upper frequency is checked only
        // when the selector requires one. Among several matches, the one with the most records
        // wins, and ties go to the lowest RouteItemId.
        var match = definition.RouteItems
            .Where(x => x.PtNo == targetPoint)
            .Where(x => string.Equals(Normalize(x.TypeName), Normalize(selector.TypeName), StringComparison.OrdinalIgnoreCase))
            .Where(x => string.Equals(Normalize(x.ModeName), Normalize(selector.ModeName), StringComparison.OrdinalIgnoreCase))
            .Where(x => string.Equals(NormalizeDirection(x.DirectionName), NormalizeDirection(selector.Direction), StringComparison.OrdinalIgnoreCase))
            .Where(x => string.Equals(Normalize(x.UnitsName), Normalize(selector.UnitsName), StringComparison.OrdinalIgnoreCase))
            .Where(x => string.Equals(Normalize(x.LowHighName), Normalize(selector.FrequencyType), StringComparison.OrdinalIgnoreCase))
            .Where(x => selector.RequiredUpperFreq is null || x.UpperFreq == selector.RequiredUpperFreq.Value)
            .OrderByDescending(x => x.RecordCount)
            .ThenBy(x => x.RouteItemId)
            .FirstOrDefault();

        // A selector that exists but matches nothing is fatal, and the message lists every
        // selector criterion used in the filter above.
        if (match is null)
            throw new InvalidOperationException($"В route-map не найден locator для template='{template.Key}', point={targetPoint}, direction={selector.Direction}, mode={selector.ModeName}, lowHigh={selector.FrequencyType}, upper={selector.RequiredUpperFreq}, units={selector.UnitsName}.");

        return match;
    }

    /// <summary>
    /// Builds a route item whose numbers depend only on point and direction, so repeated exports
    /// give the same ids. It carries no measurements: counts are zero and times are null.
    /// </summary>
    private static DiagnosticLegacyDat1MeasurementRouteItem BuildFallbackRouteItem(
        DiagnosticLegacyReferenceExportDefinition definition,
        int targetPoint,
        DiagnosticLegacyReferenceRouteSelector selector)
    {
        // NormalizeDirection maps aliases to canonical names before lowering. A missing or
        // unrecognised direction falls back to 1, the same as vertical.
        var dir = NormalizeDirection(selector.Direction)?.ToLowerInvariant() switch
        {
            "vert" => 1,
            "horiz" => 2,
            "axial" => 3,
            _ => 1
        };

        // For point 7 with a horizontal direction (2), the tag address is 72 and the route item id
        // is 7000000 + 200000 + 1001 = 7201001.
        var stableTagAddr = targetPoint * 10 + dir;
        var stableRouteItemId = targetPoint * 1000000 + dir * 100000 + 1001;
        // A missing required upper frequency becomes 0, and that 0 appears in the route key below.
        var upperFreq = selector.RequiredUpperFreq.GetValueOrDefault();

        return new DiagnosticLegacyDat1MeasurementRouteItem(
            RouteKey: $"{definition.UnitId ?? "legacy"}|pt={targetPoint}|type={selector.TypeName}|mode={selector.ModeName}|dir={selector.Direction}|units={selector.UnitsName}|lowHigh={selector.FrequencyType}|upper={upperFreq}",
            RouteItemId: stableRouteItemId,
            ChannelNo: stableTagAddr,
            TagAddr: stableTagAddr.ToString(CultureInfo.InvariantCulture),
            SpectrumVariant: null,
            UnitId: definition.UnitId ?? "legacy",
            PtNo: targetPoint,
            TypeName: selector.TypeName,
            ModeName: selector.ModeName,
            DirectionName: selector.Direction,
            UnitsName: selector.UnitsName,
            ScaleName: "Lin",
            DevTypeName: null,
            LowHighName: selector.FrequencyType,
            UpperFreq: upperFreq,
            Size: 0,
            RecordCount: 0,
            EarliestMeasurementTime: null,
            LatestMeasurementTime: null,
            LatestRecordIndex: 0,
            RecordIndexes: Array.Empty<int>());
    }

    /// <summary>
    /// Gives each name two spellings, looked up case-insensitively. Both target-point entries carry
    /// the instance's target point.
    /// </summary>
    private static IReadOnlyDictionary<string, double> BuildVariables(
        DiagnosticLegacyReferenceExportDefinition definition,
        int targetPoint)
    {
        return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Fo"] = definition.Fo,
            ["F0"] = definition.Fo,
            ["rpm"] = definition.Rpm,
            ["rotationRpm"] = definition.Rpm,
            ["targetPoint"] = targetPoint,
            ["bearingNo"] = targetPoint
        };
    }

    /// <summary>
    /// For example, prefix 5 and point 42 give 5042.
    /// </summary>
    private static int BuildParameterId(int prefix, int targetPoint)
    {
        return prefix * 1000 + targetPoint;
    }

    /// <summary>
    /// Replaces point, name and dependency placeholders case-insensitively. When the name is blank
    /// or there is no dependency, the corresponding placeholders stay in the text unchanged.
    /// </summary>
    private static string Format(string? template, int targetPoint, int? dependencyId, string? instanceName)
    {
        // A null, empty or whitespace-only template is returned as it is, with no substitution.
        if (string.IsNullOrWhiteSpace(template))
            return template!;

        var result = template
            .Replace("{point}", targetPoint.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{targetPoint}", targetPoint.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{bearing}", targetPoint.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

        // A blank instance name leaves "{name}" literally in the output.
        if (!string.IsNullOrWhiteSpace(instanceName))
            result = result.Replace("{name}", instanceName, StringComparison.OrdinalIgnoreCase);

        if (dependencyId.HasValue)
        {
            // "{dependency}" and "{dependencyId}" render as the id, e.g. "12"; "{dep}" renders as
            // "p12".
            result = result
                .Replace("{dependency}", dependencyId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{dependencyId}", dependencyId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{dep}", "p" + dependencyId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    /// <summary>
    /// Collapses null, empty and whitespace-only values to null and trims the rest, so route fields
    /// and selector fields compare on equal terms.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Maps English and Cyrillic short and long forms to Horiz, Vert or Axial. Any other value
    /// comes back trimmed with its own casing, and then matches only by a case-insensitive
    /// comparison.
    /// </summary>
    private static string? NormalizeDirection(string? value)
    {
        var normalized = Normalize(value)?.ToLowerInvariant();

        return normalized switch
        {
            "hor" or "гор" or "horiz" or "horizontal" or "h" or "г" => "Horiz",
            "вер" or "vert" or "vertical" or "v" or "в" => "Vert",
            "axial" or "ax" or "ос" or "a" or "о" => "Axial",
            _ => Normalize(value)
        };
    }
}
