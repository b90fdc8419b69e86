/*
 * Value-equal key of Uid and No that indexes the Channels cache in Unit.
 */
using Metalama.Patterns.Observability;
namespace Galvotra;

public readonly record struct UnitChannelKey(int Uid, int No);
