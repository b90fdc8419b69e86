/*
 * Links diagnosis-parameter bindings from a legacy export to measurement route items by scoring
 * every binding against every route item and keeping the best-scoring candidates. Link builds a
 * batch from the export, picks the bindings of one requested route or of all positive route ids,
 * and calls BuildSuggestion for each binding and route item pair. The top suggestion counts as a
 * match when its score reaches the threshold, and each match is recorded in a coverage map keyed
 * by route key. Per-item coverage is built from that map after all bindings are processed, the
 * counts feed a summary, and BuildRecommendations turns the summary into advice strings.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyDat1MeasurementLinker
{
    public static DiagnosticLegacyDat1MeasurementLinkReport Link(
        LegacyDiesDiagnosisParameterExport export,
        DiagnosticLegacyDat1MeasurementExport measurements,
        DiagnosticLegacyDat1MeasurementLinkOptions? options = null)
    {
        // Only the route index of the measurement export is used; the legacy export argument is
        // checked by the other overload.
        ArgumentNullException.ThrowIfNull(measurements);
        return Link(export, measurements.RouteIndex, options);
    }

    public static DiagnosticLegacyDat1MeasurementLinkReport Link(
        LegacyDiesDiagnosisParameterExport export,
        DiagnosticLegacyDat1MeasurementRouteIndex routeIndex,
        DiagnosticLegacyDat1MeasurementLinkOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(routeIndex);
        options ??= new DiagnosticLegacyDat1MeasurementLinkOptions();

        // Parameters are keyed by Id; when the batch holds duplicate ids the first one wins, so a
        // later duplicate never reaches scoring or the report.
        var batch = LegacyDiesDiagnosisParameterImporter.BuildBatch(export);
        var parametersById = batch.Parameters
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.First());

        // A null route item list is treated as empty, which gives every binding zero suggestions
        // and leaves it unmatched.
        var routeItems = routeIndex.RouteItems ?? Array.Empty<DiagnosticLegacyDat1MeasurementRouteItem>();
        // Threshold and suggestion limit are raised to at least 1, so a zero or negative option
        // still requires a positive score and keeps one suggestion.
        var threshold = Math.Max(1, options.MatchThreshold);
        var maxSuggestions = Math.Max(1, options.MaxSuggestionsPerBinding);

        // A positive DiagnosticRouteId option restricts linking to that route alone, and if no
        // binding has that route, no bindings are linked. Otherwise every distinct positive route
        // id among the bindings is selected, in ascending order.
        var selectedRouteIds = options.DiagnosticRouteId is > 0
            ? [options.DiagnosticRouteId.Value]
            : batch.Bindings
                .Select(x => x.DiagnosticRouteId)
                .Where(x => x > 0)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();

        if (selectedRouteIds.Length == 0)
        {
            selectedRouteIds = Array.Empty<int>();
        }

        // An empty selection lets every binding through, including ones with a zero or negative
        // route id; with a non-empty selection such bindings are dropped. Ordering by route,
        // SortOrder and parameter id fixes the report order.
        var bindings = batch.Bindings
            .Where(x => selectedRouteIds.Length == 0 || selectedRouteIds.Contains(x.DiagnosticRouteId))
            .OrderBy(x => x.DiagnosticRouteId)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.DiagnosisParameterId)
            .ToArray();

        var bindingReports = new List<DiagnosticLegacyDat1MeasurementLinkBindingReport>();
        // Coverage lists parameter ids per route key, compared ignoring case; ToDictionary throws
        // if two route items have keys that are equal ignoring case.
        var coverage = routeItems.ToDictionary(
            x => x.RouteKey,
            _ => new List<int>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var binding in bindings)
        {
            parametersById.TryGetValue(binding.DiagnosisParameterId, out var parameter);
            // Every route item is scored and zero scores are dropped. Equal scores are ordered by
            // point, direction, mode and frequency, and remaining ties keep the route item order
            // because the sort is stable.
            var suggestions = routeItems
                .Select(item => BuildSuggestion(binding, parameter, item))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.PtNo)
                .ThenBy(x => x.DirectionName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.ModeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.UpperFreq)
                .Take(maxSuggestions)
                .ToArray();

            var best = suggestions.FirstOrDefault();
            // Example: with a threshold of 100, a best suggestion scoring 90 (exact tag only) is
            // listed but not matched, while one scoring 120 (exact tag plus fulcrum point)
            // matches.
            var isMatched = best is not null && best.Score >= threshold;
            if (isMatched)
            {
                // best is non-null here and its RouteKey came from routeItems, so the coverage
                // entry exists.
                coverage[best!.RouteKey].Add(binding.DiagnosisParameterId);
            }

            // When no parameter record exists, the name falls back to "parameter #id" and the
            // processor, fulcrum and target fields stay null. Unmatched bindings also get a hint
            // in Russian to check the tag, route item id and channel, or to supply a manual map.
            bindingReports.Add(new DiagnosticLegacyDat1MeasurementLinkBindingReport(
                binding.DiagnosisParameterId,
                parameter?.Name ?? $"parameter #{binding.DiagnosisParameterId.ToString(CultureInfo.InvariantCulture)}",
                binding.DiagnosticRouteId,
                binding.RouteItemId,
                binding.SourceTagAddr,
                parameter?.Processor.Name,
                parameter?.Processor.ChannelId,
                parameter?.FulcrumNo,
                parameter?.TargetNo,
                isMatched,
                best,
                suggestions,
                isMatched ? null : "Не найден уверенный measurement route item. Проверьте SourceTagAddr/RouteItemId/ChannelId или задайте ручную карту."));
        }

        var routeSummaries = bindings
            .GroupBy(x => x.DiagnosticRouteId)
            .OrderBy(x => x.Key)
            .Select(g =>
            {
                // bindingReports has one entry per binding, so counting the matched reports of the
                // same route gives that route's matched bindings.
                var matched = bindingReports.Count(x => x.DiagnosticRouteId == g.Key && x.IsMatched);
                var total = g.Count();
                return new DiagnosticLegacyDat1MeasurementLinkRouteReport(
                    g.Key,
                    total,
                    matched,
                    total - matched);
            })
            .ToArray();

        // The lookup finds a list for each item because coverage was built from the same items.
        // Ids are deduplicated because several bindings can carry the same parameter id.
        var itemCoverage = routeItems
            .Select(x =>
            {
                coverage.TryGetValue(x.RouteKey, out var ids);
                return new DiagnosticLegacyDat1MeasurementLinkRouteItemCoverage(
                    x.RouteKey,
                    x.RouteItemId,
                    x.ChannelNo,
                    x.TagAddr,
                    x.SpectrumVariant,
                    x.PtNo,
                    x.DirectionName,
                    x.ModeName,
                    x.LowHighName,
                    x.UpperFreq,
                    x.RecordCount,
                    ids?.Count > 0,
                    ids is null ? Array.Empty<int>() : ids.Distinct().OrderBy(id => id).ToArray());
            })
            .OrderBy(x => x.PtNo)
            .ThenBy(x => x.DirectionName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ModeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.UpperFreq)
            .ToArray();

        var matchedCount = bindingReports.Count(x => x.IsMatched);
        var coveredCount = itemCoverage.Count(x => x.HasBindingMatch);
        // The warning count is 1 when there is nothing to link or any binding is unmatched, and 0
        // otherwise; linking reports no errors.
        var summary = new DiagnosticLegacyDat1MeasurementLinkSummary(
            batch.Uid,
            routeSummaries.Length,
            batch.Parameters.Count,
            bindings.Length,
            routeItems.Count,
            matchedCount,
            bindings.Length - matchedCount,
            coveredCount,
            itemCoverage.Count(x => !x.HasBindingMatch),
            bindings.Length == 0 || routeItems.Count == 0 || matchedCount < bindings.Length ? 1 : 0,
            0);

        // Recommendations read only the summary, so they reflect the totals just computed.
        var recommendations = BuildRecommendations(summary).ToArray();
        return new DiagnosticLegacyDat1MeasurementLinkReport(summary, routeSummaries, bindingReports, itemCoverage, recommendations);
    }

    /// <summary>
    /// Scores one binding against one route item by adding fixed points per piece of evidence:
    /// route item id 100, exact tag 90 or partial tag 45, fulcrum equal to point 30, and in the
    /// parameter text point 20, direction 15, frequency 10 and mode 10, for a maximum of 275. Each
    /// earned score adds a reason; with none, the reason is "weak/no match" and the score stays 0,
    /// which Link drops.
    /// </summary>
    private static DiagnosticLegacyDat1MeasurementLinkSuggestion BuildSuggestion(
        DiagnosisRouteParameterBinding binding,
        DiagnosisParameterRecord? parameter,
        DiagnosticLegacyDat1MeasurementRouteItem item)
    {
        var score = 0;
        var reasons = new List<string>();

        if (binding.RouteItemId is { } routeItemId && routeItemId == item.RouteItemId)
        {
            score += 100;
            reasons.Add("exact routeItemId");
        }

        // Tags are compared only after trimming and only when both are non-empty; a partial match
        // means one tag contains the other, so "A12" against "A1" scores 45.
        var bindingTag = Normalize(binding.SourceTagAddr);
        var itemTag = Normalize(item.TagAddr);
        if (!string.IsNullOrEmpty(bindingTag) && !string.IsNullOrEmpty(itemTag))
        {
            if (string.Equals(bindingTag, itemTag, StringComparison.OrdinalIgnoreCase))
            {
                score += 90;
                reasons.Add("exact SourceTagAddr");
            }
            else if (bindingTag.Contains(itemTag, StringComparison.OrdinalIgnoreCase) ||
                     itemTag.Contains(bindingTag, StringComparison.OrdinalIgnoreCase))
            {
                score += 45;
                reasons.Add("partial SourceTagAddr");
            }
        }

        // A missing parameter or a null fulcrum number never earns these points.
        if (parameter?.FulcrumNo is { } fulcrumNo && fulcrumNo == item.PtNo)
        {
            score += 30;
            reasons.Add("fulcrum/point match");
        }

        // The token text joins the tag, parameter name, processor name, channel id and defect
        // group with spaces, skipping blank ones. Because the tag is included, a tag such as "pt3"
        // can also earn the point token for point 3.
        var text = Normalize(string.Join(' ', new[]
        {
            binding.SourceTagAddr,
            parameter?.Name,
            parameter?.Processor.Name,
            parameter?.Processor.ChannelId,
            parameter?.DefectGroup
        }.Where(x => !string.IsNullOrWhiteSpace(x))));

        if (!string.IsNullOrWhiteSpace(text))
        {
            if (ContainsPointToken(text, item.PtNo))
            {
                score += 20;
                reasons.Add("point token");
            }

            if (ContainsDirectionToken(text, item.DirectionName))
            {
                score += 15;
                reasons.Add("direction token");
            }

            if (ContainsFrequencyToken(text, item.UpperFreq))
            {
                score += 10;
                reasons.Add("frequency token");
            }

            if (ContainsModeToken(text, item.ModeName))
            {
                score += 10;
                reasons.Add("mode token");
            }
        }

        return new DiagnosticLegacyDat1MeasurementLinkSuggestion(
            score,
            reasons.Count == 0 ? "weak/no match" : string.Join("; ", reasons),
            item.RouteKey,
            item.RouteItemId,
            item.ChannelNo,
            item.TagAddr,
            item.SpectrumVariant,
            item.PtNo,
            item.DirectionName,
            item.ModeName,
            item.LowHighName,
            item.UpperFreq,
            item.RecordCount,
            item.LatestMeasurementTime);
    }

    /// <summary>
    /// Empty bindings or an empty route map each yield one message and stop, so no later advice
    /// appears. Otherwise the unmatched, uncovered and all-matched messages are checked in turn,
    /// and each one that applies is returned in this order.
    /// </summary>
    private static IEnumerable<string> BuildRecommendations(DiagnosticLegacyDat1MeasurementLinkSummary summary)
    {
        if (summary.BindingCount == 0)
        {
            yield return "В legacy-export нет bindings для выбранного маршрута; сначала нужен export/import диагностических привязок или ручная карта.";
            yield break;
        }

        if (summary.RouteItemCount == 0)
        {
            yield return "Route map пустая; сначала выполните export-dies-dat1-measurements с --route-map или передайте полный manifest.";
            yield break;
        }

        if (summary.UnmatchedBindingCount > 0)
        {
            yield return "Есть непривязанные diagnostic bindings; проверьте suggestions и заполните RouteItemId/SourceTagAddr в legacy-export или добавьте ручную карту.";
        }

        if (summary.UncoveredRouteItemCount > 0)
        {
            yield return "Часть измерительных route items не используется диагностическими параметрами; это нормально для запасных диапазонов/режимов, но надо сверить с маршрутом старого ДИЭС.";
        }

        if (summary.UnmatchedBindingCount == 0 && summary.CoveredRouteItemCount > 0)
        {
            yield return "Все diagnostic bindings получили уверенную привязку к .dat1 route items; следующий шаг — запуск diagnose-file с latest-only input и legacy-export.";
        }
    }

    /// <summary>
    /// Trims only: null becomes empty and case is left alone, since callers compare ignoring case.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// "pt1", "pt 1", "оп1", "точк 1" or "точка 1" as a whole token: "pt12" or "script1" is not point 1.
    /// </summary>
    private static bool ContainsPointToken(string text, int ptNo)
        => Regex.IsMatch(text, $@"(?<!\p{{L}})(?:pt ?|оп|точка? ){ptNo.ToString(CultureInfo.InvariantCulture)}(?!\d)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Vertical and horizontal words match as plain substrings anywhere in the text, so "гор" also
    /// matches inside longer words. Any other name falls back to a substring search for the name
    /// itself, and an empty name then matches any text.
    /// </summary>
    private static bool ContainsDirectionToken(string text, string directionName)
    {
        return directionName.ToLowerInvariant() switch
        {
            "vert" => text.Contains("vert", StringComparison.OrdinalIgnoreCase) || text.Contains("верт", StringComparison.OrdinalIgnoreCase),
            "horiz" => text.Contains("horiz", StringComparison.OrdinalIgnoreCase) || text.Contains("horz", StringComparison.OrdinalIgnoreCase) || text.Contains("гор", StringComparison.OrdinalIgnoreCase),
            // Axial words must stand alone, so "max", "износ" or "состояние" do not count.
            "axial" => Regex.IsMatch(text, @"(?<!\p{L})(?:ax(?:ial)?|ос(?:ь|ев\p{L}*)?)(?!\p{L})", RegexOptions.IgnoreCase),
            _ => text.Contains(directionName, StringComparison.OrdinalIgnoreCase)
        };
    }

    private static bool ContainsFrequencyToken(string text, int upperFreq)
    {
        // A frequency of zero or below never earns the frequency score; the number must stand on
        // its own ("100", "100Hz", "100гц"), so 100 is not found in "1000".
        return upperFreq > 0
            && Regex.IsMatch(text, $@"(?<!\d){upperFreq.ToString(CultureInfo.InvariantCulture)}(?!\d)");
    }

    /// <summary>
    /// Mode words also match as substrings without word boundaries: the rounded mode accepts
    /// "round", "огиб" or "пик", and any other mode name matches itself, with an empty name
    /// matching any text.
    /// </summary>
    private static bool ContainsModeToken(string text, string modeName)
    {
        return modeName.ToLowerInvariant() switch
        {
            "ordinary" => text.Contains("ordinary", StringComparison.OrdinalIgnoreCase) || text.Contains("обыч", StringComparison.OrdinalIgnoreCase),
            "rounded" => text.Contains("rounded", StringComparison.OrdinalIgnoreCase) || text.Contains("round", StringComparison.OrdinalIgnoreCase) || text.Contains("огиб", StringComparison.OrdinalIgnoreCase) || text.Contains("пик", StringComparison.OrdinalIgnoreCase),
            _ => text.Contains(modeName, StringComparison.OrdinalIgnoreCase)
        };
    }
}
