using System.Text;
using System.Text.RegularExpressions;
using Galvotra.Tags;

namespace Galvotra.Diagnostics;

/// <summary>
/// Описывает одну строку маршрута диагностики.<br/>
/// Разбор <see cref="TagAddr"/> выполняется через штатный <see cref="TagKey.TryParseFullAddr"/>,<br/>
/// поэтому поддерживаются адреса с префиксом устройства и агрегата: <c>Dev 3 Uid 2 CH 7</c> и <c>Dev 3 Unit 2 7</c>.<br/>
/// Для обратной совместимости также сохранён синтаксис <c>Канал Uid 12 ch 2</c> и числовой номер канала: <c>3</c>.
/// </summary>
public record RouteItem(int Id, string TagAddr, int? DeviceId = null, string? DevicePath = null)
{
	/// <summary>
	/// The keyword must not follow a letter or digit, and the number must not be followed by one.
	/// In "Канал Uid 12 ch 2", "Канал" is followed by no number, so the match lands on "ch 2".
	/// </summary>
	private static readonly Regex ChannelNoRegex = new(@"(?:^|[^\p{L}\d])(?:ch|channel|канал|кан)\s*[=:№#-]?\s*(?<no>\d+)(?=$|[^\p{L}\d])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private static readonly Regex UidRegex = new(@"(?:^|[^\p{L}\d])(?:unit|uid|агрегат)\s*[=:№#-]?\s*(?<uid>\d+)(?=$|[^\p{L}\d])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Явный адрес из диалога.<br/>
	/// Каноничный формат: <c>CH 7</c>.<br/>
	/// Для нескольких агрегатов используется <c>Uid 12 CH 7</c>.<br/>
	/// Также принимается полный адрес: <c>Unit 12 7</c>, <c>Dev 2 Uid 12 CH 7</c>, <c>Dev 2 Unit 12 7</c>.
	/// </summary>
	public TagKey TagKey => TryGetTagKey(out var tagKey) ? tagKey : default;

	public bool TryGetTagKey(out TagKey tagKey)
	{
		tagKey = default;
		// Blank or whitespace addresses give false with a default key.
		if (string.IsNullOrWhiteSpace(TagAddr)) return false;

		try
		{
			// A NotImplementedException from parsing counts as an unparsed address rather than an
			// error.
			return TagKey.TryParseFullAddr(TagAddr.Trim(), out tagKey);
		}
		catch (NotImplementedException)
		{
			// Some test doubles do not implement legacy ITag-keyed APIs.
			return false;
		}
	}

	public void Deconstruct(out int id, out TagKey tagKey, out string devicePath)
	{
		id = Id;
		tagKey = TagKey;
		// Null DevicePath is passed through unchanged.
		devicePath = DevicePath!;
	}

	/// <summary>
	/// Полный адрес канала: устройство/агрегат перед адресом
	/// и код подтега в квадратных скобках, например <c> [F]</c>.
	/// </summary>
	private static string FormatFullAddr(TagKey tagKey)
	{
		var sb = new StringBuilder(100 + tagKey.Addr.Length);
		// With no device, the Uid is always written, even when 0. With a device, a zero Uid is
		// left out. Uid 12 with Addr "CH 7" gives "Dev 2 Uid 12 CH 7" or "Unit 12 CH 7".
		if (tagKey.DeviceId != 0)
		{
			sb.Append("Dev ").Append(tagKey.DeviceId).Append(' ');
			if (tagKey.Uid != 0) sb.Append("Uid ").Append(tagKey.Uid).Append(' ');
		}
		else
			sb.Append("Unit ").Append(tagKey.Uid).Append(' ');

		sb.Append(tagKey.Addr);
		if (tagKey.Category.IsSubtag) sb.Append(" [").Append(tagKey.Category.Code).Append(']');
		return sb.ToString();
	}

	/// <summary>
	/// Пытается извлечь ключ канала диагностики в контексте агрегата по умолчанию.<br/>
	/// Полные адреса используют свой Dev/Uid; для адресов без явного агрегата применяется <paramref name="defaultUid"/>.<br/>
	/// Если указан другой агрегат с обычным адресом в text, он переопределяет <paramref name="defaultUid"/>.
	/// </summary>
	public bool TryGetUnitChannelKey(int defaultUid, out UnitChannelKey key)
	{
		key = default;
		if (string.IsNullOrWhiteSpace(TagAddr)) return false;
		int uid = defaultUid;
		var text = TagAddr.Trim();
		// Полный адрес из диалога: Uid 12 CH 7, Unit 12 CH 7 или Dev 3 Uid 12 CH 7.
		// В старых данных также встречался формат Канал Uid 12 ch 2.
		try
		{
			if (TagKey.TryParseFullAddr(text, out var fullTagKey))
			{
				// A zero Uid in a full address keeps defaultUid.
				if (fullTagKey.Uid > 0) uid = fullTagKey.Uid;
				// Only the address part goes on, so the Uid and channel searches below skip the
				// device prefix.
				text = fullTagKey.Addr;
			}
		}
		catch (NotImplementedException)
		{
			// Some test doubles do not implement legacy ITag-keyed APIs.
		}
		// An explicit positive uid in the remaining text overrides both defaultUid and the parsed
		// Uid.
		if (TryExtractUid(text, out var itemUid)) uid = itemUid;
		if (!TryExtractChannelNo(text, out var unitChannelNo)) return false;
		key = new UnitChannelKey(uid, unitChannelNo);
		return true;
	}

	private static bool TryExtractUid(string addr, out int uid)
	{
		uid = 0;
		var match = UidRegex.Match(addr);
		// A zero uid counts as absent.
		return match.Success && int.TryParse(match.Groups["uid"].Value, out uid) && uid > 0;
	}

	private static bool TryExtractChannelNo(string addr, out int unitChannelNo)
	{
		unitChannelNo = 0;
		// Канонический адрес канала: просто CH 7. Поддержан также числовой адрес.
		if (int.TryParse(addr.Trim(), out unitChannelNo) && unitChannelNo > 0) return true;
		var match = ChannelNoRegex.Match(addr);
		if (!match.Success) return false;
		return int.TryParse(match.Groups["no"].Value, out unitChannelNo) && unitChannelNo > 0;
	}
}
