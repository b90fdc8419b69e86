/*
 * Checks that UnitChannelOrder.BuildEvaluationQueue orders channel numbers from pairs whose first
 * channel must come before the second, and that it sets apart the channels caught in a cycle.
 */
using Xunit;

namespace Galvotra.Tests;

public class UnitChannelOrderTests
{
    [Fact]
    public void ProducersComeBeforeTheirConsumers()
    {
        var (order, cycled) = UnitChannelOrder.BuildEvaluationQueue([(3, 2), (2, 1), (3, 1)], [1, 2, 3, 4]);
        var list = order.ToList();
        Assert.Empty(cycled);
        Assert.Equal(4, list.Count);
        Assert.True(list.IndexOf(3) < list.IndexOf(2) && list.IndexOf(2) < list.IndexOf(1));
    }

    [Fact]
    public void ChannelsInACycleAreSetApartAndTheirConsumersStillOrdered()
    {
        // Channels 1 and 2 feed each other and 5 feeds itself, so these three are cycled. Channel
        // 3 follows 2 but is still ordered, as is the unconnected 4.
        var (order, cycled) = UnitChannelOrder.BuildEvaluationQueue([(1, 2), (2, 1), (2, 3), (5, 5)], [1, 2, 3, 4, 5]);
        Assert.Equal([1, 2, 5], cycled.Order());
        Assert.Equal([3, 4], order.Order());
    }
}
