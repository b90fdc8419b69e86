/*
 * Abstract Operator subclass that passes its three constructor strings unchanged to the Operator
 * base.
 */
namespace Galvotra.Channels;

public abstract class UnaryOperator : Operator
{
    protected UnaryOperator(string code, string opCode, string name) : base(code, opCode, name)
    {
    }
}
