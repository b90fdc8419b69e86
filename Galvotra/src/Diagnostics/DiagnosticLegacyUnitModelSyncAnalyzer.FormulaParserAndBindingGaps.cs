/*
 * Builds the text, fingerprint and gap lists that describe a diagnostic model rebuilt from a
 * legacy DIES dump. User-parameter dependency data becomes a readable reason string, and the
 * assembled routes, parameters, states and bindings are hashed into a short fingerprint.
 * Parameters without a configuration binding to a state are ranked as binding gaps, each with its
 * archive candidates. State–parameter bindings are recorded without duplicates, and point numbers
 * and parameter ids are pulled from free text with regexes. A small recursive-descent parser
 * evaluates arithmetic formulas over one named variable, keeping its own cursor per instance; the
 * rest shares only the static compiled regexes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvotra.Diagnostics;

/// <summary>
/// Строит входную модель пересборки diagnosis из legacy-dump старого DIES.
///
/// В одном архиве Ready не хранится единая таблица «состояние -> параметры CParam».
/// Модель собирается из нескольких источников:
/// - CBaseParam DP_* в архиве Ready — значения параметров диагностирования;
/// - config ProcScheme/CAD — конфигурация параметров диагностирования (что считать, из каких входов);
/// - config ProcScheme/CF — конфигурация точек маршрута/частотных трактов;
/// - config ProcScheme/DS_* и Jobs/CF — состояния;
/// - config/Jobs за выбранный диапазон Diagnosis — упорядоченные задачи расчёта.
///
/// Кандидаты схемы обработки пересекаются с фактическими CParam/Emission/Correction именами из текущего
/// дампа конфигурации. Те DP_*, которые не найдены в SQL-дампе unit_cfg, нельзя переносить как
/// активные score/emission/correction параметры текущей модели.
/// </summary>
public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Matches a Latin or Cyrillic letter or underscore followed by letters, digits or underscores.
    /// The range А-Яа-я does not contain 'ё' or 'Ё', so a name using them is split at that letter.
    /// </summary>
    private static readonly Regex IdentifierRegex = new(@"[A-Za-zА-Яа-я_][A-Za-zА-Яа-я0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a name immediately followed by one parenthesized group of 1 to 120 characters other
    /// than ')', optionally followed by more name characters, e.g. "Vel(2)x". Unlike the identifier
    /// regex, it uses Unicode letter and digit classes.
    /// </summary>
    private static readonly Regex NamedDependencyExpressionRegex = new(@"[\p{L}_][\p{L}\p{Nd}_]*(?:\([^)]{1,120}\))[\p{L}\p{Nd}_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches names joined by at least one '.' or '-' separator, such as "A.B-c". A bare name
    /// without a separator does not match.
    /// </summary>
    private static readonly Regex QualifiedIdentifierRegex = new(@"[\p{L}_][\p{L}\p{Nd}_]*(?:[.\-][\p{L}\p{Nd}_]+)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches runs of letters and digits only, so underscores split tokens: "p_12" gives "p" and
    /// "12".
    /// </summary>
    private static readonly Regex DependencyTokenRegex = new(@"[\p{L}\p{Nd}]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns a fixed message when there is no reference parameter or no formula fragments.
    /// Otherwise it collects reason parts and returns "status: part; part; …." with the status
    /// prefixed and a trailing period. The dependency status always comes first and the formula
    /// preview always comes last.
    /// </summary>
    private static string BuildUserDependencyReason(
        LegacyUnitModelParameterItem item,
        IReadOnlyList<string> aliases,
        IReadOnlyList<LegacyUnitModelUserDependencyParameterReference> resolved,
        IReadOnlyList<string> missing,
        IReadOnlyList<string> namedAliases,
        IReadOnlyList<LegacyUnitModelUserDependencyVariableReference> resolvedNamedDependencies,
        IReadOnlyList<string> unresolvedNamedAliases,
        IReadOnlyList<string> legacyContextVariables,
        string dependencyResolutionStatus,
        string status)
    {
        if (!item.ReferenceParameterId.HasValue)
            return "User ДП есть в архиве диагностирования, но справочный ДП с формулой не найден.";

        if (item.FormulaFragments.Count == 0)
            return $"Справочный ДП #{item.ReferenceParameterId.Value.ToString(CultureInfo.InvariantCulture)} найден, но в dump report не найдено скриптов/формул для разбора зависимостей.";

        var reasonParts = new List<string>();
        reasonParts.Add($"статус зависимостей: {dependencyResolutionStatus}");

        if (aliases.Count > 0)
        {
            reasonParts.Add($"явные ссылки pNNN на ДП: {string.Join(", ", aliases)}; найдено={resolved.Count.ToString(CultureInfo.InvariantCulture)}, не найдено={missing.Count.ToString(CultureInfo.InvariantCulture)}");
        }
        else
        {
            reasonParts.Add("явных ссылок pNNN на другие ДП не найдено");
        }

        if (namedAliases.Count > 0)
        {
            reasonParts.Add($"именованные legacy-зависимости: {string.Join(", ", namedAliases)}; кандидатов={resolvedNamedDependencies.Count.ToString(CultureInfo.InvariantCulture)}");

            // The "only named variables" note is added here only when named aliases exist but none
            // resolved or went unresolved, and the formula has variables.
            if (resolvedNamedDependencies.Count == 0 &&
                unresolvedNamedAliases.Count == 0 &&
                item.Variables.Count > 0)
            {
                reasonParts.Add("формула зависит только от именованных переменных старого ДИЭС, без явных ДП-зависимостей");
            }
        }
        else if (item.Variables.Count > 0)
        {
            reasonParts.Add("формула зависит только от именованных переменных старого ДИЭС, без явных ДП-зависимостей");
        }

        if (item.Variables.Count > 0)
        {
            reasonParts.Add("все переменные формулы: " + string.Join(", ", item.Variables));
        }

        if (legacyContextVariables.Count > 0)
        {
            reasonParts.Add("legacy-context переменные старого ДИЭС: " + string.Join(", ", legacyContextVariables));
        }

        if (missing.Count > 0)
        {
            reasonParts.Add("отсутствующие pNNN-зависимости: " + string.Join(", ", missing));
        }
        if (unresolvedNamedAliases.Count > 0)
        {
            reasonParts.Add("именованные зависимости без кандидатов: " + string.Join(", ", unresolvedNamedAliases));
        }

        // Formula text in the reason is capped at 160 characters by the preview builder.
        reasonParts.Add("формула/скрипт: " + BuildFormulaPreview(item.FormulaFragments, maxLength: 160));

        return $"{status}: {string.Join("; ", reasonParts)}.";
    }

    /// <summary>
    /// Trims each fragment, drops empty ones and joins the rest with "; ". When a positive
    /// maxLength is exceeded, the text is cut to maxLength-1 characters plus "…", so the result is
    /// exactly maxLength long: maxLength 5 on "abcdefg" gives "abcd…". A maxLength of zero or less
    /// disables the cap.
    /// </summary>
    private static string BuildFormulaPreview(IReadOnlyList<string> formulaFragments, int maxLength)
    {
        if (formulaFragments.Count == 0)
        {
            return "не найдена";
        }

        var joined = string.Join("; ", formulaFragments.Select(x => x.Trim()).Where(x => x.Length > 0));
        if (joined.Length == 0)
        {
            return "не найдена";
        }

        if (maxLength <= 0 || joined.Length <= maxLength)
        {
            return joined;
        }

        return joined[..Math.Max(0, maxLength - 1)] + "…";
    }
    /// <summary>
    /// Serializes the model into pipe-separated lines. The header holds the unit id, the diagnosis
    /// id and the diagnosis date. Each route, parameter, state and binding line starts with its
    /// tag. Lines follow input order, so reordering any list changes the hash.
    /// </summary>
    private static string BuildConfigHash(
        DiagnosticLegacySqlDumpReport report,
        IReadOnlyList<LegacyUnitModelParameterItem> parameters,
        IReadOnlyList<LegacyUnitModelStateItem> states,
        IReadOnlyList<LegacyUnitModelRouteSummary> routes,
        IReadOnlyList<LegacyUnitModelStateBindingItem> bindings)
    {
        var builder = new StringBuilder();
        // A null diagnosis or date appends nothing, leaving an empty field rather than a
        // placeholder.
        builder.Append(report.UnitId).Append('|').Append(report.SelectedDiagnosisId).Append('|')
            .Append(report.SelectedDiagnosis?.DiagnosisDate?.ToString("O", CultureInfo.InvariantCulture)).AppendLine();

        foreach (var route in routes)
        {
            builder.Append("route")
                .Append('|').Append(route.PointNo)
                .Append('|').Append(route.TypeName)
                .Append('|').Append(route.ModeName)
                .Append('|').Append(route.DirectionName)
                .Append('|').Append(route.UnitsName)
                .Append('|').Append(route.LowHighName)
                .Append('|').Append(route.UpperFrequency)
                .Append('|').Append(route.Count)
                .Append('|').Append(route.EnabledCount)
                .AppendLine();
        }

        foreach (var item in parameters)
        {
            builder.Append("dp")
                .Append('|').Append(item.ParameterId)
                .Append('|').Append(item.Name)
                .Append('|').Append(item.ProcSchemeName)
                .Append('|').Append(item.PointNo)
                .Append('|').Append(item.BlockName)
                .Append('|').Append(item.TargetNo)
                .Append('|').Append(item.HiLimit?.ToString("G17", CultureInfo.InvariantCulture))
                .Append('|').Append(item.ReferenceParameterId)
                .Append('|').Append(item.ReferenceMatchKind)
                .Append('|').Append(item.RequiredInputKind)
                .Append('|').Append(string.Join(';', item.Variables))
                .AppendLine();
        }

        foreach (var state in states)
        {
            builder.Append("ds")
                .Append('|').Append(state.StateId)
                .Append('|').Append(state.Name)
                .Append('|').Append(state.BlockNo)
                .Append('|').Append(state.BlockName)
                .Append('|').Append(state.TargetDescription)
                .AppendLine();
        }

        foreach (var binding in bindings)
        {
            builder.Append("binding")
                .Append('|').Append(binding.StateId)
                .Append('|').Append(binding.ParameterId)
                .Append('|').Append(binding.MatchKind)
                .Append('|').Append(binding.Confidence)
                .AppendLine();
        }

        // Keeps only the first 16 lowercase hex characters of the SHA-256 digest, which is 64 bits
        // of it.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Lowercases, maps 'ё' to 'е' and removes the listed fragments in order as plain substrings
    /// wherever they occur. It then keeps only letters and digits. Example: "Vel_AC гор" becomes
    /// "vel_ac гор", then "vel гор" after "_ac", then "vel " after "гор", and finally "vel".
    /// </summary>
    private static string NormalizeParameterNameForReference(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.Trim()
            .ToLowerInvariant()
            .Replace('ё', 'е')
            .Replace("_ac", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_ас", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("ac", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("ас", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("гор", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("верт", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("ос", string.Empty, StringComparison.OrdinalIgnoreCase);

        var builder = new StringBuilder(cleaned.Length);
        foreach (var ch in cleaned)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Trims, removes ordinary space characters only (tabs stay), and lowercases with the invariant
    /// culture; "Spin Freq" becomes "spinfreq".
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// Pairs a matched reference parameter with a label naming how the match was made.
    /// </summary>
    private sealed record ReferenceMatch(LegacyDiesDumpReferenceParameter Parameter, string Kind);
    /// <summary>
    /// Two blank values are never equal here, even though both are blank; otherwise the comparison
    /// is trimmed and case-insensitive.
    /// </summary>
    private static bool SameText(string left, string right)
    {
        return !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed partial class SimpleFormulaParser
    {
        private readonly string _text;
        private readonly string _variableName;
        private readonly double _variableValue;
        /// <summary>
        /// Cursor into _text shared by all parse methods; each one advances it past what it
        /// consumes.
        /// </summary>
        private int _position;

        public SimpleFormulaParser(string text, string variableName, double variableValue)
        {
            // A null text becomes empty, so parsing it fails with "operand expected" instead of a
            // null reference.
            _text = text ?? string.Empty;
            _variableName = variableName;
            _variableValue = variableValue;
        }

        /// <summary>
        /// Resets the cursor so an instance can be parsed again. It succeeds only if the whole text
        /// is consumed and the result is finite. Only InvalidOperationException, which the parse
        /// methods throw, is turned into false. Example: "2*(x+1)" with variable x = 3 gives 8.
        /// </summary>
        public bool TryParse(out double value)
        {
            value = 0;
            try
            {
                _position = 0;
                value = ParseExpression();
                SkipWhiteSpace();
                return _position >= _text.Length && double.IsFinite(value);
            }
            catch (InvalidOperationException)
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Handles '+' and '-' at the lowest precedence, left to right, so "5-2-1" evaluates to 2
        /// rather than 4.
        /// </summary>
        private double ParseExpression()
        {
            var value = ParseTerm();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('+'))
                {
                    value += ParseTerm();
                }
                else if (Match('-'))
                {
                    value -= ParseTerm();
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Handles '*' and '/' above addition; "2+3*4" gives 14 because each term is finished
        /// before ParseExpression adds it.
        /// </summary>
        private double ParseTerm()
        {
            var value = ParseFactor();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('*'))
                {
                    value *= ParseFactor();
                }
                else if (Match('/'))
                {
                    var divisor = ParseFactor();
                    // Divisors with an absolute value below 1e-12 count as zero and fail the whole
                    // parse instead of producing an infinity.
                    if (Math.Abs(divisor) < 1e-12)
                    {
                        throw new InvalidOperationException("Деление на ноль.");
                    }

                    value /= divisor;
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Unary signs recurse, so "--3" is 3 and "-(2)" is -2. Parentheses restart at the lowest
        /// precedence.
        /// </summary>
        private double ParseFactor()
        {
            SkipWhiteSpace();
            if (Match('+'))
            {
                return ParseFactor();
            }

            if (Match('-'))
            {
                return -ParseFactor();
            }

            if (Match('('))
            {
                var value = ParseExpression();
                SkipWhiteSpace();
                if (!Match(')'))
                {
                    throw new InvalidOperationException("Ожидалась закрывающая скобка.");
                }

                return value;
            }

            if (TryParseNumber(out var number))
            {
                return number;
            }

            if (TryParseIdentifier(out var identifier))
            {
                // Only the single configured variable is known, compared case-insensitively; any
                // other name fails the parse.
                if (string.Equals(identifier, _variableName, StringComparison.OrdinalIgnoreCase))
                {
                    return _variableValue;
                }

                throw new InvalidOperationException($"Неизвестная переменная: {identifier}");
            }

            throw new InvalidOperationException("Ожидался операнд.");
        }
        /// <summary>
        /// Reads digits, an optional '.' or ',' decimal separator, then more digits, so ".5" and
        /// "5." are both accepted. There is no exponent support. Without any digit the cursor is
        /// restored and false is returned, letting the caller try an identifier.
        /// </summary>
        private bool TryParseNumber(out double value)
        {
            SkipWhiteSpace();
            var start = _position;
            var hasDigits = false;

            while (_position < _text.Length && char.IsDigit(_text[_position]))
            {
                _position++;
                hasDigits = true;
            }

            if (_position < _text.Length && _text[_position] is '.' or ',')
            {
                _position++;
                while (_position < _text.Length && char.IsDigit(_text[_position]))
                {
                    _position++;
                    hasDigits = true;
                }
            }

            if (!hasDigits)
            {
                value = 0;
                _position = start;
                return false;
            }

            // The comma is converted to a dot because parsing uses the invariant culture.
            var raw = _text[start.._position].Replace(',', '.');
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Returns no gaps when there are no parameters or the expected count is not positive.
    /// Parameters bound from configuration (match kind starting with "конфигурация") and service
    /// frequency parameters are excluded. The rest are ranked by gap priority, then point number,
    /// then id. The top expectedGapCount are kept and then re-sorted by point number and id for
    /// output.
    /// </summary>
    private static IReadOnlyList<LegacyUnitModelBindingGapItem> BuildBindingGaps(
        IReadOnlyList<LegacyUnitModelParameterItem> parameters,
        IReadOnlyList<LegacyUnitModelStateBindingItem> stateBindings,
        IReadOnlyList<LegacyUnitModelServiceFrequencyParameterItem> serviceFrequencyParameters,
        int expectedGapCount)
    {
        if (parameters.Count == 0 || expectedGapCount <= 0)
        {
            return [];
        }

        var configBoundParameterIds = stateBindings
            .Where(x => x.MatchKind.StartsWith("конфигурация", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.ParameterId)
            .ToHashSet();

        var serviceParameterIds = serviceFrequencyParameters
            .Select(x => x.ParameterId)
            .ToHashSet();

        var archiveCandidatesByParameterId = BuildArchiveCandidatesByParameterId(stateBindings);

        return parameters
            .Where(x => !configBoundParameterIds.Contains(x.ParameterId))
            .Where(x => !serviceParameterIds.Contains(x.ParameterId))
            .Select(x =>
            {
                // Parameters without archive candidates get an empty array, which also raises
                // their priority by 100.
                archiveCandidatesByParameterId.TryGetValue(x.ParameterId, out var candidates);
                candidates ??= [];
                return new LegacyUnitModelBindingGapItem(
                    x.ParameterId,
                    x.Name,
                    x.PointNo,
                    x.BlockName,
                    x.TargetNo,
                    x.ProcSchemeName,
                    x.RequiredInputKind,
                    x.ReferenceParameterId,
                    x.ReferenceParameterName,
                    x.ReferenceMatchKind,
                    x.Variables,
                    candidates,
                    BuildBindingGapReason(candidates));
            })
            .OrderByDescending(x => BindingGapPriority(x))
            .ThenBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .Take(expectedGapCount)
            .OrderBy(x => x.ParameterPointNo ?? int.MaxValue)
            .ThenBy(x => x.ParameterId)
            .ToArray();
    }

    /// <summary>
    /// Groups the non-configuration bindings by parameter id. Within each group, candidates are
    /// ordered from the highest confidence rank down, then by state id.
    /// </summary>
    private static Dictionary<int, LegacyUnitModelBindingGapStateCandidate[]> BuildArchiveCandidatesByParameterId(
        IReadOnlyList<LegacyUnitModelStateBindingItem> stateBindings)
    {
        return stateBindings
            .Where(x => !x.MatchKind.StartsWith("конфигурация", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.ParameterId)
            .ToDictionary(
                x => x.Key,
                x => x
                    .OrderByDescending(v => BindingConfidenceRank(v.Confidence))
                    .ThenBy(v => v.StateId)
                    .Select(v => new LegacyUnitModelBindingGapStateCandidate(
                        v.StateId,
                        v.StateName,
                        v.StatePointNo,
                        v.StateBlockName,
                        v.MatchKind,
                        v.Confidence,
                        v.Reason))
                    .ToArray());
    }

    /// <summary>
    /// A parameter counts as a service frequency only if it has no reference parameter, its scheme
    /// name starts with "Unknown" and its normalized name is "spinfreq" or "slidefreq". "Slide
    /// Freq" qualifies because spaces are removed and case is ignored.
    /// </summary>
    private static bool IsLegacyServiceFrequencyParameter(LegacyUnitModelParameterItem item)
    {
        if (item.ReferenceParameterId.HasValue)
        {
            return false;
        }

        if (!item.ProcSchemeName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalizedName = Normalize(item.Name);
        return normalizedName.Equals("spinfreq", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("slidefreq", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any name other than the two known frequencies gets the generic label.
    /// </summary>
    private static string LegacyServiceFrequencyKind(string name)
    {
        var normalizedName = Normalize(name);
        if (normalizedName.Equals("spinfreq", StringComparison.OrdinalIgnoreCase))
        {
            return "служебная оборотная частота опоры";
        }

        if (normalizedName.Equals("slidefreq", StringComparison.OrdinalIgnoreCase))
        {
            return "служебная частота сдвига/скольжения опоры";
        }

        return "служебный частотный параметр";
    }

    private static string BuildServiceFrequencyReason(string name)
    {
        return $"{LegacyServiceFrequencyKind(name)} старого ДИЭС: добавляется в архив диагноза из данных опоры при формировании CADiagParam в UnitCfg/Diagnosis.cpp, не берётся из справочника ДП/ДС и не должна импортироваться как точная связь ДС->ДП";
    }

    /// <summary>
    /// Adds weights for the gap's traits. "User" is an exact match and "Unknown" a prefix, so at
    /// most one of them applies and the highest score is 100+50+20+10 = 180. Example: no candidates
    /// and a User scheme with a reference gives 120.
    /// </summary>
    private static int BindingGapPriority(LegacyUnitModelBindingGapItem item)
    {
        var score = 0;

        if (item.StateCandidates.Count == 0)
        {
            score += 100;
        }

        if (!item.ReferenceParameterId.HasValue)
        {
            score += 50;
        }

        if (item.ParameterProcSchemeName.Equals("User", StringComparison.OrdinalIgnoreCase))
        {
            score += 20;
        }

        if (item.ParameterProcSchemeName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            score += 20;
        }

        if (item.RequiredInputKind.Equals("неизвестно", StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other confidence text ranks 0, below "низкая".
    /// </summary>
    private static int BindingConfidenceRank(string confidence)
    {
        return confidence switch
        {
            "высокая" => 3,
            "средняя" => 2,
            "низкая" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// The wording depends only on whether archive candidates exist.
    /// </summary>
    private static string BuildBindingGapReason(IReadOnlyList<LegacyUnitModelBindingGapStateCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return "не найдено ни точной связки из конфигурации, ни надёжного архивного кандидата; требуется разбор jobs/cfg старого ДИЭС";
        }

        return "нет точной связки ДС->ДП из конфигурации; доступны только архивные кандидаты низкой/средней уверенности, их нельзя импортировать как точные связи";
    }

    /// <summary>
    /// Keys each binding by "stateId:parameterId", so the first call for a pair wins and later
    /// calls with other match kinds or confidences are ignored. Callers therefore decide priority
    /// by call order. The point number comes from the state's target description, not from the
    /// parameter.
    /// </summary>
    private static void AddStateBinding(
        List<LegacyUnitModelStateBindingItem> result,
        HashSet<string> seen,
        LegacyUnitModelStateItem state,
        LegacyUnitModelParameterItem parameter,
        string matchKind,
        string confidence,
        string reason)
    {
        var key = $"{state.StateId.ToString(CultureInfo.InvariantCulture)}:{parameter.ParameterId.ToString(CultureInfo.InvariantCulture)}";
        if (!seen.Add(key))
        {
            return;
        }

        result.Add(new LegacyUnitModelStateBindingItem(
            state.StateId,
            state.Name,
            ExtractPointNo(state.TargetDescription),
            state.BlockName,
            parameter.ParameterId,
            parameter.Name,
            parameter.PointNo,
            parameter.ProcSchemeName,
            matchKind,
            confidence,
            reason));
    }

    /// <summary>
    /// Scans Jobs and then Config for a prefix (dpid, dparam, dp, дп or p), up to 8 non-digits,
    /// then 1 to 9 digits. Only ids in knownIds are yielded, each once, in first-seen order.
    /// Because this is an iterator, nothing runs until enumeration starts.
    /// </summary>
    private static IEnumerable<int> ExtractParameterIdsFromReferenceState(LegacyDiesDumpReferenceState state, IEnumerable<int> knownIds)
    {
        var known = knownIds.ToHashSet();
        var returned = new HashSet<int>();
        var sources = new[] { state.Jobs, state.Config };

        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            // The bare "p" alternative matches inside words too: "step 12" yields 12, which the
            // known-id filter must reject if 12 is not a real parameter.
            var matches = Regex.Matches(
                source,
                @"(?i)(?:dpid|dparam|dp|дп|p)\D{0,8}(\d{1,9})");

            foreach (Match match in matches)
            {
                if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                {
                    continue;
                }

                if (known.Contains(id) && returned.Add(id))
                {
                    yield return id;
                }
            }
        }
    }

    /// <summary>
    /// Returns false when either block name is blank; otherwise it compares the trimmed names
    /// case-insensitively.
    /// </summary>
    private static bool IsSameBlock(string? stateBlockName, LegacyUnitModelParameterItem parameter)
    {
        if (string.IsNullOrWhiteSpace(stateBlockName))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(parameter.BlockName)
            && string.Equals(parameter.BlockName.Trim(), stateBlockName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first point marker (опора, pt, point, точка and their forms), skips up to 8
    /// non-digits and reads 1 to 3 digits. "Опора №3" gives 3, and text without a marker gives
    /// null.
    /// </summary>
    private static int? ExtractPointNo(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = Regex.Match(text, @"(?i)(?:опор[аы]?|pt|point|точк[аеи])\D{0,8}(\d{1,3})");
        if (!match.Success)
        {
            return null;
        }

        return int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Lowercases, maps 'ё' to 'е' and collapses each run of whitespace into one space, so "Дефект
    /// Опоры" becomes "дефект опоры".
    /// </summary>
    private static string NormalizeStateName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim().ToLowerInvariant().Replace('ё', 'е'), @"\s+", " ");
    }
}
