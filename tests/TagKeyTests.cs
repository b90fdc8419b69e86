/*
 * Checks that TagKey.TryParseFullAddr turns full address text into a key made of two numbers, an
 * address and a category, and that it refuses malformed text with a non-empty reason.
 */
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

public class TagKeyTests
{
    [Fact]
    public void DeviceAddressGivesDeviceKeyWithCategoryFromItsParts()
    {
        // The error is passed as the assertion message, so a failed parse reports its own reason.
        Assert.True(TagKey.TryParseFullAddr("Dev 5 U1 2 V Speed", out var key, out var error), error);
        // A Dev prefix fills the first number and leaves the second at 0. The rest stays as the
        // address, and its last word gives the category.
        Assert.Equal(new TagKey(5, 0, "U1 2 V Speed", TagCategory.Speed), key);
    }

    [Fact]
    public void UnitAddressKeepsItsChannelAndTakesTheSubtagCategory()
    {
        Assert.True(TagKey.TryParseFullAddr("Unit 3 Ch 2 Speed [Alarm]", out var key, out var error), error);
        // A Unit prefix fills the second number instead, and a bracketed suffix sets the category
        // in place of Speed.
        Assert.Equal(new TagKey(0, 3, "Ch 2 Speed", TagCategory.Alarm), key);
    }

    [Theory]
    [InlineData("Unit 3 X 2 Speed")]
    [InlineData("Dev 5 Dev 6 Speed")]
    [InlineData("Dev 5 U1 2 V Nothing")]
    [InlineData("[Alarm]")]
    [InlineData("Dev 5 (")]
    public void MalformedAddressesAreRejectedWithAReason(string addr)
    {
        Assert.False(TagKey.TryParseFullAddr(addr, out _, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }
}
