/*
 * Builds the user-facing diagnostic lists for the legacy unit model, working from parameter items
 * and state bindings. One list holds service-frequency parameters, which are then removed from the
 * main parameter list. Parameters with the "user" calculation scheme get dependency items, whose
 * formula aliases are resolved to other parameters by their own id or by their reference id. Those
 * dependency items then feed two further lists: impact entries, one per legacy-context variable,
 * and formula-role breakdowns. Every list is ordered by point number, with a missing number sorted
 * last, and then by parameter id.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Keeps only the parameters that IsLegacyServiceFrequencyParameter accepts and that no
    /// configuration-kind binding already covers. Each kept parameter gets its archive state
    /// candidates, its frequency kind and a reason text.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelServiceFrequencyParameterItem> BuildServiceFrequencyParameters(
        IReadOnlyList<LegacyUnitModelParameterItem> parameters,
        IReadOnlyList<LegacyUnitModelStateBindingItem> stateBindings)
    {
        if (parameters.Count == 0)
        {
            return Array.Empty<LegacyUnitModelServiceFrequencyParameterItem>();
        }

        // A binding counts as configuration only when its MatchKind starts with "конфигурация",
        // compared case-insensitively. The parameters it names drop out of the service-frequency
        // list.
        var configBoundParameterIds = stateBindings
            .Where(x => x.MatchKind.StartsWith("конфигурация", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.ParameterId)
            .ToHashSet();
        var archiveCandidatesByParameterId = BuildArchiveCandidatesByParameterId(stateBindings);

        return parameters
            .Where(IsLegacyServiceFrequencyParameter)
            .Where(x => !configBoundParameterIds.Contains(x.ParameterId))
            .Select(x =>
            {
                // When the parameter has no candidates, TryGetValue leaves the value null.
                archiveCandidatesByParameterId.TryGetValue(x.ParameterId, out var candidates);
                // The null is replaced with an empty array, so an item never carries a null
                // candidate list.
                candidates ??= Array.Empty<LegacyUnitModelBindingGapStateCandidate>();
                return new LegacyUnitModelServiceFrequencyParameterItem(
                    x.ParameterId,
                    x.Name,
                    x.PointNo,
                    x.BlockName,
                    x.Value,
                    LegacyServiceFrequencyKind(x.Name),
                    candidates,
                    BuildServiceFrequencyReason(x.Name));
            })
            .OrderBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// Always returns a new array. When there are no service-frequency items it is a plain copy.
    /// Otherwise it removes every parameter whose ParameterId appears in the service-frequency set.
    /// </summary>
    private static LegacyUnitModelParameterItem[] ExcludeServiceFrequencyParameters(
        IReadOnlyList<LegacyUnitModelParameterItem> parameters,
        IReadOnlyList<LegacyUnitModelServiceFrequencyParameterItem> serviceFrequencyParameters)
    {
        if (serviceFrequencyParameters.Count == 0)
        {
            return parameters.ToArray();
        }

        var serviceFrequencyParameterIds = serviceFrequencyParameters.Select(x => x.ParameterId).ToHashSet();
        return parameters.Where(x => !serviceFrequencyParameterIds.Contains(x.ParameterId)).ToArray();
    }

    /// <summary>
    /// Builds an index of all diagnostic parameters first, so that a user formula can resolve an
    /// alias to a parameter of any scheme. Items are made only for the user-scheme parameters.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelUserDependencyItem> BuildUserDependencies(
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        if (diagnosticParameters.Count == 0)
        {
            return Array.Empty<LegacyUnitModelUserDependencyItem>();
        }

        // Each parameter is indexed under its own id and under its reference id. Distinct stops it
        // being listed twice when the reference id is null or equal to its own id. Example:
        // parameter 12 with reference 40, followed in the input by parameter 40, gives key 12 →
        // [12] and key 40 → [12, 40].
        var parametersByAnyId = diagnosticParameters
            .SelectMany(p =>
            {
                var ids = new[] { p.ParameterId, p.ReferenceParameterId ?? p.ParameterId }.Distinct();
                return ids.Select(id => new { Id = id, Parameter = p });
            })
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.Select(v => v.Parameter).DistinctBy(v => v.ParameterId).ToArray());

        // Normalize is applied before the compare, so the match relies on Normalize for any case
        // or spacing differences.
        return diagnosticParameters
            .Where(x => Normalize(x.ProcSchemeName) == "user")
            .Select(x => BuildUserDependencyItem(x, parametersByAnyId, diagnosticParameters))
            .OrderBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// Resolves the formula's numeric aliases through the index and its named aliases through
    /// ResolveNamedDependencyAliases. It then works out the dependency status, the overall status
    /// and the calculation readiness, which depend on each other in that order.
    /// </summary>
    private static LegacyUnitModelUserDependencyItem BuildUserDependencyItem(
        LegacyUnitModelParameterItem item,
        IReadOnlyDictionary<int, LegacyUnitModelParameterItem[]> parametersByAnyId,
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        var aliases = ExtractDependencyAliases(item.FormulaFragments).ToArray();
        var namedAliases = ExtractNamedDependencyAliases(item, aliases).ToArray();
        var resolvedParameters = new List<LegacyUnitModelUserDependencyParameterReference>();
        var unresolvedAliases = new List<string>();
        var resolvedParameterIds = new HashSet<int>();

        foreach (var alias in aliases)
        {
            // An alias is unresolved when no id can be parsed from it, when the index has no such
            // key, or when the entry is empty.
            var aliasId = ParseDependencyAliasId(alias);
            if (!aliasId.HasValue || !parametersByAnyId.TryGetValue(aliasId.Value, out var targets) || targets.Length == 0)
            {
                unresolvedAliases.Add(alias);
                continue;
            }

            foreach (var target in targets)
            {
                // The set is shared by all aliases of this formula. A parameter reached through
                // two aliases is recorded once, under whichever alias came first.
                if (!resolvedParameterIds.Add(target.ParameterId))
                {
                    continue;
                }

                // When the target's own id equals the alias id, it was found by archive id.
                // Otherwise it was reached through another parameter's reference id.
                var resolutionKind = target.ParameterId == aliasId.Value ? "по архивному id ДП" : "по справочному id ДП";
                resolvedParameters.Add(new LegacyUnitModelUserDependencyParameterReference(
                    alias,
                    target.ParameterId,
                    target.Name,
                    target.PointNo,
                    target.BlockName,
                    target.ProcSchemeName,
                    resolutionKind));
            }
        }

        var namedDependencies = ResolveNamedDependencyAliases(item, namedAliases, diagnosticParameters).ToArray();
        var resolvedNamedAliases = namedDependencies.Select(x => x.Alias).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A named alias is reported as unresolved only if IsParameterLikeNamedDependencyAlias
        // accepts it and it is not among the resolved aliases, compared case-insensitively. Other
        // unmatched names are not listed.
        var unresolvedNamedAliases = namedAliases
            .Where(IsParameterLikeNamedDependencyAlias)
            .Where(x => !resolvedNamedAliases.Contains(x))
            .ToArray();

        // The text is empty when there are no fragments. BuildUserFormulaRoleItem checks its
        // length to decide whether a role item is worth making.
        var formulaText = item.FormulaFragments.Count == 0 ? string.Empty : string.Join("; ", item.FormulaFragments);
        var contextVariables = BuildLegacyContextVariables(item.Variables, namedDependencies).ToArray();
        var dependencyResolutionStatus = UserDependencyDependencyResolutionStatus(
            item,
            aliases,
            resolvedParameters,
            unresolvedAliases,
            namedAliases,
            namedDependencies,
            unresolvedNamedAliases);
        // The overall status takes the dependency status as input, so the dependency status must
        // be computed first.
        var resolutionStatus = UserDependencyResolutionStatus(item, contextVariables, dependencyResolutionStatus);
        var calculationDependencyInputs = BuildCalculationDependencyInputs(resolvedParameters, namedDependencies).ToArray();
        var legacyContextVariables = contextVariables.ToArray();
        var calculationReadinessStatus = UserCalculationReadinessStatus(dependencyResolutionStatus, legacyContextVariables);
        var calculationReadinessReason = BuildUserCalculationReadinessReason(
            calculationReadinessStatus,
            calculationDependencyInputs,
            legacyContextVariables,
            unresolvedAliases,
            unresolvedNamedAliases);

        return new LegacyUnitModelUserDependencyItem(
            item.ParameterId,
            item.Name,
            item.PointNo,
            item.BlockName,
            item.ReferenceParameterId,
            item.ReferenceParameterName,
            item.ReferenceMatchKind,
            formulaText,
            aliases,
            resolvedParameters,
            unresolvedAliases,
            namedAliases,
            namedDependencies,
            unresolvedNamedAliases,
            contextVariables,
            dependencyResolutionStatus,
            calculationDependencyInputs,
            legacyContextVariables,
            calculationReadinessStatus,
            calculationReadinessReason,
            item.Variables,
            resolutionStatus,
            BuildUserDependencyReason(item, aliases, resolvedParameters, unresolvedAliases, namedAliases, namedDependencies, unresolvedNamedAliases, contextVariables, dependencyResolutionStatus, resolutionStatus));
    }

    /// <summary>
    /// Makes one impact entry for each distinct legacy-context variable of each user dependency.
    /// Dependencies that have no context variables add nothing.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelLegacyContextImpactItem> BuildLegacyContextImpactItems(
        IReadOnlyList<LegacyUnitModelUserDependencyItem> userDependencies,
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        if (userDependencies.Count == 0 || diagnosticParameters.Count == 0)
        {
            return Array.Empty<LegacyUnitModelLegacyContextImpactItem>();
        }

        // When several parameters share an id, only the first one in input order is kept.
        var parametersById = diagnosticParameters
            .GroupBy(x => x.ParameterId)
            .ToDictionary(x => x.Key, x => x.First());
        var items = new List<LegacyUnitModelLegacyContextImpactItem>();

        foreach (var userDependency in userDependencies)
        {
            if (userDependency.LegacyContextVariables.Count == 0)
            {
                continue;
            }

            // The user parameter may be missing from the index, in which case its value and
            // HiLimit are passed on as null.
            parametersById.TryGetValue(userDependency.ParameterId, out var user);
            // The inputs are built once per dependency and shared by every context-variable entry
            // made for it.
            var dependencyInputs = BuildLegacyContextDependencyInputs(userDependency, parametersById).ToArray();
            // Variables that differ only in case, such as "Smax" and "SMAX", produce a single
            // entry, and the first spelling is kept.
            foreach (var contextVariable in userDependency.LegacyContextVariables.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                items.Add(new LegacyUnitModelLegacyContextImpactItem(
                    contextVariable,
                    userDependency.ParameterId,
                    userDependency.ParameterName,
                    userDependency.ParameterPointNo,
                    userDependency.ParameterBlockName,
                    user?.Value,
                    user?.HiLimit,
                    userDependency.FormulaText,
                    userDependency.CalculationReadinessStatus,
                    userDependency.CalculationDependencyInputs,
                    dependencyInputs,
                    userDependency.Variables,
                    BuildLegacyContextImpactReason(contextVariable, userDependency, dependencyInputs, user?.Value)));
            }
        }

        // Entries for "Smax" come first, then the other variables alphabetically ignoring case,
        // then by point number and id.
        return items
            .OrderBy(x => string.Equals(x.ContextVariable, "Smax", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(x => x.ContextVariable, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// A lazy iterator that merges the numeric and named resolutions into one input list, reading
    /// each parameter's archive value from the index.
    /// </summary>
    private static IEnumerable<LegacyUnitModelLegacyContextDependencyInput> BuildLegacyContextDependencyInputs(
        LegacyUnitModelUserDependencyItem userDependency,
        IReadOnlyDictionary<int, LegacyUnitModelParameterItem> parametersById)
    {
        // The key is alias plus id, for example "A12|12". The same parameter under two different
        // aliases yields two inputs. A named dependency with the same alias and id as an earlier
        // numeric one is skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var resolvedParameter in userDependency.ResolvedParameters)
        {
            var key = resolvedParameter.Alias + "|" + resolvedParameter.ParameterId.ToString(CultureInfo.InvariantCulture);
            if (!seen.Add(key))
            {
                continue;
            }

            // When the id is missing from the index, the input carries a null value rather than
            // being dropped.
            parametersById.TryGetValue(resolvedParameter.ParameterId, out var parameter);
            yield return new LegacyUnitModelLegacyContextDependencyInput(
                resolvedParameter.Alias,
                resolvedParameter.ParameterId,
                resolvedParameter.ParameterName,
                resolvedParameter.ParameterPointNo,
                resolvedParameter.ParameterBlockName,
                resolvedParameter.ProcSchemeName,
                parameter?.Value);
        }

        foreach (var namedDependency in userDependency.ResolvedNamedDependencies)
        {
            var key = namedDependency.Alias + "|" + namedDependency.ParameterId.ToString(CultureInfo.InvariantCulture);
            if (!seen.Add(key))
            {
                continue;
            }

            parametersById.TryGetValue(namedDependency.ParameterId, out var parameter);
            yield return new LegacyUnitModelLegacyContextDependencyInput(
                namedDependency.Alias,
                namedDependency.ParameterId,
                namedDependency.ParameterName,
                namedDependency.ParameterPointNo,
                namedDependency.ParameterBlockName,
                namedDependency.ProcSchemeName,
                parameter?.Value);
        }
    }

    /// <summary>
    /// Writes a one-line reason listing each input as alias-&gt;parameter, along with the archive
    /// value of the user parameter and its readiness status.
    /// </summary>
    private static string BuildLegacyContextImpactReason(
        string contextVariable,
        LegacyUnitModelUserDependencyItem userDependency,
        IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> dependencyInputs,
        double? userParameterValue)
    {
        var inputs = dependencyInputs.Count == 0
            ? "ДП-входы не найдены"
            : "ДП-входы: " + string.Join(", ", dependencyInputs.Select(x => $"{x.Alias}->ДП #{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName ?? "*"}"));
        // The value is formatted with "G9" in the invariant culture, so 1234.5 prints as "1234.5".
        // A null value prints the fallback text instead.
        var userValue = userParameterValue?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет архивного значения";

        return $"User ДП зависит от legacy-context '{contextVariable}'; архивное значение User ДП={userValue}; {inputs}; готовность={userDependency.CalculationReadinessStatus}. Для численной сверки нужно подать значение legacy-context и сравнить legacy/backend/manual варианты.";
    }

    /// <summary>
    /// Role items that come back null are filtered out. The Cast then narrows the nullable type
    /// before sorting.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelUserFormulaRoleItem> BuildUserFormulaRoleItems(
        IReadOnlyList<LegacyUnitModelUserDependencyItem> userDependencies,
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        if (userDependencies.Count == 0 || diagnosticParameters.Count == 0)
        {
            return Array.Empty<LegacyUnitModelUserFormulaRoleItem>();
        }

        var parametersById = diagnosticParameters
            .GroupBy(x => x.ParameterId)
            .ToDictionary(x => x.Key, x => x.First());

        return userDependencies
            .Select(x => BuildUserFormulaRoleItem(x, parametersById))
            .Where(x => x is not null)
            .Cast<LegacyUnitModelUserFormulaRoleItem>()
            .OrderBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    private static LegacyUnitModelUserFormulaRoleItem? BuildUserFormulaRoleItem(
        LegacyUnitModelUserDependencyItem userDependency,
        IReadOnlyDictionary<int, LegacyUnitModelParameterItem> parametersById)
    {
        // No item is made when the dependency's own parameter is not among the diagnostic
        // parameters.
        if (!parametersById.TryGetValue(userDependency.ParameterId, out var parameter))
        {
            return null;
        }

        var fragments = parameter.FormulaRoleFragments;
        // An item is skipped only when there are neither role fragments nor formula text. Formula
        // text with no fragments still gives an item, with empty role expressions.
        if (fragments.Count == 0 && userDependency.FormulaText.Length == 0)
        {
            return null;
        }

        var valueExpression = JoinRoleExpressions(fragments, "значение");
        var limitExpression = JoinRoleExpressions(fragments, "уставка/порог");
        var stateExpression = JoinRoleExpressions(fragments, "состояние/алгоритм");
        // Fragments whose role is none of the three named ones are gathered as "role: expression"
        // pairs joined with "; ".
        var otherExpression = string.Join("; ", fragments
            .Where(x => x.Role != "значение" && x.Role != "уставка/порог" && x.Role != "состояние/алгоритм")
            .Select(x => $"{x.Role}: {x.Expression}"));
        var smaxRole = ResolveFormulaVariableRole(fragments, "Smax");
        var reason = BuildUserFormulaRoleReason(userDependency, valueExpression, limitExpression, stateExpression, otherExpression, smaxRole);

        return new LegacyUnitModelUserFormulaRoleItem(
            userDependency.ParameterId,
            userDependency.ParameterName,
            userDependency.ParameterPointNo,
            userDependency.ParameterBlockName,
            parameter.Value,
            parameter.HiLimit,
            userDependency.FormulaText,
            valueExpression,
            limitExpression,
            stateExpression,
            otherExpression,
            smaxRole,
            userDependency.LegacyContextVariables,
            fragments,
            reason);
    }

    /// <summary>
    /// Joins, with "; ", the expressions of every fragment whose role matches ignoring case. It
    /// returns an empty string when none match.
    /// </summary>
    private static string JoinRoleExpressions(IReadOnlyList<LegacyUnitModelFormulaRoleFragment> fragments, string role)
    {
        return string.Join("; ", fragments
            .Where(x => string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Expression));
    }

    /// <summary>
    /// The roles are checked in a fixed priority order, and the first one that has a fragment using
    /// the variable wins. For example, Smax used in both a value fragment and a threshold fragment
    /// reports "значение". "нет" means no listed role uses it.
    /// </summary>
    private static string ResolveFormulaVariableRole(IReadOnlyList<LegacyUnitModelFormulaRoleFragment> fragments, string variable)
    {
        foreach (var role in new[] { "значение", "уставка/порог", "состояние/алгоритм", "частотная граница" })
        {
            if (fragments.Any(x => string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase) && FormulaContainsVariable(x.Expression, variable)))
            {
                return role;
            }
        }

        return "нет";
    }

    /// <summary>
    /// Each match of IdentifierRegex is compared as a whole, ignoring case. The variable only
    /// counts if a whole match equals it, not if it is merely contained inside a longer match.
    /// </summary>
    private static bool FormulaContainsVariable(string expression, string variable)
    {
        foreach (Match match in IdentifierRegex.Matches(expression))
        {
            if (string.Equals(match.Value, variable, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds the parts in a fixed order: value, threshold, state, others, then the Smax note and the
    /// context list. Empty expressions are left out.
    /// </summary>
    private static string BuildUserFormulaRoleReason(
        LegacyUnitModelUserDependencyItem userDependency,
        string valueExpression,
        string limitExpression,
        string stateExpression,
        string otherExpression,
        string smaxRole)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(valueExpression))
        {
            parts.Add("значение: " + valueExpression);
        }

        if (!string.IsNullOrWhiteSpace(limitExpression))
        {
            parts.Add("уставка/порог: " + limitExpression);
        }

        if (!string.IsNullOrWhiteSpace(stateExpression))
        {
            parts.Add("состояние/алгоритм: " + stateExpression);
        }

        if (!string.IsNullOrWhiteSpace(otherExpression))
        {
            parts.Add("прочее: " + otherExpression);
        }

        // The placeholder is added only when there are no role expressions. The Smax and context
        // notes can still follow it.
        if (parts.Count == 0)
        {
            parts.Add("роли формулы не определены");
        }

        // Any result other than "нет" adds a note that Smax appears in a non-value role.
        if (smaxRole != "нет")
        {
            parts.Add($"Smax находится в роли '{smaxRole}', поэтому при сверке с оригинальным ДИЭС его нельзя автоматически считать выражением значения");
        }

        if (userDependency.LegacyContextVariables.Count > 0)
        {
            parts.Add("legacy-context: " + string.Join(", ", userDependency.LegacyContextVariables));
        }

        return string.Join("; ", parts);
    }
}
