/*
 * Renders a unary operator written after its argument; it is built from an operator implementation
 * or by reusing another suffix expression's operator.
 */
namespace Galvotra.Channels;

public class SuffixOperatorExpression : UnaryOperatorExpression
{
    public SuffixOperatorExpression(UnaryOperator implementation,
        IChannelExpression argExpr = null) : base(implementation, argExpr)
    {
    }

    public SuffixOperatorExpression(IChannelExpression opExpr,
        IChannelExpression argExpr = null) : base(((SuffixOperatorExpression)opExpr).Implementation, argExpr)
    {
    }

    public override string ToString()
    {
        if (Arg == null) return Implementation.OpCode;
        // With OpCode "!" and an Arg that prints "n", this yields "n!".
        return $"{Arg}{Implementation.OpCode}";
    }
}
