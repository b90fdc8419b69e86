/*
 * Fills in the subtags that aggregator, unit-statistics and trend main tags need. Each method runs
 * a local helper per category. The helper adds a subtag named from the main tag's label plus the
 * category label, with the value type given. It skips a category already present, so repeated
 * calls neither duplicate subtags nor reset their values. The aggregator and trend methods then
 * apply one default each after adding.
 */
using DynamicData;
using Galvotra.Tags;

namespace Galvotra.Pseudo;

/// <summary>
/// Гарантирует наличие подтегов, требуемых тем или иным типом тега
/// </summary>
internal static class PseudoSubtags
{
    /// <summary>
    /// Adds the aggregator fields: source tag, inversion flag, messages for 0 and 1, averaging
    /// period, minimum, maximum and each category from LimitCatsForChannels.
    /// </summary>
    internal static void EnsureAggregatorSubtags(MainTag outTag)
    {
        // Presence is checked by category only; e.g. a main tag labelled "P1" gets "P1 [Max]" for
        // a category labelled "Max", unless some subtag of that category already exists under any
        // name.
        void AddSubtagIfMissing(
            TagCategory subcat, string label,
            TagValueType vt = null!)
        {
            if (outTag.Subtags.Items.Any(s => s.Category == subcat))
                return;
            outTag.Subtags.AddOrUpdate(new Subtag(outTag, subcat, outTag.Label + " [" + label + "]", vt));
        }

        AddSubtagIfMissing(TagCategory.AggrTag, TagCategory.AggrTag.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.AggrInvert, TagCategory.AggrInvert.Label, TagValueType.Bool);
        AddSubtagIfMissing(TagCategory.AggrMsg0, TagCategory.AggrMsg0.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.AggrMsg1, TagCategory.AggrMsg1.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.AvgPer, TagCategory.AvgPer.Label, TagValueType.Duration);
        AddSubtagIfMissing(TagCategory.Minimum, TagCategory.Minimum.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.Maximum, TagCategory.Maximum.Label, TagValueType.Float);
        foreach (var cat in TagCategory.LimitCatsForChannels)
        {
            // Limit categories use their own DefaultValueType rather than a fixed type.
            AddSubtagIfMissing(cat, cat.Label, cat.DefaultValueType);
        }
        // специальное расширение базового тега - сверка пределов (по умолчанию False)
        var chl = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.CheckLim);
        // Unlike the other subtags, CheckLim is set to false on every call if it exists,
        // overwriting any earlier value; this method never creates it.
        if (chl is not null)
            chl.Value = false;
    }

    /// <summary>
    /// Adds the work-statistics fields: run-up as a duration, hours as a float, start count as an
    /// int, and last start, monthly stats and base values as strings.
    /// </summary>
    internal static void EnsureUnitStatSubtags(MainTag outTag)
    {
        void AddSubtagIfMissing(
            TagCategory subcat, string label,
            TagValueType vt = null!)
        {
            if (outTag.Subtags.Items.Any(s => s.Category == subcat))
                return;
            outTag.Subtags.AddOrUpdate(new Subtag(outTag, subcat, outTag.Label + " [" + label + "]", vt));
        }

        AddSubtagIfMissing(TagCategory.RunUp, TagCategory.RunUp.Label, TagValueType.Duration);
        AddSubtagIfMissing(TagCategory.WorkHours, TagCategory.WorkHours.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.WorkStarts, TagCategory.WorkStarts.Label, TagValueType.Int);
        AddSubtagIfMissing(TagCategory.WorkLastStart, TagCategory.WorkLastStart.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.WorkMonthStats, TagCategory.WorkMonthStats.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.WorkBaseValues, TagCategory.WorkBaseValues.Label, TagValueType.String);
    }

    /// <summary>
    /// Adds the trend fields: source tag, mode, period, samples back, averaging and stabilisation
    /// periods, aperture, min/max, hysteresis, reset flag and archive flag.
    /// </summary>
    internal static void EnsureTrendSubtags(MainTag outTag)
    {
        void AddSubtagIfMissing(
            TagCategory subcat, string label,
            TagValueType vt = null!)
        {
            if (outTag.Subtags.Items.Any(s => s.Category == subcat))
                return;
            outTag.Subtags.AddOrUpdate(new Subtag(outTag, subcat, outTag.Label + " [" + label + "]", vt));
        }

        AddSubtagIfMissing(TagCategory.TrendTag, TagCategory.TrendTag.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.TrendMode, TagCategory.TrendMode.Label, TagValueType.String);
        AddSubtagIfMissing(TagCategory.TrendPeriod, TagCategory.TrendPeriod.Label, TagValueType.Duration);
        AddSubtagIfMissing(TagCategory.TrendSamplBack, TagCategory.TrendSamplBack.Label, TagValueType.Int);
        AddSubtagIfMissing(TagCategory.TrendAvgPer, TagCategory.TrendAvgPer.Label, TagValueType.Duration);
        AddSubtagIfMissing(TagCategory.TrendStabPeriod, TagCategory.TrendStabPeriod.Label, TagValueType.Duration);
        AddSubtagIfMissing(TagCategory.TrendAperture, TagCategory.TrendAperture.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.TrendMaximum, TagCategory.TrendMaximum.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.TrendMinimum, TagCategory.TrendMinimum.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.TrendHyster, TagCategory.TrendHyster.Label, TagValueType.Float);
        AddSubtagIfMissing(TagCategory.TrendReset, TagCategory.TrendReset.Label, TagValueType.Bool);
        AddSubtagIfMissing(TagCategory.Archive, TagCategory.Archive.Label, TagValueType.Bool);
        var mode = outTag.Subtags.Items.FirstOrDefault(x => x.Category == TagCategory.TrendMode);
        // Mode becomes "Dif" only when its value is null or a blank string such as "  "; a
        // non-blank string or a non-string value is kept.
        if (mode is not null && (mode.Value is null || mode.Value is string s && string.IsNullOrWhiteSpace(s)))
            mode.Value = "Dif";
    }
}
