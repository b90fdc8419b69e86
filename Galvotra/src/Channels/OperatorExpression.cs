namespace Galvotra.Channels;

using System.Collections.Generic;
using System;
using System.Linq;
using Galvotra.Tags;
using System.Text;

/// <summary>
/// Represents all operation except the function call:
/// - [unary] negation, unary plus, nagation
/// - [binary] arithmetical, conditional (equality and comparisons) and logical
/// </summary>
public abstract class OperatorExpression : IFunctionExpression
{
    /// <summary>
    /// The argument list is stored as given. For the unary form it may hold a single null that is
    /// filled in later.
    /// </summary>
    protected OperatorExpression(Operator implementation, params IReadOnlyList<IChannelExpression> args)
    {
        this.Implementation = implementation;
        this.Arguments = args;
    }

    /// <summary>
    /// This reserves argsCount empty slots for a node that is built before its operands are known.
    /// </summary>
    protected OperatorExpression(Operator implementation, int argsCount)
    {
        this.Implementation = implementation;
        this.Arguments = new IChannelExpression[argsCount];
    }

    public IReadOnlyList<IChannelExpression> Arguments { get; }

    public Operator Implementation { get; }
    ChannelFunc IFunctionExpression.Implementation { get => this.Implementation; }
    public string Name => this.Implementation.Code;
    public TagValueType ValueType => this.Ctx.ValueType;
    /// <summary>
    /// Tags and Ctx are computed lazily on first access and then cached. Arguments filled in after
    /// the first read are not reflected.
    /// </summary>
    public IEnumerable<TagKey> MentionedTags => this.mentionedTags ??= this.Arguments.GetMentionedTagsFromChildren();
    public ChannelFuncCtx Ctx => this.ctx ??= this.Implementation.CreateCtx(this.Arguments);

    private IEnumerable<TagKey>? mentionedTags;
    private ChannelFuncCtx? ctx;
}

/// <summary>
/// Represents a unary operator (prefix or postfix)
/// that transforms its argument.
/// </summary>
/// <remarks>
/// Usage examples:
/// - <c>-Arg</c> — unary minus, negation (prefix)
/// - <c>Arg!</c> — factorial (postfix)
/// </remarks>
/// <param name="implementation">Unary operator</param>
/// <param name="argExpr">The argument expression (optional, can be set later)</param>
public class UnaryOperatorExpression : OperatorExpression
{
    /// <summary>
    /// The null-forgiving operator lets a missing argument be stored as a one-element list holding
    /// null. Arg stays nullable for that reason.
    /// </summary>
    public UnaryOperatorExpression(UnaryOperator implementation, IChannelExpression? argExpr = null)
        : base(implementation, argExpr!)
    {
    }

    public new UnaryOperator Implementation => (UnaryOperator)base.Implementation;

    public IChannelExpression? Arg => this.Arguments[0];
}

/// <summary>
/// Represents a binary operator (Left + Right)
/// that transforms its arguments.
/// </summary>
/// <remarks>
/// Usage examples:
/// - <c>X + Y</c> — addition
/// - <c>A * B</c> — multiplication
/// - <c>True and False</c> — logical AND
/// </remarks>
public sealed class BinaryOperatorExpression : OperatorExpression
{
    /// <summary>
    /// Create a complete binary expression for the given operator and its arguments
    /// </summary>
    /// <param name="leftExpr">Left argument</param>
    /// <param name="opExpr">Binary operator</param>
    /// <param name="rightExpr">Right argument</param>
    public BinaryOperatorExpression(IChannelExpression? leftExpr, IChannelExpression opExpr, IChannelExpression? rightExpr)
        : base(((BinaryOperatorExpression)opExpr).Implementation, leftExpr!, rightExpr!)
    {
    }

    /// <summary>
    /// Create an incomplete binary expression with Operator but without any of the arguments initialized.
    /// Initialization of the arguments will be done on later parsing stage automatically.
    /// </summary>
    /// <param name="op">Binary operator</param>
    public BinaryOperatorExpression(BinaryOperator op) : base(op, 2)
    {
    }

    public new BinaryOperator Implementation => (BinaryOperator)base.Implementation;

    public IChannelExpression? Left => this.Arguments[0];

    public IChannelExpression? Right => this.Arguments[1];

    public override string ToString()
    {
        // An operator-only node prints just its code, such as "+". A node with one missing side
        // prints "(null)" in that position.
        if (this.Left is null && this.Right is null)
        {
            return this.Implementation.OpCode;
        }

        var sb = new StringBuilder(50);
        sb.Append(this.Left?.ToString() ?? "(null)").Append(' ').Append(this.Implementation.OpCode).Append(' ').Append(this.Right?.ToString() ?? "(null)");
        return sb.ToString();
    }
}
