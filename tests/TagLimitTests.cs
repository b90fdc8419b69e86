/*
 * Exercises limit checks on MainTag and on ValueLimit arrays: thresholds, hysteresis, the
 * Alarmable and CheckLim switches, text overrides, trigger and calm delays, and the quality an
 * exceeded status maps to. Limit settings are written through the tag's own subtags, found by
 * category.
 */
using DynamicData;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

public class TagLimitTests
{
    /// <summary>
    /// Single throws unless the tag has exactly one subtag of that category, so every call also
    /// checks that the subtag exists.
    /// </summary>
    static void Set(MainTag tag, TagCategory cat, object value) => tag.Subtags.Items.Single(s => s.Category == cat).Value = value;

    [Fact]
    public void AnIntTagTriggersAndCalmsItsLimitWithHysteresis()
    {
        var tag = new MainTag(1, 0, "AI 1", TagCategory.Val, "ai", TagValueType.Int, true);
        Set(tag, TagCategory.Limit1Hi, 10L);
        Set(tag, TagCategory.Limit1Hyst, 2L);
        Set(tag, TagCategory.Limit1IsAlarm, true);
        Set(tag, TagCategory.CheckLim, true);

        // 12 is above High 10, the limit is an alarm and CheckLim is on, so the level rises to 1.
        tag.Value = 12L;
        Assert.Equal(1, tag.AlarmLevel);
        // Turning Alarmable off clears the level without any change of value, and turning it back
        // on restores it.
        Set(tag, TagCategory.Alarmable, false);
        Assert.Equal(0, tag.AlarmLevel);
        Set(tag, TagCategory.Alarmable, true);
        Assert.Equal(1, tag.AlarmLevel);
        tag.Value = 9L; // back below the threshold, but within the hysteresis
        Assert.Equal(1, tag.AlarmLevel);
        // With High 10 and hysteresis 2, the limit calms only once the value falls past 10 - 2 =
        // 8, so 9 holds it and 7 clears it.
        tag.Value = 7L;
        Assert.Equal(0, tag.AlarmLevel);
        // The thresholds have the tag's own type, so no type note reaches the Info subtag.
        Assert.Null(tag.Subtags.Items.Single(s => s.Category == TagCategory.Info).Value);
        // A Float threshold on an Int tag no longer matches the tag's type, so a note now appears
        // in Info.
        tag.Subtags.Items.Single(s => s.Category == TagCategory.Limit1Lo).ValueType = TagValueType.Float;
        Assert.NotNull(tag.Subtags.Items.Single(s => s.Category == TagCategory.Info).Value);
    }

    [Fact]
    public void AnOverrideWrittenAsTextStandsInForTheValueInTheTagsType()
    {
        var tag = new MainTag(1, 0, "AI 1", TagCategory.Val, "ai", TagValueType.Float, true) { Value = 1f };
        Set(tag, TagCategory.Override, "50");
        // The text "50" is parsed in the tag's Float type and shown by GetStringValue in place of
        // the value 1.
        Assert.Equal("50", tag.GetStringValue());
        Set(tag, TagCategory.Override, "x"); // no number: no override
        Assert.Equal(1f, tag.Value);
    }

    [Fact]
    public void TheTriggerAndCalmDelaysStartAgainAfterAShortExcursion()
    {
        var limits = new[] { new ValueLimit { High = 10f, IsAlarm = true, TriggerDelay = TimeSpan.FromSeconds(3), CalmDelay = TimeSpan.FromSeconds(3) } };
        int Check(float value, int s) => limits.CheckValue(value, x => (float)x, out _, DateTimeOffset.UnixEpoch.AddSeconds(s));
        // The value 12 at 0 s starts the 3 s trigger delay, and 2 at 1 s cancels it. So 12 at 5 s
        // starts the delay over and still reads 0, and at 8 s, 3 s later, the alarm is on.
        Check(12, 0); Check(2, 1);
        Assert.Equal(0, Check(12, 5));
        Assert.Equal(1, Check(12, 8));
        Check(2, 9); Check(12, 10);
        // Likewise, 2 at 9 s starts the calm delay, and 12 at 10 s cancels it. Then 2 at 14 s
        // restarts the delay, so the level stays 1 until 17 s.
        Assert.Equal(1, Check(2, 14));
        Assert.Equal(0, Check(2, 17));
    }

    [Fact]
    public void AnExceededLimitStatusKeepsGoodQuality()
    {
        // Both the DA and the UA code of this exceeded status still map to Good quality.
        Assert.Equal(TagQuality.Good, TagQuality.FromDa(TagStatus.Exceeded[3].DaStatus));
        Assert.Equal(TagQuality.Good, TagQuality.FromUa(TagStatus.Exceeded[3].UaStatus));
    }
}
