/*
 * Converts TimeSpan values to and from JSON. Reading accepts either a string in TimeSpan.Parse
 * format or an object of unit properties such as hours and seconds, which are summed into one
 * TimeSpan. Writing always emits the TimeSpan.ToString form, which starts with a digit or '-', so
 * Read accepts it back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotra;

public class DurationConverter : JsonConverter<TimeSpan>
{
	public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		switch (reader.TokenType)
		{
			case JsonTokenType.String:
				var str = reader.GetString();
				if (string.IsNullOrEmpty(str)) return TimeSpan.Zero;
				// Only strings that start with a digit or '-' go to TimeSpan.Parse; an ISO 8601
				// value such as "P1D" is rejected with JsonException.
				if (str[0] is '-' or '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9')
				{
					return TimeSpan.Parse(str);
				}
				else
				{
					throw new JsonException($"Unsupported duration string format: '{str}'.");
				}
			case JsonTokenType.StartObject:
				long years = 0, months = 0, days = 0, microseconds = 0, milliseconds = 0, ticks = 0;
				double hours = 0, minutes = 0, seconds = 0;

				while (reader.Read())
				{
					if (reader.TokenType == JsonTokenType.EndObject)
						break;

					if (reader.TokenType != JsonTokenType.PropertyName)
						throw new JsonException($"Expected property name, got {reader.TokenType}.");

					var propName = reader.GetString();
					// Moves the reader from the property name onto its value, which the Read
					// helpers below expect to be the current token.
					if (!reader.Read())
						throw new JsonException("Unexpected end of JSON while reading duration object.");
					
					// Names are matched case-insensitively in singular or plural form, except
					// "ticks". A repeated property overwrites the earlier value, so the last one
					// wins.
					switch ((propName ?? "").ToLowerInvariant())
					{
						case "years":
						case "year":
							years = ReadI64(ref reader);
							break;
						case "month":
						case "months":
							months = ReadI64(ref reader);
							break;
						case "days":
						case "day":
							days = ReadI64(ref reader);
							break;
						case "hours":
						case "hour":
							hours = ReadF64(ref reader);
							break;
						case "minute":
						case "minutes":
							minutes = ReadF64(ref reader);
							break;
						case "second":
						case "seconds":
							seconds = ReadF64(ref reader);
							break;
						case "milliseconds":
						case "millisecond":
							milliseconds = ReadI64(ref reader);
							break;
						case "microseconds":
						case "microsecond":
							microseconds = ReadI64(ref reader);
							break;
						case "ticks":
							ticks = ReadI64(ref reader);
							break;
						default:
							// Parsing and disposing a JsonDocument consumes an unknown property's
							// whole value, including nested objects or arrays, so the next Read
							// lands on the following property.
							using (JsonDocument.ParseValue(ref reader))
							{
							}
							break;
					}
				}

				// Years and months have no fixed length, so nonzero values are rejected; an
				// explicit {"years":0} still passes.
				if (years != 0 || months != 0)
				{
					throw new JsonException($"Cannot convert interval with years/months to TimeSpan (years={years}, months={months}).");
				}

				// Units are added together, e.g. {"hours":1.5,"seconds":30} gives 1:30:00 plus 30
				// s = 01:30:30. Results beyond the TimeSpan range throw OverflowException.
				var result = TimeSpan.Zero;
				if (ticks != 0) result += TimeSpan.FromTicks(ticks);
				if (days != 0) result += TimeSpan.FromDays(days);
				if (hours != 0) result += TimeSpan.FromHours(hours);
				if (minutes != 0) result += TimeSpan.FromMinutes(minutes);
				if (seconds != 0) result += TimeSpan.FromSeconds(seconds);
				if (milliseconds != 0) result += TimeSpan.FromMilliseconds(milliseconds);
				// One tick is 100 ns, so each microsecond is 10 ticks; 250 microseconds become
				// 2500 ticks, or 0.25 ms.
				if (microseconds != 0) result += TimeSpan.FromTicks(microseconds * 10);

				return result;
			default:
				throw new JsonException($"Unexpected token {reader.TokenType} when parsing {nameof(TimeSpan)}.");
		}
	}

	public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
	
	/// <summary>
	/// Accepts a JSON number or a numeric string parsed with the invariant culture; GetInt64 throws
	/// FormatException for a fractional number such as 1.5.
	/// </summary>
	internal static long ReadI64(ref Utf8JsonReader r)
		=> r.TokenType switch
		{
			JsonTokenType.Number => r.GetInt64(),
			JsonTokenType.String => long.Parse(r.GetString() ?? "0", CultureInfo.InvariantCulture),
			_ => throw new JsonException($"Expected integer number/string, got {r.TokenType}.")
		};
	/// <summary>
	/// Same as ReadI64 but for double; the invariant culture makes "1.5" parse with a dot under any
	/// locale.
	/// </summary>
	internal static double ReadF64(ref Utf8JsonReader r)
		=> r.TokenType switch
		{
			JsonTokenType.Number => r.GetDouble(),
			JsonTokenType.String => double.Parse(r.GetString() ?? "0", CultureInfo.InvariantCulture),
			_ => throw new JsonException($"Expected floating number/string, got {r.TokenType}.")
		};
}
