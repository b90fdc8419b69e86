/*
 * Identifies a tag by device id, unit id, address and category, and builds such keys from full
 * address strings. The extension members classify any ITagKey: a nonzero device id marks a device
 * tag, otherwise a nonzero unit id marks a unit tag. TryParseFullAddr runs the channel expression
 * parser and reads leading Dev, Unit or Uid prefixes with their ids. It then requires unit tags
 * without a device to name a channel and keeps the remaining parts as the address. The category
 * comes from the subtag, or else from the first address part matching a category code.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Piglet.Parser;

using Galvotra.Channels;

namespace Galvotra.Tags;

public static class TagKeyEx
{
	extension (ITagKey tagKey)
	{
		public bool IsDeviceOriginated => tagKey.DeviceId != 0;
		public bool IsUnitOriginated => tagKey.DeviceId == 0 && tagKey.Uid != 0;
		// A key with both ids zero belongs to no owner and is invalid.
		public bool IsKeyValid => (tagKey.DeviceId != 0 || tagKey.Uid != 0) && !string.IsNullOrWhiteSpace(tagKey.Addr) && tagKey.Category is not null;
		public TagCategory? SubCategory => tagKey.Category.IsSubtag ? tagKey.Category : null;
		public bool IsSubtag => tagKey.Category.IsSubtag;
	}
}
public readonly record struct TagKey(int DeviceId, int Uid, string Addr, TagCategory Category) : ITagKey
{
	public TagKey(Tag tag) : this(tag.DeviceId, tag.Uid, tag.Addr, tag.Category) { }
	
	/// <summary>
	/// The category code doubles as the address.
	/// </summary>
	public TagKey(int DeviceId, int Uid, TagCategory Category) : this(DeviceId, Uid, Category.Code, Category) { }

	/// <summary>
	/// Same parse, with the error text discarded.
	/// </summary>
	public static bool TryParseFullAddr(string fullAddr, out TagKey tagKey) => TryParseFullAddr(fullAddr, out tagKey, out _);
	
	public static bool TryParseFullAddr(string fullAddr, out TagKey tagKey, [NotNullWhen(false)] out string? error)
	{
		// Every failed return leaves the key at its default.
		tagKey = default;
		
		// Используем штатный парсер каналов.
		var parser = new ChannelSourceParser();
		if (!parser.TryParse(fullAddr, out IChannelExpression expression))
		{
			error = "неверный формат тега";
			return false;
		}

		if (expression is not AttributedTagExpression outer)
		{
			error = "неверный формат тега";
			return false;
		}
		
		if (outer.Tag is null)
		{
			error = "присутствует только субтег";
			return false;
		}

		IReadOnlyList<IChannelExpression> parts = outer.Tag.Parts;
		
		int uid = 0;
		int deviceId = 0;
		// Index of the first part after the prefixes; it becomes the start of the address.
		int accessStarts = 0;

		// Разбираем префиксные части полного тега: Dev/Unit с идентификатором.
		while (true)
		{
			// The prefix loop stops at the first part that is not a plain string.
			if (parts[accessStarts] is not AnyStringExpression { Value: var keyword })
				break;

			var prefix = keyword.ToLowerInvariant();

			// At least three parts must remain from a keyword: keyword, id and one address part.
			// "Dev 5 X" passes.
			if (prefix is "dev" or "unit" or "uid" && parts.Count <= accessStarts + 2)
			{
				error = "полный тег слишком короткий";
				return false;
			}
			if (prefix == "dev")
			{
				// Each prefix kind may appear only once.
				if (deviceId != 0)
				{
					error = "устройство в полном теге указано дважды";
					return false;
				}

				switch (parts[++accessStarts])
				{
					case IntegerConstantExpression { Value: var integer }:
						// The range check comes before the cast to int. Zero is refused because a
						// zero device id means no device; negative ids pass, unlike unit ids.
						if (integer is < int.MinValue or > int.MaxValue || integer == 0)
						{
							error = "недопустимый идентификатор устройства";
							return false;
						}
						deviceId = (int)integer;
						break;
					// Доступ к устройству по имени (псевдоустройства) пока не поддерживается.
					default:
						throw new NotImplementedException("Псевдоустройства (доступ по имени) не реализованы");
				}
			}
			else if (prefix is "unit" or "uid")
			{
				if (uid != 0)
				{
					error = "агрегат в полном теге указан дважды";
					return false;
				}

				switch (parts[++accessStarts])
				{
					case IntegerConstantExpression { Value: var integer }:
						// Unit ids must be positive.
						if (integer is <= 0 or > int.MaxValue)
						{
							error = "недопустимый идентификатор агрегата";
							return false;
						}
						uid = (int)integer;
						break;
					default:
						error = "недопустимый идентификатор агрегата";
						return false;
				}
			}
			else
				break;

			// Moves past the id to the next possible prefix, so "Dev 5" followed by the address
			// leaves accessStarts at 2.
			accessStarts++;
		}
		
		if (deviceId == 0 && uid == 0)
		{
			error = "в якобы полном теге нет ни идентификатора устройства, ни идентификатора агрегата";
			return false;
		}

		// The channel number is only checked and stays in the address: "Unit 3 Ch 2" followed by
		// more parts gives uid 3 and an address that starts with "Ch 2".
		if (deviceId == 0)
		{
			// В теге агрегата без `Dev` после идентификатора агрегата обязан идти `Ch` с идентификатором канала.
			if (parts.Count <= accessStarts + 2)
			{
				error = "полный тег слишком короткий";
				return false;
			}

			if (parts[accessStarts] is not AnyStringExpression { Value: var keyword }
				|| !keyword.Equals("ch", StringComparison.InvariantCultureIgnoreCase))
			{
				error = "не указан канал для тега агрегата";
				return false;
			}

			if (parts[accessStarts + 1] is not IntegerConstantExpression { Value: var channelNumber }
				|| channelNumber is <= 0 or > int.MaxValue)
			{
				error = "недопустимый идентификатор канала тега агрегата";
				return false;
			}
		}
		
		// The address is the string form of each remaining part, joined by single spaces, prefixes
		// excluded.
		var addrStr = string.Join(' ', parts.Skip(accessStarts));

		TagCategory? category = null;
		if (outer.Subtag is not null)
		{
			// Категорию задаёт субтег.
			category = EnumLikeBase<TagCategory>.LookupByCode(outer.Subtag.Parts.OfType<AnyStringExpression>().First().Value);
		}
		else
		{
			// Субтега нет — ищем категорию среди оставшихся частей тега.
			for (var i = accessStarts; i < parts.Count; ++i)
			{
				// Only string parts of two or more characters are tried, and the first one that
				// matches a category wins.
				if (parts[i] is AnyStringExpression { Value: {Length: >= 2} catCode })
				{
					category = EnumLikeBase<TagCategory>.LookupByCode(catCode);
					if (category != null)
						break;
				}
			}
		}

		if (category == null)
		{
			error = "не удалось опознать категорию тега";
			return false;
		}

		tagKey = new TagKey(deviceId, uid, addrStr, category);
		error = null;
		return true;
	}
}
