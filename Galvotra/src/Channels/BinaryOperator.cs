/*
 * Abstract Operator subclass that passes its three constructor strings unchanged to the Operator
 * base.
 */
namespace Galvotra.Channels;

public abstract class BinaryOperator : Operator
{
    protected BinaryOperator(string code, string opCode, string name) : base(code, opCode, name)
    {
    }
}
