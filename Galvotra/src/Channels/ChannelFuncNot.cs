/*
 * Logical inversion of one channel value, always returning a Bool that is true when the input
 * counts as empty, zero or false.
 */
using System.Collections.Generic;
using Galvotra.Tags;

namespace Galvotra.Channels;

/// <summary>
/// Инверсия значения.
/// </summary>
public sealed class ChannelFuncNot : UnaryOperator
{
    internal ChannelFuncNot() : base(nameof(ChannelFuncNot), "!", "Инверсия")
    {
    }

    /// <summary>
    /// CalcImpl reads only Arguments[0].
    /// </summary>
    public override int MaxArgsCount => 1;

    protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> a)
    {
        // The result type is fixed and ignores the argument expressions.
        return TagValueType.Bool;
    }

    protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
    {
        var x = ctx.Arguments[0];
        // A null argument counts as false, so its inversion is true.
        if (x == null)
        {
            return ChannelFuncCtx.Success(true);
        }

        switch (x)
        {
            case bool b:
                return ChannelFuncCtx.Success(!b);
            case long l:
                // Any nonzero long counts as true, e.g. 5 gives false and 0 gives true.
                return ChannelFuncCtx.Success(l == 0);
            case float f:
                // NaN is treated like zero, so it inverts to true.
                return ChannelFuncCtx.Success(float.IsNaN(f) || f == 0);
            case string s:
                // Empty or whitespace-only strings count as false.
                return ChannelFuncCtx.Success(string.IsNullOrWhiteSpace(s));
        }

        // Any other runtime type, e.g. int or double, is rejected.
        throw new UnsupportedChannelDataTypeException(x.GetType());
    }
}
