/*
 * Collects overrides of diagnostic parameter limits and weights, plus named calculation variables,
 * and applies them to a diagnosis parameter plan. Create filters raw input into a set. Apply then
 * walks every parameter record recursively, including sub-parameters and the main parameter. It
 * merges the set's variables into each record and replaces limits, weight and processor limit
 * scripts where the record's Id has an override. The plan's Source is extended with a text summary
 * of the changes, and records are replaced through with-expressions rather than modified.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Переопределение уставок и веса параметра диагностической модели; незаданные значения не меняются.
/// </summary>
public sealed record DiagnosticParameterLimitOverride(
    int ParameterId,
    double? LoLimit = null,
    double? HiLimit = null,
    double? Weight = null)
{
    /// <summary>
    /// Возвращает, содержит ли переопределение хотя бы одно заданное значение.
    /// </summary>
    public bool HasAnyLimit => LoLimit is not null || HiLimit is not null || Weight is not null;

    /// <summary>
    /// Возвращает строковое представление переопределения.
    /// </summary>
    public override string ToString()
    {
        // The id always comes first, followed by each value that is set, separated by spaces; for
        // example, id 5 with only a weight of 0.5 yields "#5" and one labeled 0.5 item.
        var items = new List<string>
        {
            "#" + ParameterId.ToString(CultureInfo.InvariantCulture),
        };

        if (LoLimit is not null)
        {
            // G17 with the invariant culture gives a round-trippable number with a dot separator
            // whatever the current locale.
            items.Add("\u043d\u0438\u0436\u043d\u044f\u044f \u0443\u0441\u0442\u0430\u0432\u043a\u0430=" +
                LoLimit.Value.ToString("G17", CultureInfo.InvariantCulture));
        }

        if (HiLimit is not null)
        {
            items.Add("\u0432\u0435\u0440\u0445\u043d\u044f\u044f \u0443\u0441\u0442\u0430\u0432\u043a\u0430=" +
                HiLimit.Value.ToString("G17", CultureInfo.InvariantCulture));
        }

        if (Weight is not null)
        {
            items.Add("\u0432\u0435\u0441=" +
                Weight.Value.ToString("G17", CultureInfo.InvariantCulture));
        }

        return string.Join(' ', items);
    }
}

/// <summary>
/// Набор переопределенных уставок и переменных диагностического расчета.
/// </summary>
public sealed record DiagnosticLimitOverrideSet(
    IReadOnlyDictionary<string, double> LegacyVariables,
    IReadOnlyDictionary<int, DiagnosticParameterLimitOverride> ParameterLimits)
{
    /// <summary>
    /// Пустой набор переопределений.
    /// </summary>
    public static DiagnosticLimitOverrideSet Empty { get; } = new(
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<int, DiagnosticParameterLimitOverride>());

    /// <summary>
    /// Возвращает, пуст ли набор переопределений.
    /// </summary>
    public bool IsEmpty => LegacyVariables.Count == 0 && ParameterLimits.Count == 0;

    /// <summary>
    /// Собирает набор переопределений из входных коллекций, отбрасывая некорректные записи.
    /// </summary>
    public static DiagnosticLimitOverrideSet Create(
        IReadOnlyDictionary<string, double>? legacyVariables = null,
        IEnumerable<DiagnosticParameterLimitOverride>? parameterLimits = null)
    {
        // Keys are case-insensitive, so names differing only by case collapse into one entry, and
        // the later one in enumeration order wins.
        var legacy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (legacyVariables is not null)
        {
            foreach (var (name, value) in legacyVariables)
            {
                // Blank names and NaN or infinite values are dropped without error; names are
                // trimmed, so " a" and "A" share one key.
                if (!string.IsNullOrWhiteSpace(name) && double.IsFinite(value))
                {
                    legacy[name.Trim()] = value;
                }
            }
        }

        var perParameter = new Dictionary<int, DiagnosticParameterLimitOverride>();
        if (parameterLimits is not null)
        {
            foreach (var item in parameterLimits)
            {
                // Ids of zero or below are dropped, and for a repeated id the last item wins; an
                // item with no values set is still kept.
                if (item.ParameterId > 0)
                {
                    perParameter[item.ParameterId] = item;
                }
            }
        }

        return new DiagnosticLimitOverrideSet(legacy, perParameter);
    }

    /// <summary>
    /// Рекурсивно применяет уставки и переменные к параметрам плана ДП.
    /// </summary>
    public DiagnosisParameterPlan Apply(DiagnosisParameterPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // With nothing to apply or no parameters, the same plan instance is returned and its
        // Source stays unchanged.
        if (IsEmpty || plan.Parameters.Count == 0)
        {
            return plan;
        }

        var parameters = plan.Parameters.Select(Apply).ToArray();
        var sources = new List<string> { plan.Source };
        if (LegacyVariables.Count > 0)
        {
            // Values use G6 here, so the summary rounds to six significant digits, unlike the G17
            // output of the overrides' ToString.
            sources.Add("изменение переменных расчета: " + string.Join(
                ", ",
                LegacyVariables.Select(x => x.Key + "=" + x.Value.ToString("G6", CultureInfo.InvariantCulture))));
        }

        if (ParameterLimits.Count > 0)
        {
            sources.Add("изменение уставок ДП: " + string.Join(
                ", ",
                ParameterLimits.Values.Select(x => x.ToString())));
        }

        return plan with
        {
            Parameters = parameters,
            Source = string.Join("; ", sources),
        };
    }

    private DiagnosisParameterRecord Apply(DiagnosisParameterRecord parameter)
    {
        // Children are processed first, so overrides reach every nesting level regardless of
        // whether this record's Id matches.
        var subParameters = parameter.SubParameters.Select(Apply).ToArray();
        var main = parameter.MainParameter is null ? null : Apply(parameter.MainParameter);
        // The record's variables are copied into a new dictionary, and the set's values then
        // overwrite any with the same name.
        var variables = parameter.LegacyVariables is null
            ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double>(
                parameter.LegacyVariables,
                StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in LegacyVariables)
        {
            variables[name] = value;
        }

        var applied = parameter with
        {
            SubParameters = subParameters,
            MainParameter = main,
            LegacyVariables = variables.Count == 0 ? null : variables,
        };
        // Records without an override keep their limits but still receive the merged variables and
        // processed children.
        if (!ParameterLimits.TryGetValue(applied.Id, out var limit))
        {
            return applied;
        }

        // Each set bound replaces the matching processor script string with its G17 text; an unset
        // bound keeps its existing script.
        var processor = applied.Processor;
        if (limit.LoLimit is not null)
        {
            processor = processor with
            {
                LoLimitScript = limit.LoLimit.Value.ToString("G17", CultureInfo.InvariantCulture),
            };
        }

        if (limit.HiLimit is not null)
        {
            processor = processor with
            {
                HiLimitScript = limit.HiLimit.Value.ToString("G17", CultureInfo.InvariantCulture),
            };
        }

        // Null override fields fall back to the record's values; Weight has no script counterpart,
        // so only the record field changes.
        return applied with
        {
            LoLimit = limit.LoLimit ?? applied.LoLimit,
            HiLimit = limit.HiLimit ?? applied.HiLimit,
            Weight = limit.Weight ?? applied.Weight,
            Processor = processor,
        };
    }
}
