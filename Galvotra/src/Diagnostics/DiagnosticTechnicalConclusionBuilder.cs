/*
 * Turns an aggregated set of diagnostic state contributions into a technical conclusion: an
 * overall state, a text explanation, a list of reasons, ranked defect groups and rule-based
 * explanations. Build(DiagnosticsResult) reuses an existing aggregation or creates one, then
 * Build(aggregation) does the work. It drops contributions with no positive score, buckets the
 * rest into defect groups, ranks the groups, and derives the primary group and parameter from the
 * first one. It then builds reasons, rule explanations and the summary text from the same ranked
 * groups. The class keeps no state, so the static methods can be called in any order.
 */
using System.Globalization;

namespace Galvotra.Diagnostics
{
    public static class DiagnosticTechnicalConclusionBuilder
    {
        /// <summary>
        /// Caps how many ranked groups reach the conclusion; reasons and summaries look at only the
        /// first three of these.
        /// </summary>
        private const int DefaultTopGroupCount = 8;

        /// <summary>
        /// Prefers the aggregation already attached to the result, so the states are not aggregated
        /// a second time when one exists.
        /// </summary>
        public static DiagnosticTechnicalConclusion Build(DiagnosticsResult result)
        {
            ArgumentNullException.ThrowIfNull(result);

            DiagnosticStateAggregationResult? aggregation = result.StateAggregation;
            
            if (aggregation is not null)
            {
                return Build(aggregation);
            }

            // A null States collection counts as empty, which leads to a conclusion with no defect
            // contributions rather than an exception.
            return Build(DiagnosticStateAggregator.Aggregate(result.States ?? Array.Empty<DiagnosticStateRecord>(), 5));
        }

        /// <summary>
        /// Every output here comes from aggregation.TopContributions, so contributions outside that
        /// list never reach the conclusion.
        /// </summary>
        public static DiagnosticTechnicalConclusion Build(DiagnosticStateAggregationResult aggregation)
        {
            ArgumentNullException.ThrowIfNull(aggregation);

            // Zero or negative scores are filtered out before grouping, so a group exists only if
            // it has at least one positive-score contribution. Groups rank by max score, then
            // state severity, then name ignoring case, which gives a stable order on ties.
            DiagnosticDefectGroupConclusion[] groups = aggregation.TopContributions
                .Where(x => x.SeverityScore > 0)
                .GroupBy(x => DiagnosticLegacyDefectGroupClassifier.Resolve(x))
                .Select(g => BuildGroup(g.Key, g.ToArray()))
                .OrderByDescending(x => x.MaxSeverityScore)
                .ThenByDescending(x => Severity(x.State))
                .ThenBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
                .Take(DefaultTopGroupCount)
                .ToArray();

            // Both are null when no contribution scored above zero; the constructor then gets
            // empty strings for the primary group and defect names.
            DiagnosticDefectGroupConclusion? primaryGroup = groups.FirstOrDefault();
            DiagnosticStateContribution? primaryDefect = primaryGroup?.TopContributions.FirstOrDefault();
            IReadOnlyList<string> reasons = BuildReasons(aggregation, groups);
            IReadOnlyList<DiagnosticDiagnosisRuleExplanation> ruleExplanations = BuildRuleExplanations(aggregation, groups);
            // Rule explanations are built before the explanation text because that text quotes
            // their count and the first title.
            string explanation = BuildExplanation(aggregation, groups, primaryGroup, primaryDefect, ruleExplanations);

            // The overall state and max score are taken from the aggregation as given, while each
            // group derives its own state from its score through ToState, so the two can differ.
            return new DiagnosticTechnicalConclusion(
                aggregation.State,
                explanation,
                reasons,
                groups,
                primaryGroup?.Group ?? string.Empty,
                primaryDefect?.Name ?? string.Empty,
                aggregation.MaxSeverityScore)
            {
                RuleExplanations = ruleExplanations
            };
        }

        /// <summary>
        /// Exposes the group classifier's name-based lookup so callers get the same group names
        /// that Build uses.
        /// </summary>
        public static string ResolveGroupName(string? name)
        {
            return DiagnosticLegacyDefectGroupClassifier.ResolveByName(name);
        }

        private static DiagnosticDefectGroupConclusion BuildGroup(string group, IReadOnlyList<DiagnosticStateContribution> contributions)
        {
            // Ties on score fall back to severity, then a contribution without
            // DiagnosisParameterId sorts after all that have one (null becomes int.MaxValue), then
            // RouteItemId.
            DiagnosticStateContribution[] ordered = contributions
                .OrderByDescending(x => x.SeverityScore)
                .ThenByDescending(x => Severity(x.State))
                .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
                .ThenBy(x => x.RouteItemId)
                .ToArray();

            double maxScore = ordered.Length == 0 ? 0d : ordered.Max(x => x.SeverityScore);
            // A group's state comes only from its highest score: for example, a max of 2.4 gives
            // Medium.
            FaultState state = ToState(maxScore);
            // Only the five leading contributions are kept in the group, but the count passed on
            // is the full ordered.Length.
            DiagnosticStateContribution[] top = ordered.Take(5).ToArray();
            string explanation = top.Length == 0
                ? $"{group}: дефектных вкладов нет."
                : $"{group}: {state}, вкладов {ordered.Length}, maxScore={Format(maxScore)}, основной параметр '{top[0].Name}'.";

            return new DiagnosticDefectGroupConclusion(
                group,
                state,
                maxScore,
                ordered.Length,
                top,
                explanation)
            {
                RuleExplanations = BuildGroupRuleExplanations(group, state, maxScore, ordered.Length, top)
            };
        }

        /// <summary>
        /// With no contributing states it returns a single fixed reason. Otherwise it returns one
        /// headline reason plus one line for each of the first three groups, quoting that group's
        /// leading contribution.
        /// </summary>
        private static IReadOnlyList<string> BuildReasons(
            DiagnosticStateAggregationResult aggregation,
            IReadOnlyList<DiagnosticDefectGroupConclusion> groups)
        {
            List<string> reasons = new();

            if (aggregation.ContributingStateCount == 0)
            {
                reasons.Add("Дефектных вкладов нет: все рассчитанные параметры находятся в состоянии None.");
                return reasons;
            }

            reasons.Add($"Итоговое состояние {aggregation.State} сформировано по максимальному severity score {Format(aggregation.MaxSeverityScore)}.");

            foreach (DiagnosticDefectGroupConclusion group in groups.Take(3))
            {
                DiagnosticStateContribution? defect = group.TopContributions.FirstOrDefault();

                if (defect is not null)
                {
                    reasons.Add($"Группа '{group.Group}' дала состояние {group.State}: основной вклад '{defect.Name}', score={Format(defect.SeverityScore)}, weight={Format(defect.Weight)}{FormatExceed(defect.Exceed)}.");
                }
            }

            return reasons;
        }

        private static string BuildExplanation(
            DiagnosticStateAggregationResult aggregation,
            IReadOnlyList<DiagnosticDefectGroupConclusion> groups,
            DiagnosticDefectGroupConclusion? primaryGroup,
            DiagnosticStateContribution? primaryDefect,
            IReadOnlyList<DiagnosticDiagnosisRuleExplanation> ruleExplanations)
        {
            // The empty case reports only the calculated state count, since there is no group or
            // parameter to name.
            if (aggregation.ContributingStateCount == 0)
            {
                return $"Итоговый диагноз {aggregation.State}: дефектных вкладов нет, рассчитано состояний {aggregation.CalculatedStateCount}.";
            }

            string primaryText = primaryGroup is null || primaryDefect is null
                ? "основной вклад не определен"
                : $"основная группа '{primaryGroup.Group}', параметр '{primaryDefect.Name}', score={Format(primaryDefect.SeverityScore)}";
            string ruleText = ruleExplanations.Count == 0
                ? "rule-based объяснений нет"
                : $"rule-based объяснений {ruleExplanations.Count}: {ruleExplanations[0].Title}";

            return $"Итоговый диагноз {aggregation.State}: дефектных вкладов {aggregation.ContributingStateCount}, групп {groups.Count}, maxScore={Format(aggregation.MaxSeverityScore)}; {primaryText}; {ruleText}.";
        }

        /// <summary>
        /// Gathers every group's own rules and may add two diagnosis-wide rules. It then sorts them
        /// all by score, severity, code and group, so the first entry is the one BuildExplanation
        /// quotes.
        /// </summary>
        private static IReadOnlyList<DiagnosticDiagnosisRuleExplanation> BuildRuleExplanations(
            DiagnosticStateAggregationResult aggregation,
            IReadOnlyList<DiagnosticDefectGroupConclusion> groups)
        {
            if (aggregation.ContributingStateCount == 0)
            {
                return Array.Empty<DiagnosticDiagnosisRuleExplanation>();
            }

            List<DiagnosticDiagnosisRuleExplanation> rules = new();

            foreach (DiagnosticDefectGroupConclusion group in groups)
            {
                rules.AddRange(group.RuleExplanations);
            }

            if (groups.Count > 1)
            {
                // Lists at most three groups as name:score pairs, even when more groups
                // contribute.
                string groupsText = string.Join(", ", groups.Take(3).Select(x => $"{x.Group}:{Format(x.MaxSeverityScore)}"));
                rules.Add(new DiagnosticDiagnosisRuleExplanation(
                    "diagnosis.multiGroup",
                    "Итог",
                    aggregation.State,
                    "Несколько групп дефектов участвуют в итоговом диагнозе",
                    $"Вклад дают {groups.Count} группы: {groupsText}.",
                    aggregation.MaxSeverityScore,
                    null,
                    aggregation.ContributingStateCount,
                    groups[0].TopContributions.FirstOrDefault()?.Name ?? string.Empty));
            }

            // The diagnosis-wide high-contribution rule needs an aggregate max score of at least
            // 6. It quotes the first entry of the aggregation's own TopContributions, which is not
            // filtered by score or group.
            if (aggregation.MaxSeverityScore >= 6)
            {
                DiagnosticStateContribution? top = aggregation.TopContributions.FirstOrDefault();
                rules.Add(new DiagnosticDiagnosisRuleExplanation(
                    "diagnosis.weightedCritical",
                    groups.FirstOrDefault()?.Group ?? "Итог",
                    aggregation.State,
                    "Высокий взвешенный вклад",
                    top is null
                        ? "MaxScore=" + Format(aggregation.MaxSeverityScore) + " указывает на высокий итоговый вклад."
                        : $"Параметр '{top.Name}' дал score={Format(top.SeverityScore)} при weight={Format(top.Weight)}{FormatExceed(top.Exceed)}.",
                    aggregation.MaxSeverityScore,
                    top?.Exceed,
                    aggregation.ContributingStateCount,
                    top?.Name ?? string.Empty));
            }

            return rules
                .OrderByDescending(x => x.SeverityScore)
                .ThenByDescending(x => Severity(x.State))
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ThenBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Every group with contributions gets a primary rule, and at most two more: one when there
        /// are several contributors and one for a high exceed ratio. So a group yields one to three
        /// rules.
        /// </summary>
        private static IReadOnlyList<DiagnosticDiagnosisRuleExplanation> BuildGroupRuleExplanations(
            string group,
            FaultState state,
            double maxScore,
            int contributingStateCount,
            IReadOnlyList<DiagnosticStateContribution> top)
        {
            if (contributingStateCount == 0 || top.Count == 0)
            {
                return Array.Empty<DiagnosticDiagnosisRuleExplanation>();
            }

            List<DiagnosticDiagnosisRuleExplanation> rules = new();
            DiagnosticStateContribution primary = top[0];

            rules.Add(new DiagnosticDiagnosisRuleExplanation(
                ResolvePrimaryRuleCode(group, state),
                group,
                state,
                BuildPrimaryRuleTitle(group, state),
                $"Основной вклад '{primary.Name}': state={primary.State}, score={Format(primary.SeverityScore)}, weight={Format(primary.Weight)}{FormatExceed(primary.Exceed)}.",
                maxScore,
                primary.Exceed,
                contributingStateCount,
                primary.Name));

            if (contributingStateCount > 1)
            {
                string names = string.Join(", ", top.Take(3).Select(x => x.Name));
                rules.Add(new DiagnosticDiagnosisRuleExplanation(
                    "diagnosis.group.multipleContributors",
                    group,
                    state,
                    "Несколько параметров подтверждают группу дефектов",
                    $"В группе '{group}' найдено {contributingStateCount} дефектных вкладов; ведущие параметры: {names}.",
                    maxScore,
                    primary.Exceed,
                    contributingStateCount,
                    primary.Name));
            }

            // Non-finite ratios are skipped, and the threshold is inclusive: an exceed of 2.0 adds
            // the rule, 1.99 does not.
            if (primary.Exceed is { } exceed && double.IsFinite(exceed) && exceed >= 2d)
            {
                rules.Add(new DiagnosticDiagnosisRuleExplanation(
                    "diagnosis.exceed.highRatio",
                    group,
                    state,
                    "Существенное превышение уставки",
                    $"Для '{primary.Name}' отношение к уставке достигло {Format(exceed)}.",
                    maxScore,
                    exceed,
                    contributingStateCount,
                    primary.Name));
            }

            return rules.ToArray();
        }

        /// <summary>
        /// Builds a code as group prefix plus level. For example, a group that normalizes to
        /// "Зубчатые передачи" with state Medium gives "diagnosis.gear.medium", and an unrecognized
        /// group with state High gives "diagnosis.other.high".
        /// </summary>
        private static string ResolvePrimaryRuleCode(string group, FaultState state)
        {
            // Falls back to the raw group name when normalization returns null, so the switch
            // below still sees a value.
            string normalized = DiagnosticLegacyDefectGroupClassifier.NormalizeGroup(group) ?? group;
            string levelCode = state switch
            {
                FaultState.High => "high",
                FaultState.Medium => "medium",
                FaultState.Low => "low",
                _ => "none"
            };

            string groupCode = normalized switch
            {
                "Подшипники" => "diagnosis.bearing",
                "Зубчатые передачи" => "diagnosis.gear",
                "Ременные передачи" => "diagnosis.belt",
                "Муфты" => "diagnosis.coupling",
                "Колесо/лопатки" => "diagnosis.wheel",
                "Ротор/якорь" => "diagnosis.rotor",
                "Молотки" => "diagnosis.hammer",
                "Технологические параметры" => "diagnosis.technology",
                _ => "diagnosis.other"
            };

            return groupCode + "." + levelCode;
        }

        private static string BuildPrimaryRuleTitle(string group, FaultState state)
        {
            return state switch
            {
                FaultState.High => "Высокий вклад группы '" + group + "'",
                FaultState.Medium => "Средний вклад группы '" + group + "'",
                FaultState.Low => "Начальный вклад группы '" + group + "'",
                _ => "Группа '" + group + "' без дефектного вклада"
            };
        }

        /// <summary>
        /// Delegates to the aggregator's ranking so groups and rules use the same order as the
        /// aggregation; it serves only as a descending tie-breaker.
        /// </summary>
        private static int Severity(FaultState state)
        {
            return DiagnosticStateAggregator.Severity(state);
        }

        /// <summary>
        /// Thresholds are inclusive from below: 3 or more gives High, 2 to below 3 gives Medium,
        /// anything above 0 gives Low, and 0, negatives or NaN give None, because every comparison
        /// with NaN is false.
        /// </summary>
        private static FaultState ToState(double severityScore)
        {
            if (severityScore >= 3)
            {
                return FaultState.High;
            }

            if (severityScore >= 2)
            {
                return FaultState.Medium;
            }

            if (severityScore > 0)
            {
                return FaultState.Low;
            }

            return FaultState.None;
        }

        /// <summary>
        /// Adds nothing when exceed is missing or non-finite. For example, 2.5 becomes ",
        /// exceed=2.5", so callers can append the result straight after the weight.
        /// </summary>
        private static string FormatExceed(double? exceed)
        {
            return exceed is null || !double.IsFinite(exceed.Value)
                ? string.Empty
                : ", exceed=" + Format(exceed.Value);
        }

        /// <summary>
        /// Uses six significant digits with the invariant culture, so 2.3456789 prints as "2.34568"
        /// whatever the thread culture is. NaN and infinities print as an empty string.
        /// </summary>
        private static string Format(double value)
        {
            return double.IsFinite(value) ? value.ToString("G6", CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
