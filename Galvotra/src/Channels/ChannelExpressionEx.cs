using Galvotra.Tags;

namespace Galvotra.Channels;

public static class ChannelExpressionEx
{
	/// <summary>
	/// The tags of all children in order, each once; null children (operands not set yet) are skipped.
	/// </summary>
	public static IEnumerable<TagKey> GetMentionedTagsFromChildren(this IEnumerable<IChannelExpression?> children)
		=> children.Where(c => c != null).SelectMany(c => c!.MentionedTags).Distinct().ToArray();

	/// <summary>
	/// The key of the tag a mentioned key stands for: a relative key is completed by the context, and
	/// "Ch N …" of a unit names the main tag of its channel N (addr "Ch N").
	/// </summary>
	public static TagKey ResolveTagKey(this TagKey tagKey, ICalcContext ctx)
	{
		if (tagKey.DeviceId == 0 && tagKey.Uid == 0)
			tagKey = ctx.FillTagKey(tagKey);

		var parts = tagKey.Addr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		return tagKey.DeviceId == 0 && parts.Length > 1 && parts[0].Equals("ch", StringComparison.OrdinalIgnoreCase)
			&& int.TryParse(parts[1], out var no)
			? tagKey with { Addr = $"Ch {no}" }
			: tagKey;
	}

	/// <summary>
	/// Computes the expression: constants give their value, tags the value of the tag found in the
	/// source, functions and operators their result over the computed arguments. The first failed
	/// argument is the result of the whole call.
	/// </summary>
	public static ChannelCalcResult Calc(this IChannelExpression expr, IExpressionTagSource tagSource, ICalcContext ctx)
	{
		switch (expr)
		{
			case ConstantExpression constant:
				return ChannelCalcResult.Good(constant.Value);
			case AttributedTagExpression tagExpr:
				if (!tagExpr.ToKey(out var tagKey))
					return ChannelCalcResult.Bad($"не удаётся определить ключ тега '{tagExpr}'");
				return tagSource.LookupTag(tagKey.ResolveTagKey(ctx)) is { } tag
					? ChannelCalcResult.Good(tag.Value)
					: ChannelCalcResult.Bad($"тег '{tagExpr}' не найден");
			case IFunctionExpression func:
				var funcCtx = func.Ctx;
				for (var i = 0; i < func.Arguments.Count; i++)
				{
					var arg = func.Arguments[i].Calc(tagSource, ctx);
					if (!string.IsNullOrEmpty(arg.Error))
						return arg;
					funcCtx.Arguments[i] = arg.Value!;
				}
				return func.Implementation.Calc(funcCtx);
			default:
				return ChannelCalcResult.Bad($"выражение '{expr}' не вычисляется");
		}
	}
}
