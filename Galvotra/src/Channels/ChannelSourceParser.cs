/*
 * Turns channel-expression text into an IChannelExpression tree in two stages. Tokenize splits the
 * text into typed tokens and closes the list with one End token. A recursive-descent parser then
 * walks that list through ParseBinary, ParseUnary, ParsePrimary and ParseTag, using precedence
 * climbing for binary operators. The token list and cursor are instance fields that Parse resets,
 * so one instance cannot parse two texts at the same time. The static As* helpers convert loosely
 * typed values to a boolean, float, integer or time, and return null when no conversion applies.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

using Piglet.Parser;

namespace Galvotra.Channels;

/// <summary>
/// Parses channel expressions and tag addresses. Binary operators bind, loosest first: comparisons
/// and ^^, then + -, then * / // %, all left to right; ! is a prefix. A word followed by "(" calls a
/// function; a word followed by further words, numbers, quoted strings or durations is one tag
/// address (e.g. Dev 5 U1 2 V Speed), optionally followed by a [subtag]; [subtag] alone is a subtag.
/// </summary>
public sealed class ChannelSourceParser
{
	/// <summary>
	/// Matches "true" or "1" in any letter case, with surrounding whitespace allowed; AsBoolean
	/// uses it together with FalseRegex.
	/// </summary>
	public static readonly Regex TrueRegex = new(@"^\s*(true|1)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	public static readonly Regex FalseRegex = new(@"^\s*(false|0)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private enum Kind { End, Quoted, Duration, Float, Int, Word, Punct, Op }

	private readonly record struct Token(Kind Kind, string Text);

	/// <summary>
	/// \G pins each match to the start index that Tokenize passes, so nothing can be skipped. The
	/// alternatives are tried in order: quoted string with backslash escapes, duration (e.g.
	/// 1:02:03.5), float, int, word, punctuation. Numbers must not be followed by a letter, digit
	/// or underscore, so "5U1" fails as Int and becomes a single Word. Operators are not matched
	/// here; Tokenize handles them when this regex fails.
	/// </summary>
	private static readonly Regex tokenRegex = new(
		@"\G(?:(?<Quoted>""(?:\\.|[^""\\])*"")|(?<Duration>\d+(?:\.\d+)?:\d+:\d+(?:\.\d+)?)(?![\p{L}\d_])"
		+ @"|(?<Float>\d+\.\d+(?:[eE][+-]?\d+)?)(?![\p{L}\d_])|(?<Int>\d+)(?![\p{L}\d_])|(?<Word>[\p{L}\p{Nd}_]+)|(?<Punct>[(),\[\]]))",
		RegexOptions.CultureInvariant);

	/// <summary>
	/// Keyed by op code; Tokenize emits Op tokens only for keys of this map, so the lookups in
	/// ParseBinary and ParseUnary cannot miss.
	/// </summary>
	private static readonly Dictionary<string, Operator> operators = ChannelFunc.All.OfType<Operator>().ToDictionary(o => o.OpCode);

	/// <summary>
	/// Cursor state shared by every parse method; pos always indexes into tokens, whose last entry
	/// is End.
	/// </summary>
	private List<Token> tokens = [];
	private int pos;

	public IChannelExpression Parse(string text)
	{
		tokens = Tokenize(text);
		pos = 0;
		var expr = ParseBinary(0);
		if (Peek.Kind != Kind.End)
			throw new ParseException($"Unexpected '{Peek.Text}'");
		return expr;
	}

	public bool TryParse(string text, [MaybeNullWhen(false)] out IChannelExpression expr)
	{
		try
		{
			expr = Parse(text);
			return true;
		}
		catch (Exception ex) when (ex is ParseException or ArgumentException or FormatException or OverflowException)
		{
			expr = null;
			return false;
		}
	}

	private Token Peek => tokens[pos];

	/// <summary>
	/// Stops advancing at the last token, so extra Next calls at the end keep returning End instead
	/// of running past the list.
	/// </summary>
	private Token Next() => tokens[pos < tokens.Count - 1 ? pos++ : pos];

	private bool IsPunct(string p) => Peek.Kind == Kind.Punct && Peek.Text == p;

	private void Expect(string p)
	{
		if (!IsPunct(p))
			throw new ParseException($"'{p}' expected");
		pos++;
	}

	/// <summary>
	/// Comparisons, ^^ and any other binary operator fall to 0, the loosest level.
	/// </summary>
	private static int Precedence(Operator op) => op switch
	{
		ChannelFuncSum or ChannelFuncSub => 1,
		ChannelFuncMul or ChannelFuncDiv or ChannelFuncRem or ChannelFuncIdiv => 2,
		_ => 0,
	};

	/// <summary>
	/// Precedence climbing: the right operand is parsed with a minimum one level higher, so equal
	/// levels group left. For "a - b - c", ParseBinary(2) returns only b, because the second "-"
	/// has level 1. That gives (a-b), and the loop then adds c. For "a + b * c", ParseBinary(2)
	/// takes b*c whole.
	/// </summary>
	private IChannelExpression ParseBinary(int minPrecedence)
	{
		var left = ParseUnary();
		// A unary operator met where a binary one is expected fails the pattern test and ends the
		// loop.
		while (Peek.Kind == Kind.Op && operators[Peek.Text] is BinaryOperator op && Precedence(op) >= minPrecedence)
		{
			pos++;
			var right = ParseBinary(Precedence(op) + 1);
			left = new BinaryOperatorExpression(left, new BinaryOperatorExpression(op), right);
		}
		return left;
	}

	private IChannelExpression ParseUnary()
	{
		// Prefix operators recurse, so "!!x" nests two levels deep. The operand is only a unary or
		// primary expression, so ! binds tighter than any binary operator.
		if (Peek.Kind == Kind.Op && operators[Peek.Text] is UnaryOperator op)
		{
			pos++;
			return new PrefixOperatorExpression(op, ParseUnary());
		}
		return ParsePrimary();
	}

	private IChannelExpression ParsePrimary()
	{
		// The token is consumed before the switch, so the error at the end reports the token that
		// fit no case.
		var t = Next();
		switch (t.Kind)
		{
			case Kind.Punct when t.Text == "(":
				var inner = ParseBinary(0);
				Expect(")");
				return inner;
			case Kind.Punct when t.Text == "[":
				// "[subtag]" with no tag before it; its content must start with a Word, or
				// ParseTag throws.
				var lone = ParseTag(Next());
				Expect("]");
				return new AttributedTagExpression(lone);
			case Kind.Quoted or Kind.Duration or Kind.Float or Kind.Int:
				return Constant(t);
			// This case comes before the true/false cases, so "true(" is parsed as a function
			// call.
			case Kind.Word when IsPunct("("):
				pos++;
				// Arguments are chained as nested ArgsExpression nodes starting from an empty one;
				// "f()" keeps just the empty node.
				IChannelExpression args = new ArgsExpression();
				if (!IsPunct(")"))
				{
					args = new ArgsExpression(args, ParseBinary(0));
					while (IsPunct(","))
					{
						pos++;
						args = new ArgsExpression(args, ParseBinary(0));
					}
				}
				Expect(")");
				return new FunctionExpression(new StringExpression(t.Text), args);
			// Matched before the general Word case, so true and false never become tag names.
			// "true 5" leaves 5 unconsumed, and Parse then rejects it.
			case Kind.Word when t.Text.Equals("true", StringComparison.OrdinalIgnoreCase):
				return BooleanConstantExpression.True;
			case Kind.Word when t.Text.Equals("false", StringComparison.OrdinalIgnoreCase):
				return BooleanConstantExpression.False;
			case Kind.Word:
				var tag = ParseTag(t);
				if (!IsPunct("["))
					return new AttributedTagExpression(tag);
				pos++;
				var sub = ParseTag(Next());
				Expect("]");
				return new AttributedTagExpression(tag, sub);
		}
		// Reached for a stray ")", "," or "]", or for End.
		throw new ParseException(t.Kind == Kind.End ? "Unexpected end of expression" : $"Unexpected '{t.Text}'");
	}

	private TagExpression ParseTag(Token first)
	{
		if (first.Kind != Kind.Word)
			throw new ParseException($"Tag name expected, got '{first.Text}'");
		var tag = new TagExpression(new StringExpression(first.Text));
		// Each further word, number, quoted string or duration is folded into the tag. For "Dev 5
		// U1 2 V Speed", the name Dev is followed by five nested parts. An operator or punctuation
		// token ends the address.
		while (Peek.Kind is Kind.Word or Kind.Int or Kind.Float or Kind.Duration or Kind.Quoted)
			tag = new TagExpression(tag, Constant(Next()));
		return tag;
	}

	/// <summary>
	/// Numbers are read with the invariant culture. An integer too large for long throws
	/// OverflowException, which TryParse catches.
	/// </summary>
	private static ConstantExpression Constant(Token t) => t.Kind switch
	{
		Kind.Quoted => new QuotedStringExpression(t.Text),
		Kind.Duration => new TimeSpanConstantExpression(t.Text),
		Kind.Float => new FloatConstantExpression(float.Parse(t.Text, CultureInfo.InvariantCulture)),
		Kind.Int => new IntegerConstantExpression(long.Parse(t.Text, CultureInfo.InvariantCulture)),
		_ => new StringExpression(t.Text),
	};

	private static List<Token> Tokenize(string text)
	{
		var list = new List<Token>();
		var i = 0;
		while (true)
		{
			// Whitespace is skipped here because the regex has no whitespace alternative.
			while (i < text.Length && char.IsWhiteSpace(text[i]))
				i++;
			if (i == text.Length)
			{
				// This End sentinel is what lets Peek and Next work without bounds checks.
				list.Add(new(Kind.End, ""));
				return list;
			}

			var m = tokenRegex.Match(text, i);
			if (m.Success)
			{
				// Group names equal the Kind names, so the first Kind whose group succeeded is the
				// token kind. End has no group and never matches.
				list.Add(new(Enum.GetValues<Kind>().First(k => m.Groups[k.ToString()].Success), m.Value));
				i += m.Length;
				continue;
			}

			// Operators: the longer code wins, so "//" is not read as two "/".
			var op = i + 1 < text.Length && operators.ContainsKey(text.Substring(i, 2)) ? text.Substring(i, 2) : text.Substring(i, 1);
			// Neither the two-character nor the one-character code is a known operator; the
			// position in the message is 1-based.
			if (!operators.ContainsKey(op))
				throw new ParseException($"Unexpected '{op}' at position {i + 1}");
			list.Add(new(Kind.Op, op));
			i += op.Length;
		}
	}

	/// <summary>
	/// Any non-zero number is true. Strings count only when they match TrueRegex or FalseRegex, so
	/// "yes" gives null.
	/// </summary>
	public static bool? AsBoolean(object? value) => value switch
	{
		bool b => b,
		long l => l != 0,
		int n => n != 0,
		float f => f != 0,
		double d => d != 0,
		string s => TrueRegex.IsMatch(s) ? true : FalseRegex.IsMatch(s) ? false : null,
		_ => null,
	};

	/// <summary>
	/// double is narrowed to float, and a long may lose precision in the conversion; strings are
	/// parsed with the invariant culture.
	/// </summary>
	public static float? AsFloat(object? value) => value switch
	{
		float f => f,
		double d => (float)d,
		long l => l,
		int n => n,
		bool b => b ? 1 : 0,
		string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) => f,
		_ => null,
	};

	/// <summary>
	/// Floating values are taken only when they are whole numbers.
	/// </summary>
	public static long? AsInteger(object? value) => value switch
	{
		long l => l,
		int n => n,
		bool b => b ? 1 : 0,
		float f when f == Math.Truncate(f) && f is >= long.MinValue and <= long.MaxValue => (long)f,
		double d when d == Math.Truncate(d) && d is >= long.MinValue and <= long.MaxValue => (long)d,
		string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
		_ => null,
	};

	/// <summary>
	/// Strings are parsed with the invariant culture, e.g. "1:02:03" is one hour, two minutes and
	/// three seconds.
	/// </summary>
	public static TimeSpan? AsTime(object? value) => value switch
	{
		TimeSpan t => t,
		string s when TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var t) => t,
		_ => null,
	};
}
