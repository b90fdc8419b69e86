/*
 * Builds a function-call node of a channel expression tree, either from parser nodes (a name
 * string plus an argument list) or directly from a ChannelFunc and its arguments. The function is
 * resolved by its code. On the parser path the argument count is also checked against the
 * function's limits. A context is created from the arguments and supplies the value type. ToString
 * renders the call back as Name(arg, arg).
 */
namespace Galvotra.Channels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galvotra.Tags;
using Piglet.Parser;

public class FunctionExpression : IFunctionExpression
{
    public string Name { get; }
    public IReadOnlyList<IChannelExpression> Arguments { get; }
    public TagValueType ValueType
    {
        // The value type is not stored separately; it is whatever CreateCtx derived from the
        // arguments when the node was built.
        get => this.Ctx.ValueType;
    }
    public ChannelFunc Implementation { get; }
    public ChannelFuncCtx Ctx { get; }

    public IEnumerable<TagKey> MentionedTags { get; }

    /// <summary>
    /// Parser path: the name must be a non-blank AnyStringExpression and the arguments must arrive
    /// as an ArgsExpression; any other shape throws.
    /// </summary>
    public FunctionExpression(IChannelExpression nameExpr, IChannelExpression argsExpr)
    {
        if (nameExpr is not AnyStringExpression nameNode)
        {
            throw new ArgumentException("Not an " + nameof(AnyStringExpression), nameof(nameExpr));
        }

        var name = nameNode.Value;

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Empty name provided", nameof(nameExpr));
        }

        // An unknown code raises ParseException, so a misspelt function surfaces as a parse error
        // rather than an argument error.
        this.Implementation = EnumLikeBase<ChannelFunc>.LookupByCode(name)
                      ?? throw new ParseException($"Unknown function '{name}'");

        // Tags are gathered from both the name node and the argument node, before the argument
        // count is checked.
        this.MentionedTags = new[] { nameExpr, argsExpr }.GetMentionedTagsFromChildren();

        if (argsExpr is ArgsExpression argsNode)
        {
            // Bounds are inclusive: with MinArgsCount 1 and MaxArgsCount 2, one or two arguments
            // pass and three throw.
            if (argsNode.Parts.Count < this.Implementation.MinArgsCount)
            {
                throw new ArgumentException($"Not enouph arguments for '{name}': required minimum {this.Implementation.MinArgsCount}, got {argsNode.Parts.Count}");
            }

            if (argsNode.Parts.Count > this.Implementation.MaxArgsCount)
            {
                throw new ArgumentException($"Too many arguments for '{name}': maximum is {this.Implementation.MaxArgsCount}, got {argsNode.Parts.Count}");
            }

            this.Name = name;
            this.Arguments = argsNode.Parts;
            this.Ctx = this.Implementation.CreateCtx(argsNode.Parts);
                return;
        }

        throw new ArgumentException($"Expected ArgsExpression, got {argsExpr.GetType().Name}");
    }

    /// <summary>
    /// Programmatic path with no count check; args is enumerated several times (context, list copy,
    /// tag collection).
    /// </summary>
    public FunctionExpression(ChannelFunc func, params IEnumerable<IChannelExpression> args)
    {
        this.Implementation = func;
        this.Ctx = this.Implementation.CreateCtx(args);
        this.Name = func.Code;
        // An argument list that already implements IReadOnlyList is kept as is; any other sequence
        // is copied into a read-only list.
        this.Arguments = args as IReadOnlyList<IChannelExpression>
                         ?? new List<IChannelExpression>(args).AsReadOnly();
        this.MentionedTags = args.GetMentionedTagsFromChildren();
    }

    public override string ToString()
    {
        // The capacity is only a size hint: two arguments give 20 + 2 * 20 = 60 characters.
        var builder =
            new StringBuilder(
                20
                + (this.Arguments.Count * 20));

        builder.Append(this.Name).Append('(');

        if (this.Arguments.Count > 0) {
            builder.Append(this.Arguments[0]);

        for (var i = 1; i < this.Arguments.Count; ++i)
        {
            builder.Append(", ").Append(this.Arguments[i]);
        }
        }

        return builder.Append(')').ToString();
    }
}
