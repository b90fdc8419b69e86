/*
 * Evaluates a small numeric script language and reports the outcome as a ProcessorScriptResult
 * instead of throwing for the error cases it recognizes. TryEvaluate prepares the text by trimming
 * it, stripping trailing semicolons and removing "Math." prefixes. It then checks length and
 * characters, and either runs several statements in order against a variable dictionary or reduces
 * a single statement to one expression. Each expression is parsed and computed in a single pass by
 * the recursive-descent NumericExpressionParser, which resolves bare names through
 * ProcessorScriptContext and treats any value of magnitude above 1e-12 as true, with 1 and 0 as
 * boolean results. Parse errors, division by zero and overflow are caught in TryEvaluate and
 * become Unsupported results.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

public static class DiagnosticProcessorScriptEvaluator
{
    /// <summary>
    /// Returns Empty when the script is null or blank, or becomes blank after preparation: ";;;"
    /// loses every semicolon and ends up empty. A single statement yields Success with its value
    /// and its normalized expression text. Only the three exception types caught below are turned
    /// into results; any others propagate to the caller.
    /// </summary>
    public static ProcessorScriptResult TryEvaluate(string? script, ProcessorScriptContext context)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            return ProcessorScriptResult.Empty;
        }

        string prepared = Prepare(script);
        if (string.IsNullOrWhiteSpace(prepared))
        {
            return ProcessorScriptResult.Empty;
        }

        // The 4096 limit is applied to the prepared text, so removed "Math." prefixes and trailing
        // semicolons do not count toward it.
        if (prepared.Length > 4096)
        {
            return ProcessorScriptResult.Unsupported("script is too long");
        }

        // char.IsLetterOrDigit accepts any Unicode letter or digit, so the whitelist only
        // restricts punctuation and symbols.
        if (!HasOnlySupportedCharacters(prepared))
        {
            return ProcessorScriptResult.Unsupported("script contains unsupported characters");
        }

        try
        {
            // Semicolons inside parentheses or inside an absolute-value pair of bars do not split
            // statements, and trailing ones were already stripped, so "a = 2;" is a single
            // statement and takes the expression path below.
            IReadOnlyList<string> statements = SplitStatements(prepared);
            if (statements.Count > 1)
            {
                return EvaluateStatementBlock(statements, context);
            }

            // Reduces "return x" or "y = x * 2" to the bare expression; a lone "return" reduces to
            // an empty string and yields Empty here.
            string normalized = NormalizeSingleExpression(prepared);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return ProcessorScriptResult.Empty;
            }

            // Throws ProcessorScriptParseException when text is left over after the expression or
            // the value is NaN or infinite.
            double value = EvaluateExpression(normalized, context);
            return ProcessorScriptResult.Success(value, normalized);
        }
        catch (ProcessorScriptParseException ex)
        {
            return ProcessorScriptResult.Unsupported(ex.Message);
        }
        catch (DivideByZeroException)
        {
            // Raised by the parser for '/' with a zero divisor and by cot when the tangent is
            // exactly zero.
            return ProcessorScriptResult.Unsupported("division by zero");
        }
        catch (OverflowException)
        {
            return ProcessorScriptResult.Unsupported("numeric overflow");
        }
    }

    /// <summary>
    /// Removes every "Math." case-insensitively anywhere in the text, including inside longer
    /// names, so " Math.Sqrt(x);; " becomes "Sqrt(x)" and "a.math.b" becomes "a.b".
    /// </summary>
    private static string Prepare(string script)
    {
        string text = StripTrailingSemicolons(script.Trim());
        text = text.Replace("Math.", string.Empty, StringComparison.OrdinalIgnoreCase);
        return text;
    }

    /// <summary>
    /// When the text has no '(' every ',' becomes '.', so "y = 1,5 * 2" evaluates 1.5 * 2 = 3. With
    /// parentheses present, commas are left alone because they separate function arguments.
    /// </summary>
    private static string NormalizeSingleExpression(string script)
    {
        string text = script.Trim();
        if (IsReturnStatement(text))
        {
            // Drops the six characters of the keyword; IsReturnStatement has already ensured the
            // next character cannot continue a name.
            text = text[6..].TrimStart();
        }

        // Keeps only what follows the first plain '=', without checking that the left side is a
        // name.
        text = StripSimpleAssignment(text);
        if (!text.Contains('('))
        {
            return text.Replace(',', '.');
        }

        return text;
    }

    /// <summary>
    /// Runs statements in order over a case-insensitive copy of the caller's variables, so
    /// assignments are visible to later statements without changing context.Variables.
    /// </summary>
    private static ProcessorScriptResult EvaluateStatementBlock(
        IReadOnlyList<string> statements,
        ProcessorScriptContext context)
    {
        Dictionary<string, double> variables = new(context.Variables, StringComparer.OrdinalIgnoreCase);
        ProcessorScriptContext currentContext = new(variables);
        // Holds the value and original text of the most recent evaluated statement; that statement
        // supplies the block's result when no return is met.
        double? last = null;
        string? lastNormalized = null;

        foreach (string rawStatement in statements)
        {
            string statement = rawStatement.Trim();
            if (statement.Length == 0)
            {
                continue;
            }

            // A return statement ends the block at once, so later statements are never evaluated,
            // and the result text is the whole block joined with "; ".
            if (IsReturnStatement(statement))
            {
                double returned = EvaluateExpression(NormalizeSingleExpression(statement), currentContext);
                return ProcessorScriptResult.Success(returned, string.Join("; ", statements));
            }

            // For "a = 2; b = a * 3", a becomes 2, then b resolves a and becomes 6. The result is
            // 6 with the text "b = a * 3".
            if (TrySplitAssignment(statement, out string variableName, out string expression))
            {
                // The right-hand side is normalized separately, so the comma-to-dot rule is
                // decided per statement.
                double value = EvaluateExpression(NormalizeSingleExpression(expression), currentContext);
                variables[variableName] = value;
                // Later statements resolve names through a context built over the updated
                // dictionary.
                currentContext = new ProcessorScriptContext(variables);
                last = value;
                lastNormalized = statement;
                continue;
            }

            // A bare expression statement supplies a value but assigns no variable.
            string normalized = NormalizeSingleExpression(statement);
            last = EvaluateExpression(normalized, currentContext);
            lastNormalized = statement;
        }

        if (!last.HasValue)
        {
            return ProcessorScriptResult.Empty;
        }

        // The reported text is the last statement as written, not its normalized form.
        return ProcessorScriptResult.Success(last.Value, lastNormalized ?? string.Join("; ", statements));
    }

    /// <summary>
    /// For "2 3" the parser reads 2 and stops at the space. The unread "3" at position 2 produces
    /// "unsupported token near position 2".
    /// </summary>
    private static double EvaluateExpression(
        string normalized,
        ProcessorScriptContext context)
    {
        NumericExpressionParser parser = new(normalized, context);
        double value = parser.ParseExpression();
        parser.SkipWhiteSpace();
        if (!parser.IsEnd)
        {
            throw new ProcessorScriptParseException(
                $"unsupported token near position {parser.Position}");
        }

        // Only the final value is checked: sqrt(-1) or 1e308 * 10 are rejected here. A NaN that
        // feeds a comparison, as in "sqrt(-1) == 0", has already turned into 0 and passes.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ProcessorScriptParseException("script result is not finite");
        }

        return value;
    }

    /// <summary>
    /// Repeats so that "x;  ;" becomes "x"; whitespace between the semicolons is trimmed on each
    /// pass.
    /// </summary>
    private static string StripTrailingSemicolons(string text)
    {
        while (text.EndsWith(';'))
        {
            text = text[..^1].TrimEnd();
        }

        return text;
    }

    /// <summary>
    /// An '=' that belongs to "==", "!=", "&lt;=" or "&gt;=" is skipped, so "y = a &gt;= 3" becomes
    /// "a &gt;= 3" while "a &gt;= 3" stays unchanged.
    /// </summary>
    private static string StripSimpleAssignment(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '=')
            {
                continue;
            }

            // At either end of the text the neighbour is '\0', which matches none of the operator
            // characters, so "=5" reduces to "5".
            char previous = i > 0 ? text[i - 1] : '\0';
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (previous is '!' or '<' or '>' or '=' || next == '=')
            {
                continue;
            }

            return text[(i + 1)..].TrimStart();
        }

        return text;
    }

    /// <summary>
    /// Any character outside letters, digits, whitespace and this list rejects the whole script,
    /// for example '@', '"' or '{'.
    /// </summary>
    private static bool HasOnlySupportedCharacters(string text)
    {
        foreach (char ch in text)
        {
            if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (ch is '+' or '-' or '*' or '/' or '^' or '(' or ')' or '|'
                or '.' or ',' or '<' or '>' or '=' or '!' or '?' or ':'
                or '%' or '&' or '_' or '\'' or '[' or ']' or ';' or '`' or '$' or '#')
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Splits on ';' only at parenthesis depth zero and outside bars. An unmatched ')' is ignored
    /// rather than driving depth negative.
    /// </summary>
    private static IReadOnlyList<string> SplitStatements(string text)
    {
        List<string> statements = [];
        int start = 0;
        int depth = 0;
        int pipeDepth = 0;
        void AddStatement(string statement)
        {
            string trimmed = statement.Trim();
            if (trimmed.Length > 0)
            {
                statements.Add(trimmed);
            }
        }

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '(')
            {
                depth++;
                continue;
            }

            if (ch == ')' && depth > 0)
            {
                depth--;
                continue;
            }

            if (ch == '|')
            {
                // A bar toggles the state because the same character opens and closes an absolute
                // value. The two-character "||" therefore toggles twice and leaves the state
                // unchanged, so a logical or does not block splitting.
                pipeDepth = pipeDepth == 0 ? 1 : 0;
                continue;
            }

            if (ch == ';' && depth == 0 && pipeDepth == 0)
            {
                AddStatement(text[start..i]);
                start = i + 1;
            }
        }

        // The tail after the last split is added too, and blank segments are dropped, so "a;;b"
        // gives two statements.
        AddStatement(text[start..]);
        return statements;
    }

    /// <summary>
    /// Scans for the first plain '=' whose left side is a valid target name. If the left side is
    /// not a name, scanning continues to later '=' characters. Returns false when no such '='
    /// exists, as in "a == 1", and throws for "a =" with nothing after it.
    /// </summary>
    private static bool TrySplitAssignment(
        string statement,
        out string variableName,
        out string expression)
    {
        for (int i = 0; i < statement.Length; i++)
        {
            if (statement[i] != '=')
            {
                continue;
            }

            char previous = i > 0 ? statement[i - 1] : '\0';
            char next = i + 1 < statement.Length ? statement[i + 1] : '\0';
            if (previous is '!' or '<' or '>' or '=' || next == '=')
            {
                continue;
            }

            string name = statement[..i].Trim();
            if (!IsAssignmentTarget(name))
            {
                continue;
            }

            string expr = statement[(i + 1)..].Trim();
            if (expr.Length == 0)
            {
                throw new ProcessorScriptParseException($"assignment '{name}' has empty expression");
            }

            variableName = name;
            expression = expr;
            return true;
        }

        variableName = string.Empty;
        expression = string.Empty;
        return false;
    }

    /// <summary>
    /// "x.y[0]" and "_t1" are valid targets. "2x" fails on its first character and "a b" fails on
    /// the space.
    /// </summary>
    private static bool IsAssignmentTarget(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (!IsScriptIdentifierStart(name[0]))
        {
            return false;
        }

        for (int i = 1; i < name.Length; i++)
        {
            if (!IsScriptIdentifierChar(name[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Matches case-insensitively and only as a whole word: "RETURN x" and "return(x)" qualify,
    /// "returnValue" does not. In a block a lone "return" normalizes to an empty expression, and
    /// evaluating that throws "unexpected token at position 0".
    /// </summary>
    private static bool IsReturnStatement(string text)
    {
        return text.StartsWith("return", StringComparison.OrdinalIgnoreCase) &&
            (text.Length == 6 || !IsScriptIdentifierChar(text[6]));
    }

    private static bool IsScriptIdentifierStart(char ch)
    {
        return char.IsLetter(ch) || ch == '_';
    }

    private static bool IsScriptIdentifierChar(char ch)
    {
        // The target name can contain dots, brackets and similar characters (not '<' or '>', which
        // compare). It uses the same character set as the parser's identifiers, so a variable
        // assigned in a block can be read back by the same name.
        return char.IsLetterOrDigit(ch) ||
            ch is '_' or '.' or '[' or ']' or '`' or '\'' or '$' or '#' or '%';
    }

    /// <summary>
    /// Computes values while parsing, without building a tree, and only ever moves Position
    /// forward. Precedence from lowest to highest: conditional ?:, or, and, comparisons, + and -, *
    /// and /, ^, unary operators, primaries. Each level calls the next higher one for its operands.
    /// </summary>
    private sealed class NumericExpressionParser(
        string text,
        ProcessorScriptContext context)
    {
        /// <summary>
        /// Index of the next unread character; it appears in error messages.
        /// </summary>
        public int Position { get; private set; }

        public bool IsEnd => Position >= text.Length;

        public double ParseExpression()
        {
            return ParseConditional();
        }

        public void SkipWhiteSpace()
        {
            while (!IsEnd && char.IsWhiteSpace(text[Position]))
            {
                Position++;
            }
        }

        /// <summary>
        /// Both branches are parsed and evaluated before one is chosen, so "1 ? 2 : 1/0" still
        /// fails with division by zero. Because each branch calls ParseExpression, "a ? b : c ? d :
        /// e" nests to the right.
        /// </summary>
        private double ParseConditional()
        {
            double condition = ParseLogicalOr();
            SkipWhiteSpace();
            if (!TryConsume('?'))
            {
                return condition;
            }

            double whenTrue = ParseExpression();
            SkipWhiteSpace();
            Expect(':');
            double whenFalse = ParseExpression();
            return IsTrue(condition) ? whenTrue : whenFalse;
        }

        /// <summary>
        /// Both sides are always evaluated (no short-circuit), and the result is 1 or 0.
        /// </summary>
        private double ParseLogicalOr()
        {
            double left = ParseLogicalAnd();
            while (true)
            {
                SkipWhiteSpace();
                if (!TryConsumeOperator("||") && !TryConsumeKeyword("or"))
                {
                    break;
                }

                double right = ParseLogicalAnd();
                left = ToBooleanValue(IsTrue(left) || IsTrue(right));
            }

            return left;
        }

        private double ParseLogicalAnd()
        {
            double left = ParseComparison();
            while (true)
            {
                SkipWhiteSpace();
                if (!TryConsumeOperator("&&") && !TryConsumeKeyword("and"))
                {
                    break;
                }

                double right = ParseComparison();
                left = ToBooleanValue(IsTrue(left) && IsTrue(right));
            }

            return left;
        }

        /// <summary>
        /// Comparisons chain left to right on 1/0 results: "1 &lt; 2 &lt; 3" gives (1 &lt; 2) = 1,
        /// then 1 &lt; 3 = 1. Two-character operators are tried first so "&gt;=" is not read as
        /// '&gt;' followed by '='. A lone '=' is not consumed here.
        /// </summary>
        private double ParseComparison()
        {
            double left = ParseAddSub();
            while (true)
            {
                SkipWhiteSpace();
                if (TryConsumeOperator(">="))
                {
                    left = ToBooleanValue(left >= ParseAddSub());
                    continue;
                }

                if (TryConsumeOperator("<="))
                {
                    left = ToBooleanValue(left <= ParseAddSub());
                    continue;
                }

                if (TryConsumeOperator("=="))
                {
                    // Equality uses the same 1e-12 tolerance as IsTrue, so 0.1 + 0.2 == 0.3 yields
                    // 1.
                    left = ToBooleanValue(Math.Abs(left - ParseAddSub()) <= 0.000000000001);
                    continue;
                }

                if (TryConsumeOperator("!="))
                {
                    left = ToBooleanValue(Math.Abs(left - ParseAddSub()) > 0.000000000001);
                    continue;
                }

                if (TryConsume('>'))
                {
                    left = ToBooleanValue(left > ParseAddSub());
                    continue;
                }

                if (TryConsume('<'))
                {
                    left = ToBooleanValue(left < ParseAddSub());
                    continue;
                }

                break;
            }

            return left;
        }

        /// <summary>
        /// Left-associative: "10 - 3 - 2" gives 7 - 2 = 5.
        /// </summary>
        private double ParseAddSub()
        {
            double left = ParseMulDiv();
            while (true)
            {
                SkipWhiteSpace();
                if (TryConsume('+'))
                {
                    left += ParseMulDiv();
                    continue;
                }

                if (TryConsume('-'))
                {
                    left -= ParseMulDiv();
                    continue;
                }

                break;
            }

            return left;
        }

        private double ParseMulDiv()
        {
            double left = ParsePower();
            while (true)
            {
                SkipWhiteSpace();
                if (TryConsume('*'))
                {
                    left *= ParsePower();
                    continue;
                }

                if (TryConsume('/'))
                {
                    double divisor = ParsePower();
                    // Only zero has a magnitude below double.Epsilon, so only an exact zero (or
                    // negative zero) divisor throws; a tiny divisor can still produce infinity,
                    // which EvaluateExpression rejects.
                    if (Math.Abs(divisor) < double.Epsilon)
                    {
                        throw new DivideByZeroException();
                    }

                    left /= divisor;
                    continue;
                }

                break;
            }

            return left;
        }

        /// <summary>
        /// Right-associative through recursion: "2^3^2" is 2^9 = 512. The left operand comes from
        /// ParseUnary, so "-2^2" is (-2)^2 = 4, and the right operand may carry a sign, so "2^-1"
        /// is 0.5.
        /// </summary>
        private double ParsePower()
        {
            double left = ParseUnary();
            SkipWhiteSpace();
            if (!TryConsume('^'))
            {
                return left;
            }

            double right = ParsePower();
            return Math.Pow(left, right);
        }

        /// <summary>
        /// Prefix operators nest: "--3" is 3. "!0" is 1, and "not 5" is 0.
        /// </summary>
        private double ParseUnary()
        {
            SkipWhiteSpace();
            if (TryConsume('+'))
            {
                return ParseUnary();
            }

            if (TryConsume('-'))
            {
                return -ParseUnary();
            }

            if (TryConsume('!') || TryConsumeKeyword("not"))
            {
                return ToBooleanValue(!IsTrue(ParseUnary()));
            }

            return ParsePrimary();
        }

        /// <summary>
        /// A primary is a parenthesized expression, an absolute value in bars ("|x - 3|"), a number
        /// starting with a digit or '.', or a name.
        /// </summary>
        private double ParsePrimary()
        {
            SkipWhiteSpace();
            if (TryConsume('('))
            {
                double value = ParseExpression();
                SkipWhiteSpace();
                Expect(')');
                return value;
            }

            if (TryConsume('|'))
            {
                double value = ParseExpression();
                SkipWhiteSpace();
                Expect('|');
                return Math.Abs(value);
            }

            if (!IsEnd && (char.IsDigit(text[Position]) || text[Position] == '.'))
            {
                return ParseNumber();
            }

            if (!IsEnd && IsIdentifierStart(text[Position]))
            {
                return ParseIdentifierOrFunction();
            }

            throw new ProcessorScriptParseException($"unexpected token at position {Position}");
        }

        /// <summary>
        /// Digits and dots are collected greedily, so "1.2.3" is taken as one token and rejected as
        /// an invalid number. An optional exponent is read as well: "1.5e-3" is 0.0015. Invariant
        /// culture makes '.' the decimal separator on every machine.
        /// </summary>
        private double ParseNumber()
        {
            int start = Position;
            while (!IsEnd && (char.IsDigit(text[Position]) || text[Position] == '.'))
            {
                Position++;
            }

            if (!IsEnd && (text[Position] == 'e' || text[Position] == 'E'))
            {
                Position++;
                if (!IsEnd && (text[Position] == '+' || text[Position] == '-'))
                {
                    Position++;
                }

                while (!IsEnd && char.IsDigit(text[Position]))
                {
                    Position++;
                }
            }

            string number = text[start..Position];
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                throw new ProcessorScriptParseException($"invalid number '{number}'");
            }

            return value;
        }

        /// <summary>
        /// A name not followed by '(' is resolved through the context. The exception is a name from
        /// the legacy list followed by something that can start an operand.
        /// </summary>
        private double ParseIdentifierOrFunction()
        {
            string name = ParseIdentifier();
            SkipWhiteSpace();
            if (!TryConsume('('))
            {
                if (IsLegacyPrefixUnaryFunction(name) && CanStartPrimary())
                {
                    // The operand is a single unary, so "sqrt 4^2" computes sqrt(4) = 2 and then
                    // 2^2 = 4. A listed name followed by '+' or '-' is also treated as a call, so
                    // "log - 1" is log(-1).
                    double[] legacyArg = [ParseUnary()];
                    return EvaluateFunction(name, legacyArg);
                }

                return context.Resolve(name);
            }

            // "f()" is accepted with an empty argument list; each helper below enforces its own
            // argument count.
            List<double> args = [];
            SkipWhiteSpace();
            if (!TryConsume(')'))
            {
                while (true)
                {
                    args.Add(ParseExpression());
                    SkipWhiteSpace();
                    if (TryConsume(')'))
                    {
                        break;
                    }

                    Expect(',');
                }
            }

            return EvaluateFunction(name, args);
        }

        /// <summary>
        /// Called only when the current character can start a name, so the result is never empty.
        /// Dots, brackets, '%', '#', '$' and quotes are part of names, so "sensor.temp[0]" is one
        /// name and "a%b" is a name rather than an operation.
        /// </summary>
        private string ParseIdentifier()
        {
            int start = Position;
            while (!IsEnd && IsIdentifierChar(text[Position]))
            {
                Position++;
            }

            return text[start..Position];
        }

        /// <summary>
        /// Moves Position past whitespace even when it returns false. A leading '!' is not
        /// accepted, so "sqrt !x" does not take the prefix form.
        /// </summary>
        private bool CanStartPrimary()
        {
            SkipWhiteSpace();
            if (IsEnd)
            {
                return false;
            }

            char ch = text[Position];
            return ch == '(' || ch == '|' || ch == '+' || ch == '-' ||
                char.IsDigit(ch) || ch == '.' || IsIdentifierStart(ch);
        }

        private static bool IsIdentifierStart(char ch)
        {
            return char.IsLetter(ch) || ch == '_';
        }

        private static bool IsIdentifierChar(char ch)
        {
            return char.IsLetterOrDigit(ch) ||
                ch is '_' or '.' or '[' or ']' or '`' or '\'' or '$' or '#' or '%';
        }

        /// <summary>
        /// Only these names may take an operand without parentheses; others such as log10, floor,
        /// round, min or mod always need them.
        /// </summary>
        private static bool IsLegacyPrefixUnaryFunction(string name)
        {
            return name.Equals("sin", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("cos", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("exp", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("sqrt", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("sqr", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("log", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("ln", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("tg", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("tan", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("ctg", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("cot", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("asin", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("acos", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("atg", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("atan", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("abs", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("sign", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("trunc", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("truncate", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("frac", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("deg", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("rad", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("modr", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching is case-insensitive through the lower-cased name, and aliases share one
        /// operation. Both "log" and "ln" are natural logarithms, "sqr" is a square root like
        /// "sqrt" while "square" multiplies, and Math.Round rounds halves to even, so round(2.5) is
        /// 2. The NaN guard on sign is needed because Math.Sign throws for NaN.
        /// </summary>
        private static double EvaluateFunction(string name, IReadOnlyList<double> args)
        {
            string lower = name.ToLowerInvariant();
            return lower switch
            {
                "abs" => Unary(args, Math.Abs, name),
                "sign" => Unary(args, x => double.IsNaN(x) ? double.NaN : Math.Sign(x), name),
                "trunc" or "truncate" => Unary(args, Math.Truncate, name),
                "frac" => Unary(args, FractionalPart, name),
                "deg" or "degrees" => Unary(args, RadiansToDegrees, name),
                "rad" or "radians" => Unary(args, DegreesToRadians, name),
                "sqr" or "sqrt" => Unary(args, Math.Sqrt, name),
                "square" => Unary(args, x => x * x, name),
                "sin" => Unary(args, Math.Sin, name),
                "cos" => Unary(args, Math.Cos, name),
                "tan" or "tg" => Unary(args, Math.Tan, name),
                "ctg" or "cot" => Unary(args, Cotangent, name),
                "asin" => Unary(args, Math.Asin, name),
                "acos" => Unary(args, Math.Acos, name),
                "atg" or "atan" => Unary(args, Math.Atan, name),
                "log" or "ln" => Unary(args, Math.Log, name),
                "log10" => Unary(args, Math.Log10, name),
                "exp" => Unary(args, Math.Exp, name),
                "floor" => Unary(args, Math.Floor, name),
                "ceil" or "ceiling" => Unary(args, Math.Ceiling, name),
                "round" => Unary(args, Math.Round, name),
                "min" => MinMax(args, Math.Min, name),
                "max" => MinMax(args, Math.Max, name),
                "clamp" or "limit" => Clamp(args, name),
                "between" or "inrange" or "inside" => Between(args, name),
                "outrange" or "outside" => Outside(args, name),
                "iif" or "iff" or "if" => Conditional(args, name),
                "pow" => Binary(args, Math.Pow, name),
                "mod" => Binary(args, LegacyMod, name),
                "modr" => Unary(args, LegacyModR, name),
                _ => throw new ProcessorScriptParseException($"unsupported function '{name}'"),
            };
        }

        /// <summary>
        /// All three arguments are evaluated before the choice, so iif(1, 2, 1/0) still fails.
        /// </summary>
        private static double Conditional(IReadOnlyList<double> args, string name)
        {
            if (args.Count != 3)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects three arguments");
            }

            return IsTrue(args[0]) ? args[1] : args[2];
        }

        /// <summary>
        /// The bounds may come in either order and are inclusive: between(5, 10, 1) is 1.
        /// </summary>
        private static double Between(IReadOnlyList<double> args, string name)
        {
            if (args.Count != 3)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects three arguments");
            }

            double min = Math.Min(args[1], args[2]);
            double max = Math.Max(args[1], args[2]);
            return ToBooleanValue(args[0] >= min && args[0] <= max);
        }

        /// <summary>
        /// Strictly outside the range: outside(10, 1, 10) is 0.
        /// </summary>
        private static double Outside(IReadOnlyList<double> args, string name)
        {
            if (args.Count != 3)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects three arguments");
            }

            double min = Math.Min(args[1], args[2]);
            double max = Math.Max(args[1], args[2]);
            return ToBooleanValue(args[0] < min || args[0] > max);
        }

        /// <summary>
        /// Bounds in either order: clamp(15, 10, 0) is 10.
        /// </summary>
        private static double Clamp(IReadOnlyList<double> args, string name)
        {
            if (args.Count != 3)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects three arguments");
            }

            double min = Math.Min(args[1], args[2]);
            double max = Math.Max(args[1], args[2]);
            return Math.Min(Math.Max(args[0], min), max);
        }

        /// <summary>
        /// Throws only when the tangent is exactly zero, as for cot(0).
        /// </summary>
        private static double Cotangent(double value)
        {
            double tan = Math.Tan(value);
            if (Math.Abs(tan) < double.Epsilon)
            {
                throw new DivideByZeroException();
            }

            return 1.0 / tan;
        }

        /// <summary>
        /// Returns x unchanged when either operand is zero or when |x / y| is at most 1, so mod(5,
        /// 5) is 5 and mod(-3, 5) is -3. Otherwise it returns x - trunc(x / y) * y, negated for a
        /// negative y. So mod(7, 3) is 7 - 2 * 3 = 1, and mod(7, -3) is 7 - (-2)(-3) = 1, negated
        /// to -1.
        /// </summary>
        private static double LegacyMod(double x, double y)
        {
            if (Math.Abs(x) < double.Epsilon || Math.Abs(y) < double.Epsilon)
            {
                return x;
            }

            double div = x / y;
            if (Math.Abs(div) <= 1.0)
            {
                return x;
            }

            double integer = Math.Truncate(div);
            double result = x - integer * y;
            return y > 0 ? result : -result;
        }

        /// <summary>
        /// modr(730) reduces to 730 - 2 * 360 = 10, which is within 180, so the result is 10.
        /// modr(270) keeps 270 from LegacyMod, then corrected = 270 - 360 = -90, and the positive
        /// sign gives 90.
        /// </summary>
        private static double LegacyModR(double value)
        {
            double result = LegacyMod(value, 360.0);
            double abs = Math.Abs(result);
            if (abs <= 180.0)
            {
                return result;
            }

            double corrected = abs - 360.0;
            return result > 0 ? -corrected : corrected;
        }

        /// <summary>
        /// Keeps the sign of the input: frac(-2.75) is -0.75.
        /// </summary>
        private static double FractionalPart(double value)
        {
            return value - Math.Truncate(value);
        }

        private static double RadiansToDegrees(double value)
        {
            return value * 180.0 / Math.PI;
        }

        private static double DegreesToRadians(double value)
        {
            return value * Math.PI / 180.0;
        }

        /// <summary>
        /// The legacy prefix form also comes through here, as a one-element array.
        /// </summary>
        private static double Unary(
            IReadOnlyList<double> args,
            Func<double, double> fn,
            string name)
        {
            if (args.Count != 1)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects one argument");
            }

            return fn(args[0]);
        }

        private static double Binary(
            IReadOnlyList<double> args,
            Func<double, double, double> fn,
            string name)
        {
            if (args.Count != 2)
            {
                throw new ProcessorScriptParseException($"function '{name}' expects two arguments");
            }

            return fn(args[0], args[1]);
        }

        /// <summary>
        /// Folds over any number of arguments from one upward: max(3, 9, 4) is 9, and min(x) is x.
        /// </summary>
        private static double MinMax(
            IReadOnlyList<double> args,
            Func<double, double, double> fn,
            string name)
        {
            if (args.Count == 0)
            {
                throw new ProcessorScriptParseException(
                    $"function '{name}' expects at least one argument");
            }

            double result = args[0];
            for (int i = 1; i < args.Count; i++)
            {
                result = fn(result, args[i]);
            }

            return result;
        }

        /// <summary>
        /// 1e-13 counts as false. NaN is also false, because any comparison with NaN fails.
        /// </summary>
        private static bool IsTrue(double value)
        {
            return Math.Abs(value) > 0.000000000001;
        }

        private static double ToBooleanValue(bool value)
        {
            return value ? 1.0 : 0.0;
        }

        /// <summary>
        /// Exact ordinal match after whitespace, with no check of the neighbouring characters,
        /// unlike keywords.
        /// </summary>
        private bool TryConsumeOperator(string op)
        {
            SkipWhiteSpace();
            if (Position + op.Length > text.Length)
            {
                return false;
            }

            if (!string.Equals(
                text.Substring(Position, op.Length),
                op,
                StringComparison.Ordinal))
            {
                return false;
            }

            Position += op.Length;
            return true;
        }

        /// <summary>
        /// The keyword must not touch name characters on either side, so "(a)or(b)" reads or, but
        /// "notx" stays a name. "1or 2" is not read as or, because a digit counts as a name
        /// character.
        /// </summary>
        private bool TryConsumeKeyword(string keyword)
        {
            SkipWhiteSpace();
            if (Position + keyword.Length > text.Length)
            {
                return false;
            }

            if (!string.Equals(
                text.Substring(Position, keyword.Length),
                keyword,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            char before = Position > 0 ? text[Position - 1] : '\0';
            int afterIndex = Position + keyword.Length;
            char after = afterIndex < text.Length ? text[afterIndex] : '\0';
            if ((before != 0 && IsIdentifierChar(before)) ||
                (after != 0 && IsIdentifierChar(after)))
            {
                return false;
            }

            Position += keyword.Length;
            return true;
        }

        /// <summary>
        /// Skips whitespace first, so every caller tolerates spaces before a token.
        /// </summary>
        private bool TryConsume(char expected)
        {
            SkipWhiteSpace();
            if (IsEnd || text[Position] != expected)
            {
                return false;
            }

            Position++;
            return true;
        }

        /// <summary>
        /// "(1 + 2" fails with "expected ')' at position 6", the end of the text.
        /// </summary>
        private void Expect(char expected)
        {
            if (!TryConsume(expected))
            {
                throw new ProcessorScriptParseException(
                    $"expected '{expected}' at position {Position}");
            }
        }
    }
}
