/*
 * Parses channel expression text with ChannelSourceParser and evaluates it against an in-memory
 * tag set. The tests cover constants, operators, functions and tag reads, a Bad status when a tag
 * cannot be found, the conversion of a UnitChannel's main tag value, and the rejection of
 * malformed text.
 */
using Galvotra.Channels;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

public class ChannelExpressionTests
{
    /// <summary>
    /// Passed to Calc both as the tag source and as the calc context. LookupTag scans the given
    /// tags by key and yields null when none matches, and FillTagKey returns keys unchanged.
    /// </summary>
    sealed class TagSource(params Tag[] tags) : IExpressionTagSource, ICalcContext
    {
        public Tag? LookupTag(TagKey tagKey) => tags.FirstOrDefault(t => t.Key == tagKey);
        public TagKey FillTagKey(TagKey tagKey) => tagKey;
    }

    /// <summary>
    /// Parses and evaluates in one step, and fails the test on any error text. Without a source an
    /// empty tag set is used, so no tag reference can resolve.
    /// </summary>
    static object? Compute(string text, TagSource? source = null)
    {
        source ??= new TagSource();
        var (value, error, _) = new ChannelSourceParser().Parse(text).Calc(source, source);
        Assert.Equal("", error);
        return value;
    }

    /// <summary>
    /// Results pass through Convert.ChangeType because boxed numbers of different types are never
    /// equal. For example, 7 // 2 + 7 % 3 is 3 + 1 = 4, and !ChannelFuncPow(2, 0) negates 1 to
    /// false.
    /// </summary>
    [Theory]
    [InlineData("1 + 2 * 2", 5L)]
    [InlineData("3 < 5", true)]
    [InlineData("7 < 5", false)]
    [InlineData("7 // 2 + 7 % 3", 4L)]
    [InlineData("ChannelFuncPow(2, 10)", 1024f)]
    [InlineData("!ChannelFuncPow(2, 0)", false)]
    [InlineData("\"a\\\"b\"", "a\"b")]
    public void ConstantsOperatorsAndFunctionsCompute(string text, object expected)
        => Assert.Equal(expected, Convert.ChangeType(Compute(text), expected.GetType()));

    [Fact]
    public void DurationsAdd() => Assert.Equal(TimeSpan.FromMinutes(90), Compute("01:00:00 + 00:30:00"));

    [Fact]
    public void TagsAreReadFromTheSource()
    {
        var a = new MainTag(5, 0, "A Val", TagCategory.Val, "a", TagValueType.Float, false) { Value = 1.5f };
        var b = new MainTag(5, 0, "B Val", TagCategory.Val, "b", TagValueType.Float, false) { Value = 2f };
        // 1.5 + 2 * 2 gives 5.5, so multiplication binds tighter than addition on tag values too.
        Assert.Equal(5.5f, Compute("Dev 5 A Val + Dev 5 B Val * 2", new TagSource(a, b)));
    }

    [Fact]
    public void MissingTagGivesBadStatus()
    {
        var source = new TagSource();
        // The unresolved tag shows up in the status quality rather than as an exception.
        var (_, _, status) = new ChannelSourceParser().Parse("Dev 5 A Val + 1").Calc(source, source);
        Assert.Equal(TagQuality.Bad, status.Quality);
    }

    /// <summary>
    /// The boxed type of the expected value is checked: type id 3 must yield the float 7, and type
    /// id 2 must turn 7.0 + 1 into the long 8.
    /// </summary>
    [Theory]
    [InlineData("7", 3, 7f)]
    [InlineData("7.0 + 1", 2, 8L)]
    public void AChannelOfARequestedValueTypeTakesItsValueConverted(string text, int typeId, object expected)
    {
        using var channel = new UnitChannel(new UnitChannelKey(1, 1), TagValueType.LookupById(typeId), new ChannelSourceParser().Parse(text))
            { Name = "", Description = "", LastUpdatedAt = default };
        channel.Calc(new TagSource());
        Assert.Equal(expected, channel.MainTag.Value);
    }

    [Theory]
    [InlineData(2, 41L, 41f)]
    [InlineData(1, true, 1f)]
    public void AChannelOfATagWhoseTypeIsNotItsCategorysTakesItsValueConverted(int typeId, object value, float expected)
    {
        var tag = new MainTag(5, 0, "A Cmd", TagCategory.Cmd, "a", TagValueType.LookupById(typeId), false) { Value = value };
        // No value type is requested, yet a long 41 and a bool true both end as the floats 41 and
        // 1.
        using var channel = new UnitChannel(new UnitChannelKey(1, 1), null, new ChannelSourceParser().Parse("Dev 5 A Cmd"))
            { Name = "", Description = "", LastUpdatedAt = default };
        channel.Calc(new TagSource(tag));
        Assert.Equal(expected, channel.MainTag.Value);
    }

    /// <summary>
    /// Each text is incomplete or unresolvable: a dangling operator, an unclosed parenthesis, an
    /// unknown name, and ChannelFuncPow with one argument where two are used above.
    /// </summary>
    [Theory]
    [InlineData("1 +")]
    [InlineData("(1")]
    [InlineData("foo")]
    [InlineData("ChannelFuncPow(2)")]
    public void BadInputIsAParseError(string text) => Assert.False(new ChannelSourceParser().TryParse(text, out _));
}
