using Galvotra.Tags;

namespace Galvotra.Channels;

/// <summary>
/// A node of a parsed channel expression; ToString gives its printable form. It is computed by
/// <see cref="ChannelExpressionEx.Calc"/>.
/// </summary>
public interface IChannelExpression
{
	TagValueType? ValueType { get; }
	IEnumerable<TagKey> MentionedTags { get; }
}

public interface IFunctionExpression : IChannelExpression
{
	string Name { get; }
	IReadOnlyList<IChannelExpression> Arguments { get; }
	ChannelFunc Implementation { get; }
	ChannelFuncCtx Ctx { get; }
}

/// <summary>
/// The owner an expression is computed for; it completes relative tag keys.
/// </summary>
public interface ICalcContext
{
	TagKey FillTagKey(TagKey tagKey);
}

public interface IExpressionTagSource
{
	Tag? LookupTag(TagKey tagKey);
}
