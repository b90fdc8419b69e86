/*
 * Works out, for each legacy diagnostic parameter, what input its processing scheme needs, whether
 * that scheme is supported, and whether the unit's route items or acoustic archive can supply that
 * input, then turns the findings into text. A normalized scheme name maps to a Russian input-kind
 * label, and that exact label is what the counting, availability and comment helpers compare
 * against, so the strings must stay identical everywhere. Reference parameters are found by id or
 * by name and scheme, and their scripts are mined for formula fragments and free variables. State
 * bindings pair states with parameters, first through reference-state configuration and then
 * through block and point matches.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Builds one semicolon-separated line from the reference id and name, the match kind, a status
    /// phrase, the input kind, the input comment and the variable list. Without a reference it
    /// returns a fixed message instead. The id is formatted with the invariant culture so the text
    /// does not depend on the machine's locale.
    /// </summary>
    private static string BuildSupportComment(
        LegacyDiesDumpDiagnosisParameter parameter,
        LegacyDiesDumpReferenceParameter? reference,
        string referenceMatchKind,
        string inputKind,
        string inputComment,
        LegacyUnitModelSupportStatus supportStatus,
        IReadOnlyList<string> variables)
    {
        if (reference is null)
            return "ДП есть в архиве диагностирования, но справочная запись ДП не найдена в dump report.";

        // An empty variable list gets a "no variables found" phrase instead of an empty join.
        var variableText = variables.Count == 0
            ? "переменных в формулах не найдено"
            : "переменные: " + string.Join(", ", variables);

        // Any status other than Supported or Conditional, including Unsupported, falls into the
        // default "not yet supported" phrase.
        var statusText = supportStatus switch
        {
            LegacyUnitModelSupportStatus.Supported => "процессор поддержан Backend",
            LegacyUnitModelSupportStatus.Conditional => "условная поддержка: требуется расчет зависимостей/переменных",
            _ => "процессор пока не поддержан Backend"
        };

        return $"справочный ДП #{reference.DpId.ToString(CultureInfo.InvariantCulture)} '{reference.Name}' найден ({referenceMatchKind}); {statusText}; требуется вход: {inputKind}; {inputComment}; {variableText}.";
    }

    /// <summary>
    /// The returned labels are the keys that CountRouteItemsForInput, CountAcousticRecordsForInput,
    /// IsInputAvailable and BuildInputComment test with exact string equality. Renaming one here
    /// without renaming it there makes those helpers treat the kind as unknown. Unrecognized
    /// schemes get the "unknown" label.
    /// </summary>
    private static string RequiredInputKind(string procSchemeName) =>
        Normalize(procSchemeName) switch
        {
            "rms" or "excess" or "slide" or "a" or "d" or "m" or "r" => "спектр",
            "signalrms" or "signalpeak" => "сигнал",
            "scalar" => "скаляр",
            "tech" => "технологический параметр",
            "user" => "зависимые ДП/переменные",
            _ => "неизвестно"
        };

    /// <summary>
    /// A missing reference always gives Conditional, even for a known scheme. With a reference,
    /// every scheme that RequiredInputKind maps to spectrum, signal, scalar or tech is Supported,
    /// "user" is Conditional, and anything else is Unsupported.
    /// </summary>
    private static LegacyUnitModelSupportStatus SupportStatus(string procSchemeName, LegacyDiesDumpReferenceParameter? reference)
    {
        if (reference is null)
            return LegacyUnitModelSupportStatus.Conditional;

        return Normalize(procSchemeName) switch
        {
            "rms" or "excess" or "scalar" or "slide" or "tech" or "signalrms" or "signalpeak" or "a" or "d" or "m" or "r" => LegacyUnitModelSupportStatus.Supported,
            "user" => LegacyUnitModelSupportStatus.Conditional,
            _ => LegacyUnitModelSupportStatus.Unsupported,
        };
    }

    /// <summary>
    /// Pairs the two candidate counts for one input kind with the number of parameters that need
    /// it, and adds the matching explanatory comment.
    /// </summary>
    private static LegacyUnitModelInputSummary BuildInputSummary(
        DiagnosticLegacySqlDumpReport report,
        string inputKind,
        int parameterCount)
    {
        var routeCandidates = CountRouteItemsForInput(report.RouteItems, inputKind);
        var archiveCandidates = CountAcousticRecordsForInput(report.AcousticSummary, inputKind);
        return new LegacyUnitModelInputSummary(
            inputKind,
            parameterCount,
            routeCandidates,
            archiveCandidates,
            BuildInputComment(inputKind, routeCandidates, archiveCandidates));
    }

    /// <summary>
    /// Counts route items whose TypeName matches the kind, ignoring case. Tech, user and unknown
    /// kinds never come from the route, so they give 0.
    /// </summary>
    private static int CountRouteItemsForInput(IReadOnlyList<LegacyDiesDumpRouteItem> routeItems, string requiredInputKind)
    {
        if (requiredInputKind == "спектр")
            return routeItems.Count(x => string.Equals(x.TypeName, "Spectrum", StringComparison.OrdinalIgnoreCase));

        if (requiredInputKind == "сигнал")
            return routeItems.Count(x => string.Equals(x.TypeName, "Signal", StringComparison.OrdinalIgnoreCase));

        if (requiredInputKind == "скаляр")
            return routeItems.Count(x => string.Equals(x.TypeName, "Scalar", StringComparison.OrdinalIgnoreCase));

        return 0;
    }

    /// <summary>
    /// Sums the per-type Count values from the acoustic summary. For spectra it falls back in three
    /// steps, and each later step runs only when the earlier one totals zero. Example: summaries
    /// [Signal 5, Scalar 3] with non-zero Type give 0 typed spectra and 0 untyped records, and the
    /// legacy fallback then counts the Signal row, giving 5.
    /// </summary>
    private static int CountAcousticRecordsForInput(IReadOnlyList<LegacyDiesDumpAcousticSummary> acoustics, string requiredInputKind)
    {
        if (requiredInputKind == "спектр")
        {
            var spectrumRecords = acoustics
                .Where(x => string.Equals(x.TypeName, "Spectrum", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.Count);
            if (spectrumRecords > 0)
                return spectrumRecords;

            // Second step: records with no usable type are taken as possible spectra.
            var untypedRecords = CountUntypedAcousticRecords(acoustics);
            if (untypedRecords > 0)
                return untypedRecords;

            // Last step: any non-scalar record with a positive count is accepted as a legacy
            // spectrum candidate.
            return CountLegacySpectrumCandidateAcousticRecords(acoustics);
        }

        if (requiredInputKind == "сигнал")
            return acoustics
                .Where(x => string.Equals(x.TypeName, "Signal", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.Count);

        if (requiredInputKind == "скаляр")
            return acoustics
                .Where(x => string.Equals(x.TypeName, "Scalar", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.Count);

        return 0;
    }

    private static int CountUntypedAcousticRecords(IReadOnlyList<LegacyDiesDumpAcousticSummary> acoustics) =>
        acoustics
            .Where(IsUntypedAcousticRecord)
            .Sum(x => x.Count);

    private static int CountLegacySpectrumCandidateAcousticRecords(IReadOnlyList<LegacyDiesDumpAcousticSummary> acoustics) =>
        acoustics
            .Where(IsLegacySpectrumCandidateAcousticRecord)
            .Sum(x => x.Count);

    /// <summary>
    /// Counts a record as untyped when its numeric Type is null or 0, or its TypeName is "Unknown"
    /// or begins with "Unknown(", ignoring case.
    /// </summary>
    private static bool IsUntypedAcousticRecord(LegacyDiesDumpAcousticSummary acoustic) =>
        acoustic.Type is null or 0 ||
        string.Equals(acoustic.TypeName, "Unknown", StringComparison.OrdinalIgnoreCase) ||
        acoustic.TypeName.StartsWith("Unknown(", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Excludes scalars and rows with a zero or negative Count, so the fallback sum only adds
    /// positive counts.
    /// </summary>
    private static bool IsLegacySpectrumCandidateAcousticRecord(LegacyDiesDumpAcousticSummary acoustic)
    {
        if (string.Equals(acoustic.TypeName, "Scalar", StringComparison.OrdinalIgnoreCase))
            return false;

        return acoustic.Count > 0;
    }

    /// <summary>
    /// Dependent-parameter and technological kinds count as available without any route or archive
    /// data. Every other kind needs at least one route item or acoustic record.
    /// </summary>
    private static bool IsInputAvailable(string inputKind, int routeItemCount, int acousticRecordCount)
    {
        if (inputKind is "зависимые ДП/переменные" or "технологический параметр")
            return true;

        return routeItemCount > 0 || acousticRecordCount > 0;
    }

    /// <summary>
    /// Checks run in priority order: dependent kinds, then route items, then archive records, then
    /// nothing found. A route match wins even when archive records also exist.
    /// </summary>
    private static string BuildInputComment(string inputKind, int routeItemCount, int acousticRecordCount)
    {
        if (inputKind is "зависимые ДП/переменные" or "технологический параметр")
            return "проверяется по формулам и зависимым ДП, не только по routeitems";

        if (routeItemCount > 0)
            return "во входном маршруте агрегата есть подходящие элементы";

        if (acousticRecordCount > 0)
        {
            // The spectrum wording mentions unlabeled and legacy records because the spectrum
            // count may come from the fallback steps.
            if (inputKind == "спектр")
                return "routeitems нет, но в архиве агрегата есть спектральные, неразмеченные или legacy-акустические записи";

            return "routeitems нет, но в архиве агрегата есть подходящие акустические записи";
        }

        return "в маршруте агрегата и архиве подходящие входные данные не найдены";
    }

    /// <summary>
    /// Tries an exact DpId lookup first. Only when that fails does it look up by normalized name
    /// plus normalized scheme. With several signature candidates the first array element is used
    /// and the kind is marked ambiguous. An empty candidate array is treated the same as no match.
    /// </summary>
    private static ReferenceMatch FindReferenceMatch(
        LegacyDiesDumpDiagnosisParameter parameter,
        IReadOnlyDictionary<int, LegacyDiesDumpReferenceParameter> referenceById,
        IReadOnlyDictionary<(string Name, string ProcessorKind), LegacyDiesDumpReferenceParameter[]> referenceBySignature)
    {
        if (referenceById.TryGetValue(parameter.DpId, out var byId))
            return new ReferenceMatch(byId, "по id ДП");

        var signature = (NormalizeParameterNameForReference(parameter.Name), Normalize(parameter.ProcSchemeName));
        if (referenceBySignature.TryGetValue(signature, out var candidates) && candidates.Length > 0)
        {
            var kind = candidates.Length == 1 ? "по названию и типу обработки" : "по названию и типу обработки, неоднозначно";
            return new ReferenceMatch(candidates[0], kind);
        }

        return new ReferenceMatch(null, "не найдено");
    }

    /// <summary>
    /// Yields each non-blank script once, trimmed, in EnumerateScripts order. Duplicates are
    /// compared ignoring case, so "x+1 " followed by "X+1" yields only "x+1". As an iterator, even
    /// the null check runs only when enumeration starts.
    /// </summary>
    private static IEnumerable<string> ExtractFormulaFragments(LegacyDiesDumpReferenceParameter? parameter)
    {
        if (parameter is null)
            yield break;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in EnumerateScripts(parameter))
        {
            var trimmed = script.Trim();
            if (trimmed.Length != 0 && seen.Add(trimmed))
                yield return trimmed;
        }
    }

    /// <summary>
    /// Unlike ExtractFormulaFragments, this keeps one fragment per non-blank script field without
    /// removing duplicates, so two identical scripts give two fragments with different sources and
    /// roles.
    /// </summary>
    private static IEnumerable<LegacyUnitModelFormulaRoleFragment> ExtractFormulaRoleFragments(LegacyDiesDumpReferenceParameter? parameter)
    {
        if (parameter is null)
            yield break;

        foreach (var item in BuildFormulaRoleFragment("HiLimitScript", "уставка/порог", parameter.HiLimitScript, "скрипт верхней уставки старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("LoLimitScript", "уставка/порог", parameter.LoLimitScript, "скрипт нижней уставки старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("MainScript", "значение", parameter.MainScript, "основной скрипт значения старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("SubScript", "значение", parameter.SubScript, "дополнительный скрипт значения старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("Algorithm", "состояние/алгоритм", parameter.Algorithm, "алгоритм состояния старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("LeftBoundScript", "частотная граница", parameter.LeftBoundScript, "левая частотная граница старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("RightBoundScript", "частотная граница", parameter.RightBoundScript, "правая частотная граница старого ДИЭС"))
            yield return item;

        foreach (var item in BuildFormulaRoleFragment("GearMeshFrequencyScript", "частотная граница", parameter.GearMeshFrequencyScript, "скрипт зубцовой/зацепной частоты старого ДИЭС"))
            yield return item;
    }

    /// <summary>
    /// Yields zero or one fragment. Blank expressions are dropped, and the stored expression is
    /// trimmed.
    /// </summary>
    private static IEnumerable<LegacyUnitModelFormulaRoleFragment> BuildFormulaRoleFragment(
        string source,
        string role,
        string? expression,
        string reason)
    {
        if (string.IsNullOrWhiteSpace(expression))
            yield break;

        yield return new LegacyUnitModelFormulaRoleFragment(
            source,
            role,
            expression.Trim(),
            reason);
    }

    /// <summary>
    /// Pulls identifier tokens from every script, drops known functions, constants, processor names
    /// and pN dependency aliases, and yields each remaining name once, ignoring case, keeping the
    /// first spelling seen. Example: if the regex yields max, P12, speed, A, Speed, only "speed"
    /// comes out.
    /// </summary>
    private static IEnumerable<string> ExtractVariables(LegacyDiesDumpReferenceParameter? parameter)
    {
        if (parameter is null)
            yield break;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in EnumerateScripts(parameter))
        {
            foreach (Match match in IdentifierRegex.Matches(script))
            {
                var value = match.Value;
                if (IsFunctionOrConstant(value) || IsProcessorName(value) || IsDependencyAlias(value))
                    continue;

                if (seen.Add(value))
                    yield return value;
            }
        }
    }

    /// <summary>
    /// The fixed field order here decides the fragment order and which spelling wins during
    /// case-insensitive deduplication. Scripts are passed through untrimmed.
    /// </summary>
    private static IEnumerable<string> EnumerateScripts(LegacyDiesDumpReferenceParameter parameter)
    {
        if (!string.IsNullOrWhiteSpace(parameter.HiLimitScript))
            yield return parameter.HiLimitScript;
        if (!string.IsNullOrWhiteSpace(parameter.LoLimitScript))
            yield return parameter.LoLimitScript;
        if (!string.IsNullOrWhiteSpace(parameter.MainScript))
            yield return parameter.MainScript;
        if (!string.IsNullOrWhiteSpace(parameter.SubScript))
            yield return parameter.SubScript;
        if (!string.IsNullOrWhiteSpace(parameter.Algorithm))
            yield return parameter.Algorithm!;
        if (!string.IsNullOrWhiteSpace(parameter.LeftBoundScript))
            yield return parameter.LeftBoundScript;
        if (!string.IsNullOrWhiteSpace(parameter.RightBoundScript))
            yield return parameter.RightBoundScript;
        if (!string.IsNullOrWhiteSpace(parameter.GearMeshFrequencyScript))
            yield return parameter.GearMeshFrequencyScript;
    }

    /// <summary>
    /// Matching ignores case, so a user identifier such as "e" or "PI" is also treated as a
    /// constant and never reported as a variable.
    /// </summary>
    private static bool IsFunctionOrConstant(string value) =>
        value.Equals("Pi", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("E", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("min", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("max", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("sqrt", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("abs", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("sin", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("cos", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("tan", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("log", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("ln", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("exp", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("pow", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching ignores case, so a lone "a", "r", "d" or "m" in a formula is also never reported as
    /// a variable.
    /// </summary>
    private static bool IsProcessorName(string value) =>
        value.Equals("A", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("R", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("D", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("M", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("Excess", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches 'p' or 'P' followed by one or more digits: "P12" and "p3" qualify, while "p" and
    /// "P1a" do not. char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    private static bool IsDependencyAlias(string value) =>
        value.Length > 1 && (value[0] == 'p' || value[0] == 'P') && value.Skip(1).All(char.IsDigit);

    /// <summary>
    /// Returns an empty array when there are no parameters or no states. Otherwise it runs two
    /// passes over the states. The first pass adds high-confidence bindings taken from
    /// reference-state configuration. The second adds medium- or low-confidence archive bindings by
    /// block and point. The same deduplication set is passed to every AddStateBinding call in both
    /// passes.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelStateBindingItem> BuildStateBindings(
        DiagnosticLegacySqlDumpReport report,
        IReadOnlyList<LegacyUnitModelParameterItem> parameters,
        IReadOnlyList<LegacyUnitModelStateItem> states)
    {
        if (parameters.Count == 0 || states.Count == 0)
            return Array.Empty<LegacyUnitModelStateBindingItem>();
        var bindings = new List<LegacyUnitModelStateBindingItem>();
        var deduplication = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Indexes each parameter under its own id and, when different, its reference id. Distinct
        // stops a null or equal reference id from listing it twice. Example: {ParameterId 7,
        // ReferenceParameterId 40} is reachable under 7 and 40, while {ParameterId 9, null} is
        // reachable only under 9.
        var parametersByReferenceId = parameters
            .SelectMany(p =>
            {
                var ids = new[] { p.ParameterId, p.ReferenceParameterId ?? p.ParameterId }.Distinct();
                return ids.Select(id => new { Id = id, Parameter = p });
            })
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.Select(v => v.Parameter).DistinctBy(v => v.ParameterId).ToArray());

        // When several reference states share a DsId, the first one wins.
        var referenceStateById = report.ReferenceStates
            .GroupBy(x => x.DsId)
            .ToDictionary(x => x.Key, x => x.First());

        // Blank names are skipped. Names are normalized and compared ignoring case, and the first
        // state per normalized name wins.
        var referenceStateByName = report.ReferenceStates
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => NormalizeStateName(x.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var state in states)
        {
            LegacyDiesDumpReferenceState? referenceState = null;
            // The name lookup is only a fallback, used when the state id has no reference entry.
            if (referenceStateById.TryGetValue(state.StateId, out var byId))
                referenceState = byId;
            else if (!string.IsNullOrWhiteSpace(state.Name) &&
                     referenceStateByName.TryGetValue(NormalizeStateName(state.Name), out var byName))
                referenceState = byName;

            if (referenceState is not null)
            {
                foreach (var parameterId in ExtractParameterIdsFromReferenceState(referenceState, parametersByReferenceId.Keys))
                {
                    // Ids that are not keys of the parameter index are skipped, so only known
                    // parameters are bound.
                    if (!parametersByReferenceId.TryGetValue(parameterId, out var matching))
                        continue;

                    foreach (var parameter in matching)
                    {
                        AddStateBinding(
                            bindings,
                            deduplication,
                            state,
                            parameter,
                            "конфигурация справочника ДС",
                            "высокая",
                            $"id ДП {parameterId.ToString(CultureInfo.InvariantCulture)} найден в jobs/cfg справочного ДС #{referenceState.DsId.ToString(CultureInfo.InvariantCulture)}.");
                    }
                }
            }
        }

        foreach (var state in states)
        {
            // The point number comes from the state's target description. When it is absent, only
            // a weaker block-level match is possible.
            var pointNo = ExtractPointNo(state.TargetDescription);
            foreach (var parameter in parameters)
            {
                if (!IsSameBlock(state.BlockName, parameter))
                    continue;

                // Same block and same point gives a medium-confidence binding. The continue skips
                // the point-less check for this parameter.
                if (pointNo.HasValue && parameter.PointNo == pointNo.Value)
                {
                    AddStateBinding(
                        bindings,
                        deduplication,
                        state,
                        parameter,
                        "архивный кандидат: блок и опора",
                        "средняя",
                        $"ДС и ДП находятся в одном блоке '{state.BlockName}', целевой элемент ДС указывает опору {pointNo.Value.ToString(CultureInfo.InvariantCulture)}, ДП рассчитан по этой же опоре.");
                    continue;
                }

                // A known point that differs from the parameter's point adds nothing. Only an
                // unknown point falls back to a low-confidence block-only binding.
                if (!pointNo.HasValue)
                    AddStateBinding(
                        bindings,
                        deduplication,
                        state,
                        parameter,
                        "архивный кандидат: блок",
                        "низкая",
                        "ДС и ДП находятся в одном блоке '" + state.BlockName + "', но опору/целевой элемент ДС из архивной строки определить не удалось.");
            }
        }

        // Sorts by state, then by parameter point with missing points last through int.MaxValue,
        // then by parameter id. Example: points null, 3, 1 come out as 1, 3, null.
        return bindings
            .OrderBy(x => x.StateId)
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }
}
