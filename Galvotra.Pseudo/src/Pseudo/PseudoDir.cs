/*
 * Names a direction with exactly two values, In and Out.
 */
namespace Galvotra.Pseudo;

public enum PseudoDir
{
    In,
    Out
}
