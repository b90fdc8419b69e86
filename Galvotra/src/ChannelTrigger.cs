using Galvotra.Channels;
using Metalama.Patterns.Observability;
namespace Galvotra;

/// <summary>
/// Trigger as rule
/// </summary>
/// <param name="Id">numinal</param>
/// <param name="Expr">trigger expression</param>
public record class ChannelTrigger(int Id, IChannelExpression Expr);
