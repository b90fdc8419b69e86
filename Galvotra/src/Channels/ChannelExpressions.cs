/*
 * Channel expressions are modelled as a tree of nodes, each reporting a TagValueType and the tags
 * it mentions. A null node is a shared singleton. Typed constants for booleans, integers, floats,
 * strings and durations share a base that stores the value as a boxed object and mentions no tags;
 * each subclass hides Value with a typed cast. Argument lists grow one item at a time: a new
 * ArgsExpression copies an existing list's parts and appends one argument.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Piglet.Parser;

using Galvotra.Tags;

namespace Galvotra.Channels;
#nullable disable warnings

#pragma warning disable IDE1006 // Naming Styles

public sealed class NullExpression: IChannelExpression
{
    public static readonly NullExpression Instance = new();

    private NullExpression() { }
    /// <summary>
    /// Reports null instead of any TagValueType.
    /// </summary>
    public TagValueType ValueType
        => null;

    public override string ToString()
        => "(null)";

    public IEnumerable<TagKey> MentionedTags { get; } = [];
}

public abstract class ConstantExpression(object value): IChannelExpression
{
    public abstract TagValueType ValueType { get; }
    public IEnumerable<TagKey> MentionedTags { get; } = [];
    public object Value { get; } = value;
    /// <summary>
    /// Formats with the invariant culture and falls back to "(null)" when the conversion gives
    /// null.
    /// </summary>
    public override string ToString()
        => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "(null)";
}

public sealed class BooleanConstantExpression: ConstantExpression
{
    public static readonly BooleanConstantExpression True = new(true);
    /// <summary>
    /// The parameterless constructor passes false, so this singleton holds false.
    /// </summary>
    public static readonly BooleanConstantExpression False = new();

    private BooleanConstantExpression(bool trueValue): base(trueValue) { }
    private BooleanConstantExpression(): base(false) { }
    public override TagValueType ValueType
        => TagValueType.Bool;
    /// <summary>
    /// Hides the base property and unboxes the stored bool.
    /// </summary>
    public new bool Value
        => (bool)base.Value;

    public override string ToString()
        => Value ? "true" : "false";
}

public sealed class IntegerConstantExpression(long value): ConstantExpression(value)
{
    public override TagValueType ValueType
        => TagValueType.Int;
    public new long Value
        => (long)base.Value;
}

public sealed class FloatConstantExpression(Single value): ConstantExpression(value)
{
    public override TagValueType ValueType
        => TagValueType.Float;
    public new Single Value
        => (Single)base.Value;
}

public abstract class AnyStringExpression(string value): ConstantExpression(value)
{
    public override TagValueType ValueType
        => TagValueType.String;
    public new string Value
        => (string)base.Value;
}

public sealed class StringExpression(string value): AnyStringExpression(value);

public sealed class QuotedStringExpression(string value) : AnyStringExpression(UnquoteValue(value))
{
    /// <summary>
    /// Keeps the text as given, so ToString returns it while Value holds the unquoted form.
    /// </summary>
    public string Quoted { get; } = value;

    /// <summary>
    /// Drops the outer quotes and removes one level of backslash escaping: each backslash makes the
    /// next character literal, so a\"b becomes a"b and a\\b becomes a\b.
    /// </summary>
    static private string UnquoteValue(string value)
    {
        // Quotes are stripped only when both ends are quotes; a lone "\"" stays as it is.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            value = value[1..^1];
        // The builder is only created at the first backslash, so text without escapes is returned
        // unchanged.
        var sb = (StringBuilder)null;
        var isEsc = false;
        for (int i = 0; i < value.Length; i++)
        {
            if (isEsc || value[i] != '\\')
            {
                sb?.Append(value[i]);
                isEsc = false;
                continue;
            }

            if (sb == null)
                sb = new(value[..i], value.Length - 1);
            isEsc = true;
        }

        // A trailing unescaped backslash is rejected: "\"ab\\\"" unquotes to ab\ and throws here.
        if (isEsc)
            throw new ParseException("Invalid quoted string");
        return sb != null ? sb.ToString() : value;
    }

    public override string ToString()
        => Quoted;
}

public sealed class TimeSpanConstantExpression: ConstantExpression
{
    public TimeSpanConstantExpression(TimeSpan value)
        : base(value)
    { }

    public override TagValueType ValueType
        => TagValueType.Duration;

    /// <summary>
    /// Uses the constant "c" format, so "01:02:03" gives 1 h 2 min 3 s; text in any other format
    /// makes ParseExact throw.
    /// </summary>
    public TimeSpanConstantExpression(string value)
        : this(TimeSpan.ParseExact(value, "c", CultureInfo.InvariantCulture))
    { }
}

public sealed class ArgsExpression: IChannelExpression
{
    public IReadOnlyList<IChannelExpression> Parts { get; }

    public ArgsExpression()
    {
        Parts = [];
        MentionedTags = [];
    }

    public ArgsExpression(IChannelExpression expr)
    {
        Parts = [expr];
        MentionedTags = expr.MentionedTags;
    }

    /// <summary>
    /// Appending b to a list holding [a] gives [a, b]; each append copies the whole array.
    /// </summary>
    public ArgsExpression(IChannelExpression otherArgsExpr, IChannelExpression argExpr)
    {
        if (otherArgsExpr is not ArgsExpression argsExpr)
            throw new ArgumentException("Not an ArgsExpression", nameof(otherArgsExpr));

        var parts = argsExpr.Parts;
        var i = 0;
        var arr = new IChannelExpression[1 + parts.Count];
        foreach (var e in parts)
            arr[i++] = e;
        arr[i] = argExpr;
        Parts = arr;
        // Tags come from the previous list, which already covers its parts, plus the new argument.
        MentionedTags = ChannelExpressionEx.GetMentionedTagsFromChildren([otherArgsExpr, argExpr]);
    }

    public TagValueType ValueType
        => TagValueType.String;

    public IEnumerable<TagKey> MentionedTags { get; }
}
