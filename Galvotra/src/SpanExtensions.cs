/*
 * Min and Max scan a float span, seeding with its first element, so an empty span throws on that
 * first read.
 */
namespace Common.Utils;

public static class SpanExtensions
{
    public static float Min(this Span<float> span)
    {
        var min = span[0];
        foreach (var x in span)
            min = Math.Min(min, x);
        return min;
    }

    public static float Max(this Span<float> span)
    {
        var max = span[0];
        foreach (var x in span)
            max = Math.Max(max, x);
        return max;
    }
}
