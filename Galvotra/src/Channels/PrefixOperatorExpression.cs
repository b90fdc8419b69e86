/*
 * Renders a unary operator written before its argument; it is built from an operator
 * implementation or by reusing another prefix expression's operator.
 */
namespace Galvotra.Channels;

public class PrefixOperatorExpression : UnaryOperatorExpression
{
    public PrefixOperatorExpression(UnaryOperator implementation,
        IChannelExpression argExpr = null) : base(implementation, argExpr)
    {
    }

    /// <summary>
    /// Takes only opExpr's operator and not its argument; any other expression type fails the cast
    /// with InvalidCastException.
    /// </summary>
    public PrefixOperatorExpression(IChannelExpression opExpr,
        IChannelExpression argExpr = null) : base(((PrefixOperatorExpression)opExpr).Implementation, argExpr)
    {
    }

    public override string ToString()
    {
        if (Arg == null) return Implementation.OpCode;
        return $"{Implementation.OpCode}{Arg}";
    }
}
