/*
 * Works out which other parameters a legacy unit-model parameter's formula depends on, and reports
 * whether that parameter can be calculated. Numeric aliases are distinct formula identifiers.
 * Named aliases are collected from regex matches and variables, pruned when covered by longer
 * names, and matched against the other diagnostic parameters by a name-and-location score.
 * Variables that no resolved named dependency explains become legacy-context inputs, and the
 * status and reason builders turn all these lists into Russian status strings. Separately, a
 * context variable can be solved back from an archived threshold and then checked against a value
 * shared by its consistency group.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Fills in the group-consistency fields of a threshold-compare item. Items whose inference is
    /// not "вычислено", or that have no inferred value, keep those fields unset and only get a
    /// reason text with no group values.
    /// </summary>
    private static LegacyUnitModelUserThresholdCompareEvalItem FinalizeThresholdCompareEvalItem(
        LegacyUnitModelUserThresholdCompareEvalItem item,
        IReadOnlyDictionary<string, double> referenceByGroup)
    {
        if (item.InferenceStatus != "вычислено" || item.InferredContextValue is null)
        {
            return item with
            {
                Reason = BuildThresholdCompareEvalReason(item, null, null, null)
            };
        }

        // When the group has no reference, the item acts as its own reference. Both deltas are
        // then zero and the item counts as consistent.
        if (!referenceByGroup.TryGetValue(item.ConsistencyGroup, out var reference))
        {
            return item with
            {
                GroupReferenceValue = item.InferredContextValue,
                GroupDeltaAbs = 0,
                GroupDeltaPercent = 0,
                ConsistencyStatus = "согласовано",
                Reason = BuildThresholdCompareEvalReason(item with { ConsistencyStatus = "согласовано" }, item.InferredContextValue, 0, 0)
            };
        }

        var deltaAbs = Math.Abs(item.InferredContextValue.Value - reference);
        // The percent is taken relative to the reference. Example: value 10.5 against reference 10
        // gives deltaAbs 0.5 and 5%. A reference under 1e-12 in magnitude avoids division: the
        // percent is 0 if the values also agree, otherwise null.
        double? deltaPercent = Math.Abs(reference) >= 1e-12
            ? deltaAbs / Math.Abs(reference) * 100.0
            : deltaAbs < 1e-12 ? 0.0 : null;

        // The tolerance is an absolute 1e-6 for references up to magnitude 1 and a relative 1e-6
        // above that. Example: reference 1000 allows 0.001, so 1000.0005 counts as consistent,
        // while 10.5 against 10 is a discrepancy.
        var status = deltaAbs <= Math.Max(1e-6, Math.Abs(reference) * 1e-6)
            ? "согласовано"
            : "расхождение";

        return item with
        {
            GroupReferenceValue = reference,
            GroupDeltaAbs = deltaAbs,
            GroupDeltaPercent = deltaPercent,
            ConsistencyStatus = status,
            Reason = BuildThresholdCompareEvalReason(item with { ConsistencyStatus = status }, reference, deltaAbs, deltaPercent)
        };
    }

    /// <summary>
    /// Solves threshold(x) = archive for the context variable by evaluating the expression at x=0
    /// and x=1 to get the intercept and the slope. Example: an expression equal to 2*x+3 with
    /// archive 11 gives value0 3, value1 5, coefficient 2, result (11-3)/2 = 4. The result is exact
    /// only when the expression is linear in the variable.
    /// </summary>
    private static (double? Value, string Status) InferLegacyContextValueFromThreshold(
        string? thresholdExpression,
        string contextVariable,
        double? archiveThreshold)
    {
        if (string.IsNullOrWhiteSpace(thresholdExpression))
        {
            return (null, "нет выражения порога");
        }

        // NaN and infinity are rejected here, before any parsing, so they never reach the final
        // subtraction and division.
        if (archiveThreshold is null || !double.IsFinite(archiveThreshold.Value))
        {
            return (null, "нет архивной уставки");
        }

        if (!FormulaContainsVariable(thresholdExpression, contextVariable))
        {
            return (null, "переменная не входит в порог");
        }

        if (!TryEvaluateSimpleFormula(thresholdExpression, contextVariable, 0, out var value0))
        {
            return (null, "формула порога не разобрана");
        }

        if (!TryEvaluateSimpleFormula(thresholdExpression, contextVariable, 1, out var value1))
        {
            return (null, "формула порога не разобрана");
        }

        var coefficient = value1 - value0;
        // A slope under 1e-12 means the variable has no effect on the threshold. Dividing by such
        // a slope would give a huge or infinite result.
        if (Math.Abs(coefficient) < 1e-12)
        {
            return (null, "порог не зависит от переменной линейно");
        }

        return ((archiveThreshold.Value - value0) / coefficient, "вычислено");
    }

    /// <summary>
    /// Builds the group key that FinalizeThresholdCompareEvalItem looks up. A missing point or a
    /// blank block becomes "*". Example: variable k, point 3 and no block give "k|опора=3|блок=*".
    /// </summary>
    private static string BuildThresholdCompareEvalGroup(string contextVariable, int? pointNo, string? blockName)
    {
        var point = pointNo?.ToString(CultureInfo.InvariantCulture) ?? "*";
        var block = string.IsNullOrWhiteSpace(blockName) ? "*" : blockName.Trim();
        return contextVariable + "|опора=" + point + "|блок=" + block;
    }

    /// <summary>
    /// Reason text for a plan item before the group check. A missing group value prints as the
    /// pending-check text rather than "нет". Every number uses G9 with the invariant culture, so
    /// the text does not depend on the culture.
    /// </summary>
    private static string BuildThresholdCompareEvalReason(
        LegacyUnitModelUserThresholdComparePlanItem planItem,
        string? contextVariable,
        string inferenceStatus,
        double? inferredValue,
        string consistencyGroup,
        double? groupReferenceValue,
        double? groupDeltaAbs,
        double? groupDeltaPercent)
    {
        var inferredText = inferredValue?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";
        var referenceText = groupReferenceValue?.ToString("G9", CultureInfo.InvariantCulture) ?? "ожидает групповой сверки";
        var deltaText = groupDeltaAbs?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";
        var deltaPercentText = groupDeltaPercent?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";

        return $"из архивной уставки '{FormatNullableDouble(planItem.ArchiveThreshold)}' и выражения порога '{planItem.ThresholdExpression}' восстановлена legacy-context переменная '{contextVariable}'; значение={inferredText}; статус={inferenceStatus}; группа={consistencyGroup}; групповое значение={referenceText}; delta={deltaText}; delta%={deltaPercentText}.";
    }

    /// <summary>
    /// Variant used by FinalizeThresholdCompareEvalItem. It takes the variable, inferred value and
    /// status from the item itself and adds the consistency status. A missing group value prints as
    /// "нет".
    /// </summary>
    private static string BuildThresholdCompareEvalReason(
        LegacyUnitModelUserThresholdCompareEvalItem item,
        double? groupReferenceValue,
        double? groupDeltaAbs,
        double? groupDeltaPercent)
    {
        var referenceText = groupReferenceValue?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";
        var deltaText = groupDeltaAbs?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";
        var deltaPercentText = groupDeltaPercent?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";

        return $"из архивной уставки '{FormatNullableDouble(item.ArchiveThreshold)}' и выражения порога '{item.ThresholdExpression}' восстановлена legacy-context переменная '{item.ContextVariable}'; значение={FormatNullableDouble(item.InferredContextValue)}; статус={item.InferenceStatus}; группа={item.ConsistencyGroup}; групповое значение={referenceText}; delta={deltaText}; delta%={deltaPercentText}; согласованность={item.ConsistencyStatus}.";
    }

    private static string FormatNullableDouble(double? value)
    {
        return value?.ToString("G9", CultureInfo.InvariantCulture) ?? "нет";
    }

    /// <summary>
    /// Binds the variable to the given value and parses the whole expression. The result is false
    /// when SimpleFormulaParser cannot parse the expression.
    /// </summary>
    private static bool TryEvaluateSimpleFormula(string expression, string variableName, double variableValue, out double value)
    {
        var parser = new SimpleFormulaParser(expression, variableName, variableValue);
        return parser.TryParse(out value);
    }

    /// <summary>
    /// Yields the identifiers that IsDependencyAlias accepts, in first-seen order across all
    /// fragments. Spellings that differ only in case are yielded once, under the first spelling.
    /// </summary>
    private static IEnumerable<string> ExtractDependencyAliases(IReadOnlyList<string> formulaFragments)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fragment in formulaFragments)
        {
            foreach (Match match in IdentifierRegex.Matches(fragment))
            {
                var alias = match.Value;

                // seen.Add runs only for accepted aliases, because the && short-circuits.
                // Identifiers that are not aliases therefore never enter the set.
                if (IsDependencyAlias(alias)
                    && seen.Add(alias))
                {
                    yield return alias;
                }
            }
        }
    }

    /// <summary>
    /// Gathers named-dependency candidates from two regexes over each fragment and from the item's
    /// variables. It then returns only those not covered by a longer parameter-like candidate.
    /// </summary>
    private static IEnumerable<string> ExtractNamedDependencyAliases(
        LegacyUnitModelParameterItem item,
        IReadOnlyCollection<string> explicitAliases)
    {
        // The set is prefilled with the explicit aliases before it is shared with
        // AddNamedDependencyCandidates across every source below.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var alias in explicitAliases)
        {
            seen.Add(alias);
        }

        var candidates = new List<string>();

        foreach (var fragment in item.FormulaFragments)
        {
            AddNamedDependencyCandidates(candidates, seen, NamedDependencyExpressionRegex.Matches(fragment).Select(static x => x.Value));
            AddNamedDependencyCandidates(candidates, seen, QualifiedIdentifierRegex.Matches(fragment).Select(static x => x.Value));
        }

        AddNamedDependencyCandidates(candidates, seen, item.Variables);

        // Coverage is checked against the complete candidate list, so filtering waits until every
        // source has been gathered.
        foreach (var alias in RemoveCoveredNamedDependencyAliases(candidates))
        {
            yield return alias;
        }
    }

    /// <summary>
    /// Keeps the input order. An empty list ends at once without evaluating any coverage.
    /// </summary>
    private static IEnumerable<string> RemoveCoveredNamedDependencyAliases(IReadOnlyList<string> aliases)
    {
        if (aliases.Count == 0)
        {
            yield break;
        }

        foreach (var alias in aliases)
        {
            if (!IsCoveredByStructuredNamedDependencyAlias(alias, aliases))
            {
                yield return alias;
            }
        }
    }

    /// <summary>
    /// An alias is covered when another, parameter-like alias normalizes to a strictly longer key
    /// that contains its key. Example: "temp" is covered by "Temp(oil)", whose key is "tempoil".
    /// Parameter-like aliases, and keys shorter than 3 characters, are never covered.
    /// </summary>
    private static bool IsCoveredByStructuredNamedDependencyAlias(
        string alias,
        IReadOnlyList<string> aliases)
    {
        if (IsParameterLikeNamedDependencyAlias(alias))
        {
            return false;
        }

        var aliasKey = NormalizeDependencyName(alias);

        if (aliasKey.Length < 3)
        {
            return false;
        }

        // The other alias must differ ignoring case, so an alias never covers itself or a spelling
        // that differs from it only in case.
        return aliases.Any(other =>
            !string.Equals(alias, other, StringComparison.OrdinalIgnoreCase)
            && IsParameterLikeNamedDependencyAlias(other)
            && NormalizeDependencyName(other).Length > aliasKey.Length
            && NormalizeDependencyName(other).Contains(aliasKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the formula variables that no resolved named dependency explains; these feed the
    /// legacy-context inputs. A variable is explained when a resolved alias key equals its key or
    /// is a longer key containing it. Example: variable "t" is explained by alias "T.oil", whose
    /// key is "toil". Blank keys are skipped, and duplicates ignoring case are yielded once.
    /// </summary>
    private static IEnumerable<string> BuildLegacyContextVariables(
        IReadOnlyList<string> variables,
        IReadOnlyList<LegacyUnitModelUserDependencyVariableReference> resolvedNamedDependencies)
    {
        if (variables.Count == 0)
        {
            yield break;
        }

        // The alias keys are normalized once up front instead of once per variable. Empty keys are
        // dropped so they never match.
        var resolvedAliasKeys = resolvedNamedDependencies
            .Select(static x => NormalizeDependencyName(x.Alias))
            .Where(static x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var variable in variables)
        {
            var variableKey = NormalizeDependencyName(variable);

            if (variableKey.Length == 0)
            {
                continue;
            }

            var coveredByResolvedDependency = resolvedAliasKeys.Any(aliasKey =>
                string.Equals(aliasKey, variableKey, StringComparison.OrdinalIgnoreCase)
                || (aliasKey.Length > variableKey.Length && aliasKey.Contains(variableKey, StringComparison.OrdinalIgnoreCase)));

            if (!coveredByResolvedDependency
                && seen.Add(variable))
            {
                yield return variable;
            }
        }
    }

    /// <summary>
    /// Formats each resolved dependency as "alias-&gt;ДП #id name", using "*" for a null name.
    /// Numeric resolutions come before named ones, and identical strings, compared ignoring case,
    /// are emitted once.
    /// </summary>
    private static IEnumerable<string> BuildCalculationDependencyInputs(
        IReadOnlyList<LegacyUnitModelUserDependencyParameterReference> resolved,
        IReadOnlyList<LegacyUnitModelUserDependencyVariableReference> resolvedNamedDependencies)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dependency in resolved)
        {
            var item = $"{dependency.Alias}->ДП #{dependency.ParameterId.ToString(CultureInfo.InvariantCulture)} {dependency.ParameterName ?? "*"}";

            if (seen.Add(item))
            {
                yield return item;
            }
        }

        foreach (var dependency in resolvedNamedDependencies)
        {
            var item = $"{dependency.Alias}->ДП #{dependency.ParameterId.ToString(CultureInfo.InvariantCulture)} {dependency.ParameterName ?? "*"}";

            if (seen.Add(item))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Anything short of full resolution is not ready. With full resolution, any remaining
    /// legacy-context input turns plain ready into ready-after-context.
    /// </summary>
    private static string UserCalculationReadinessStatus(
        string dependencyResolutionStatus,
        IReadOnlyList<string> calculationContextInputs)
    {
        if (dependencyResolutionStatus != "зависимости разрешены")
        {
            return "не готов к расчёту";
        }

        if (calculationContextInputs.Count > 0)
        {
            return "готов после legacy-context";
        }

        return "готов к расчёту";
    }

    /// <summary>
    /// Builds the reason as the status, then the dependency inputs and the context inputs (each
    /// "нет" when empty), then the missing pNNN and unresolved named aliases. The last two appear
    /// only when non-empty, and all parts are joined with "; ".
    /// </summary>
    private static string BuildUserCalculationReadinessReason(
        string calculationReadinessStatus,
        IReadOnlyList<string> calculationDependencyInputs,
        IReadOnlyList<string> calculationContextInputs,
        IReadOnlyList<string> missing,
        IReadOnlyList<string> unresolvedNamedAliases)
    {
        var parts = new List<string>
        {
            calculationReadinessStatus
        };

        if (calculationDependencyInputs.Count > 0)
        {
            parts.Add("ДП-входы: " + string.Join(", ", calculationDependencyInputs));
        }
        else
        {
            parts.Add("ДП-входы: нет");
        }

        if (calculationContextInputs.Count > 0)
        {
            parts.Add("legacy-context: " + string.Join(", ", calculationContextInputs));
        }
        else
        {
            parts.Add("legacy-context: нет");
        }

        if (missing.Count > 0)
        {
            parts.Add("нет pNNN: " + string.Join(", ", missing));
        }

        if (unresolvedNamedAliases.Count > 0)
        {
            parts.Add("нет именованных ДП: " + string.Join(", ", unresolvedNamedAliases));
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// For each alias, scores every other diagnostic parameter and keeps those scoring at least 75.
    /// It yields one reference, for the top candidate. An alias with no passing candidate yields
    /// nothing, and nothing at all is yielded when either list is empty.
    /// </summary>
    private static IEnumerable<LegacyUnitModelUserDependencyVariableReference> ResolveNamedDependencyAliases(
        LegacyUnitModelParameterItem item,
        IReadOnlyList<string> aliases,
        IReadOnlyList<LegacyUnitModelParameterItem> diagnosticParameters)
    {
        if (aliases.Count == 0 || diagnosticParameters.Count == 0)
        {
            yield break;
        }

        foreach (var alias in aliases)
        {
            var scored = diagnosticParameters
                .Where(x => x.ParameterId != item.ParameterId)
                .Select(x => new
                {
                    Parameter = x,
                    Score = ScoreNamedDependencyCandidate(alias, item, x)
                })
                .Where(static x => x.Score >= 75)
                .OrderByDescending(static x => x.Score)
                .ThenBy(static x => Normalize(x.Parameter.ProcSchemeName) == "user" ? 1 : 0)
                .ThenBy(static x => x.Parameter.ParameterId)
                .ToArray();

            if (scored.Length == 0)
            {
                continue;
            }

            var bestScore = scored[0].Score;
            var selected = scored
                .Where(x => x.Score == bestScore)
                .Take(1)
                .ToArray();
            // Counts every other passing candidate, including those with lower scores. Example: 4
            // candidates at 75 or more give 3.
            var hiddenCandidateCount = Math.Max(0, scored.Length - selected.Length);

            foreach (var entry in selected)
            {
                yield return new LegacyUnitModelUserDependencyVariableReference(
                    alias,
                    entry.Parameter.ParameterId,
                    entry.Parameter.Name,
                    entry.Parameter.PointNo,
                    entry.Parameter.BlockName,
                    entry.Parameter.ProcSchemeName,
                    NamedDependencyMatchKind(item, entry.Parameter),
                    NamedDependencyConfidence(entry.Score),
                    entry.Score,
                    hiddenCandidateCount);
            }
        }
    }

    /// <summary>
    /// Gives a base score from the names: 100 for equal normalized keys, 88 when one key contains
    /// the other, 82 when every alias token matches, otherwise 50 plus 10 per matched token. Point,
    /// block and scheme adjustments follow, and the result is clamped at 0.
    /// </summary>
    private static int ScoreNamedDependencyCandidate(
        string alias,
        LegacyUnitModelParameterItem item,
        LegacyUnitModelParameterItem candidate)
    {
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(candidate.Name))
        {
            return 0;
        }

        var aliasKey = NormalizeDependencyName(alias);
        var candidateKey = NormalizeDependencyName(candidate.Name);

        if (aliasKey.Length == 0 || candidateKey.Length == 0)
        {
            return 0;
        }

        var score = 0;

        if (string.Equals(aliasKey, candidateKey, StringComparison.OrdinalIgnoreCase))
        {
            score = 100;
        }
        else if (candidateKey.Contains(aliasKey, StringComparison.OrdinalIgnoreCase)
            || aliasKey.Contains(candidateKey, StringComparison.OrdinalIgnoreCase))
        {
            score = 88;
        }
        else
        {
            var aliasTokens = TokenizeDependencyName(alias).ToArray();
            var candidateTokens = TokenizeDependencyName(candidate.Name).ToArray();

            if (aliasTokens.Length > 0
                && candidateTokens.Length > 0)
            {
                var matchedTokens = aliasTokens.Count(x =>
                    candidateTokens.Contains(x, StringComparer.OrdinalIgnoreCase));

                // A parameter-like alias also needs every candidate token to appear in the alias,
                // and gets no partial score. Example: alias "T(oil)" does not match a candidate
                // named "oil temp pump".
                if (IsParameterLikeNamedDependencyAlias(alias))
                {
                    var candidateTokensAreSubsetOfAlias = candidateTokens.All(x =>
                        aliasTokens.Contains(x, StringComparer.OrdinalIgnoreCase));

                    if (matchedTokens == aliasTokens.Length
                        && candidateTokensAreSubsetOfAlias)
                    {
                        score = 82;
                    }
                }
                else if (matchedTokens == aliasTokens.Length)
                {
                    score = 82;
                }
                else if (matchedTokens > 0)
                {
                    // One matched token gives 60 and two give 70. Both are below the 75 cutoff
                    // unless context lifts them: 70 + 12 for the same point + 6 for the same block
                    // = 88.
                    score = 50 + matchedTokens * 10;
                }
            }
        }

        // A zero here means the names share nothing. Point and block bonuses alone cannot create a
        // match.
        if (score == 0)
        {
            return 0;
        }

        // Points are compared only when both are known. A point missing on either side leaves the
        // score unchanged.
        if (item.PointNo.HasValue
            && candidate.PointNo is { } candidatePointNo
            && candidatePointNo == item.PointNo.Value)
        {
            score += 12;
        }
        else if (item.PointNo.HasValue
            && candidate.PointNo.HasValue)
        {
            score -= 4;
        }

        // Blocks are compared only when both are non-blank. Blocks that differ after Normalize
        // cost 6.
        if (!string.IsNullOrWhiteSpace(item.BlockName)
            && !string.IsNullOrWhiteSpace(candidate.BlockName)
            && string.Equals(Normalize(item.BlockName), Normalize(candidate.BlockName), StringComparison.OrdinalIgnoreCase))
        {
            score += 6;
        }
        else if (!string.IsNullOrWhiteSpace(item.BlockName)
            && !string.IsNullOrWhiteSpace(candidate.BlockName))
        {
            score -= 6;
        }

        // A user-scheme candidate is penalized unless its key matches exactly. Example:
        // containment gives 88 - 12 = 76, before the point and block adjustments.
        if (Normalize(candidate.ProcSchemeName) == "user"
            && !string.Equals(aliasKey, candidateKey, StringComparison.OrdinalIgnoreCase))
        {
            score -= 12;
        }

        return Math.Max(0, score);
    }

    private static string NamedDependencyMatchKind(
        LegacyUnitModelParameterItem item,
        LegacyUnitModelParameterItem candidate)
    {
        // samePoint needs the item to have a point, so two missing points do not count as the same
        // point.
        var samePoint = item.PointNo.HasValue
            && candidate.PointNo == item.PointNo;

        var sameBlock = !string.IsNullOrWhiteSpace(item.BlockName)
            && !string.IsNullOrWhiteSpace(candidate.BlockName)
            && string.Equals(Normalize(item.BlockName), Normalize(candidate.BlockName), StringComparison.OrdinalIgnoreCase);

        if (samePoint && sameBlock)
        {
            return "по именованной legacy-зависимости: та же опора и блок";
        }

        if (samePoint)
        {
            return "по именованной legacy-зависимости: та же опора";
        }

        if (sameBlock)
        {
            return "по именованной legacy-зависимости: тот же блок";
        }

        return "по именованной legacy-зависимости: fallback";
    }

    /// <summary>
    /// Spells comparison operators as the separate words gt and lt, matching
    /// NormalizeDependencyName. Two-character operators are replaced first, otherwise "&gt;=" would
    /// become " gt =".
    /// </summary>
    private static string PrepareDependencyTokenText(string text)
    {
        return text
            .Replace('ё', 'е')
            .Replace('Ё', 'Е')
            .Replace(">=", " gt ", StringComparison.Ordinal)
            .Replace("<=", " lt ", StringComparison.Ordinal)
            .Replace(">", " gt ", StringComparison.Ordinal)
            .Replace("<", " lt ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercases each regex token, drops noise tokens and splits compound tokens. The output is
    /// distinct and in first-seen order.
    /// </summary>
    private static IEnumerable<string> TokenizeDependencyName(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in DependencyTokenRegex.Matches(PrepareDependencyTokenText(text)))
        {
            var token = match.Value.ToLowerInvariant();

            if (IsNoiseDependencyToken(token))
            {
                continue;
            }

            // Example: "dac" splits into "d" and "ac". The noise token "ac" is filtered out, so
            // only "d" is emitted.
            var expandedTokens = ExpandCompoundDependencyToken(token)
                .Where(x => !IsNoiseDependencyToken(x))
                .ToArray();

            // When the token is not split at all, it is emitted as it is.
            if (expandedTokens.Length == 0)
            {
                if (seen.Add(token))
                {
                    yield return token;
                }

                continue;
            }

            foreach (var expandedToken in expandedTokens)
            {
                if (seen.Add(expandedToken))
                {
                    yield return expandedToken;
                }
            }
        }
    }

    /// <summary>
    /// Splits a token that starts with a, d, m or r followed by a non-digit into the prefix letter
    /// and the rest. Example: "mtemp" gives "m" and "temp". "r12" and single letters are not split.
    /// </summary>
    private static IEnumerable<string> ExpandCompoundDependencyToken(string token)
    {
        if (token.Length <= 1)
        {
            yield break;
        }

        var prefix = token[0];

        if (prefix is not ('a' or 'd' or 'm' or 'r')
            || token.Length <= 1
            || char.IsDigit(token[1]))
        {
            yield break;
        }

        yield return prefix.ToString();
        yield return token[1..];
    }

    /// <summary>
    /// These tokens are dropped both before and after compound expansion, ignoring case.
    /// </summary>
    private static bool IsNoiseDependencyToken(string token)
    {
        return token.Equals("ac", StringComparison.OrdinalIgnoreCase)
            || token.Equals("ас", StringComparison.OrdinalIgnoreCase)
            || token.Equals("voc", StringComparison.OrdinalIgnoreCase)
            || token.Equals("oc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whitespace is trimmed only once, before the punctuation. In ", x", only the comma is removed
    /// and the inner space stays.
    /// </summary>
    private static string NormalizeDependencyAliasText(string value)
    {
        // Важно: NormalizeDependencyName превращает '<' и '>' в "lt"/"gt",
        // поэтому здесь только удаляются пунктуационные обёртки.
        return value.Trim().Trim(',', ';', ':');
    }

    /// <summary>
    /// Rejects blanks, functions or constants, processor names, and the numeric aliases that
    /// ExtractDependencyAliases handles.
    /// </summary>
    private static bool CanTryResolveNamedDependencyAlias(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || IsFunctionOrConstant(value)
            || IsProcessorName(value)
            || IsDependencyAlias(value))
        {
            return false;
        }

        // Короткие токены включаем только если они похожи на параметр
        // (скобки, точка или дефис).
        return NormalizeDependencyName(value).Length >= 3
            || IsParameterLikeNamedDependencyAlias(value);
    }

    /// <summary>
    /// Any bracket, dot or hyphen makes the alias parameter-like. That changes both the coverage
    /// and the scoring rules above.
    /// </summary>
    private static bool IsParameterLikeNamedDependencyAlias(string value)
    {
        return value.Contains('(')
            || value.Contains(')')
            || value.Contains('.')
            || value.Contains('-');
    }

    /// <summary>
    /// Builds the comparison key: lowercase, ё becomes е, '&gt;' and '&lt;' become gt and lt, and
    /// every other non-letter, non-digit character is dropped. Example: "T.Oil&gt;=5" gives
    /// "toilgt5". Null or blank input gives an empty key.
    /// </summary>
    private static string NormalizeDependencyName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);

        foreach (var ch in text)
        {
            if (ch == '>')
            {
                builder.Append("gt");
                continue;
            }

            if (ch == '<')
            {
                builder.Append("lt");
                continue;
            }

            var normalized = char.ToLowerInvariant(ch) switch
            {
                'ё' => 'е',
                _ => char.ToLowerInvariant(ch)
            };

            if (char.IsLetterOrDigit(normalized))
            {
                builder.Append(normalized);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Scores of 95 and up are exact, and 85 to 94 are high. Resolution keeps only scores of at
    /// least 75, so the last label covers 75 to 84.
    /// </summary>
    private static string NamedDependencyConfidence(int score)
    {
        return score switch
        {
            >= 95 => "точная",
            >= 85 => "высокая",
            _ => "средняя"
        };
    }

    /// <summary>
    /// Drops the first character and parses the rest as an invariant-culture integer. Non-aliases,
    /// and tails that do not parse or overflow, give null.
    /// </summary>
    private static int? ParseDependencyAliasId(string alias)
    {
        if (!IsDependencyAlias(alias))
        {
            return null;
        }

        return int.TryParse(
            alias[1..],
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var id)
            ? id
            : null;
    }

    /// <summary>
    /// Full resolution needs nothing missing or unresolved, plus at least one numeric alias,
    /// resolved named dependency or parameter-like named alias. Failing that, any resolved
    /// dependency means partial. No numeric alias and no parameter-like named alias means none were
    /// found.
    /// </summary>
    private static string UserDependencyDependencyResolutionStatus(
        LegacyUnitModelParameterItem item,
        IReadOnlyList<string> aliases,
        IReadOnlyList<LegacyUnitModelUserDependencyParameterReference> resolved,
        IReadOnlyList<string> missing,
        IReadOnlyList<string> namedAliases,
        IReadOnlyList<LegacyUnitModelUserDependencyVariableReference> resolvedNamedDependencies,
        IReadOnlyList<string> unresolvedNamedAliases)
    {
        // An item with no reference parameter or no formula fragments is unresolved, whatever its
        // lists contain.
        if (item.ReferenceParameterId is null || item.FormulaFragments.Count == 0)
        {
            return "зависимости не разрешены";
        }

        var hasNumericDependencies = aliases.Count > 0;
        var hasNamedDependencies = resolvedNamedDependencies.Count > 0;
        var hasParameterLikeNamedDependencies = namedAliases.Any(IsParameterLikeNamedDependencyAlias);

        if (missing.Count == 0
            && unresolvedNamedAliases.Count == 0
            && (hasNumericDependencies || hasNamedDependencies || hasParameterLikeNamedDependencies))
        {
            return "зависимости разрешены";
        }

        if (resolved.Count > 0
            || resolvedNamedDependencies.Count > 0)
        {
            return "зависимости частично разрешены";
        }

        if (aliases.Count == 0 && !hasParameterLikeNamedDependencies)
        {
            return "зависимостей ДП не найдено";
        }

        return "зависимости не разрешены";
    }

    /// <summary>
    /// Combines the dependency status with the context variables. Fully resolved dependencies with
    /// context left over still count as fully resolved, but "by dependencies". Any context variable
    /// turns an otherwise unresolved result into a partial one.
    /// </summary>
    private static string UserDependencyResolutionStatus(
        LegacyUnitModelParameterItem item,
        IReadOnlyList<string> legacyContextVariables,
        string dependencyResolutionStatus)
    {
        if (item.ReferenceParameterId is null || item.FormulaFragments.Count == 0)
        {
            return "не разрешён";
        }

        if (dependencyResolutionStatus == "зависимости разрешены")
        {
            return legacyContextVariables.Count > 0
                ? "полностью разрешён по зависимостям"
                : "полностью разрешён";
        }

        if (dependencyResolutionStatus == "зависимости частично разрешены"
            || dependencyResolutionStatus == "зависимостей ДП не найдено"
            || legacyContextVariables.Count > 0)
        {
            return "частично разрешён";
        }

        return "не разрешён";
    }

}
