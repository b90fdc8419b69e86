/*
 * Defines a closed set of six tag value kinds, each with an id, a code, a display name, a
 * description, a default value and a default format string, and serialized to JSON by its code.
 * ConvertFromString parses text into the kind's CLR type using invariant culture, and Of picks a
 * kind from a value's CLR type. ConvertTo moves a value between kinds by formatting it with the
 * source kind's format string and then parsing that text as the target kind.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

using Metalama.Patterns.Observability;

using Galvotra.Channels;
using Galvotra.Tags;

namespace Galvotra.Tags;

[JsonConverter(typeof(EnumLikeJsonConverterViaCode<TagValueType>))]
[Constant]
public sealed class TagValueType : EnumLikeBase<TagValueType>
{
    public static readonly TagValueType Bool = new(1, "Bool", false, null, "булево", "Двоичное значение (да/нет, вкл./выкл.)");
    public static readonly TagValueType Int = new(2, "Int", 1, "G", "целое", "64-битное целое число со знаком");
    public static readonly TagValueType Float = new(3, "Float", -1f, "G", "дробное", "32-битное число с плавающей запятой (IEEE 754)");
    public static readonly TagValueType String = new(4, "String", "", null, "строка", "Текстовая строка произвольного содержания");
    public static readonly TagValueType Duration = new(5, "Duration", TimeSpan.Zero, "G", "длительность", "Промежуток времени, продолжительность");
    public static readonly TagValueType Timestamp = new(6, "Timestamp", DateTimeOffset.UnixEpoch, "O", "дата", "Отметка времени");

    private TagValueType(int id, string code, object? defaultValue, string? defaultFormatStr, string name, string description) : base(id, code, name)
    {
        Description = description;
        DefaultValue = defaultValue;
        DefaultFormatStr = defaultFormatStr;
    }

    public string Description { get; }
    public object? DefaultValue { get; }
    public string? DefaultFormatStr { get; }

    /// <summary>
    /// Parse failures surface as the .NET parsers' own exceptions. Bool accepts only text that
    /// matches ChannelSourceParser's true pattern, which is tried first, or its false pattern, and
    /// throws ArgumentException otherwise.
    /// </summary>
    public object? ConvertFromString(string valueStr)
        => this == String ? valueStr
         : this == Float ? float.Parse(valueStr, CultureInfo.InvariantCulture)
         : this == Int ? long.Parse(valueStr, CultureInfo.InvariantCulture)
         : this == Duration ? TimeSpan.Parse(valueStr, CultureInfo.InvariantCulture)
         : this == Timestamp ? DateTimeOffset.Parse(valueStr, CultureInfo.InvariantCulture)
         : this == Bool
            ? ChannelSourceParser.TrueRegex.IsMatch(valueStr)
                ? true
                : ChannelSourceParser.FalseRegex.IsMatch(valueStr)
                    ? false
                    : throw new ArgumentException($"Invalid value for {Name} tag value type", nameof(valueStr))
            : throw new ArgumentException($"Invalid value for {Name} tag value type", nameof(valueStr));

    /// <summary>The type whose values have the CLR type of this value; String for any other.</summary>
    public static TagValueType Of(object? value)
        => value switch { bool => Bool, long => Int, float => Float, TimeSpan => Duration, DateTimeOffset => Timestamp, _ => String };

    /// <summary>
    /// A null value yields null for any target type; a Bool gives 1 or 0 to the other types.
    /// </summary>
    public object? ConvertTo(object? value, TagValueType desiredType)
    {
        if (value is null)
            return null;

        if (desiredType == this) // no conversion required
            return value;

        // Formatting uses the source kind's format string; a bool is not IFormattable, so here it
        // becomes True or False, unlike the 1 or 0 used below.
        if (desiredType == String)
            return value is IFormattable formattable ? formattable.ToString(DefaultFormatStr, CultureInfo.InvariantCulture) : value.ToString();

        // Every other target goes through text: a Float 2.5 becomes "2.5", and long.Parse then
        // throws FormatException when the target is Int, while true becomes "1" and parses as
        // Float 1.
        var valueStr = value is bool b ? (b ? "1" : "0") : value is IFormattable formattable2 ? formattable2.ToString(DefaultFormatStr, CultureInfo.InvariantCulture) : value.ToString();
        // ToString can return null for arbitrary objects, and in that case the result is null
        // rather than a parse.
        if (valueStr is not null)
            return desiredType.ConvertFromString(valueStr);

        return null;
    }
} // TagValueType
