/*
 * Defines parse-tree nodes for constant lists and tag references in channel expressions.
 * ConstantListExpression accumulates items left to right. TagExpression merges a name with
 * constants or a category name into one flat Parts list and resolves its category and value type.
 * AttributedTagExpression pairs a main tag with a subtag. Each node collects the TagKeys it refers
 * to into MentionedTags, and TagExpression.ToKey turns the parts into a key of device id, uid,
 * address and category, which AttributedTagExpression reuses, swapping in the subtag's category.
 */
namespace Galvotra.Channels;

using Galvotra.Tags;
using System;
using System.Collections.Generic;
using System.Linq;
using Piglet.Parser;

/// <summary>
/// Defines a list of constant definitions (<see cref="ConstantExpression"/>)
/// for use by function calls, operator etc.
/// </summary>
public sealed class ConstantListExpression : IChannelExpression
{
    /// <summary>
    /// Create a list with a first item.
    /// </summary>
    public ConstantListExpression(IChannelExpression constant)
    {
        // A one-item list takes its mentioned tags straight from that item.
        this.Parts = [constant];
        this.MentionedTags = constant.MentionedTags;
    }

    /// <summary>
    /// Create a list by combining another list with additional constant.
    /// </summary>
    /// <param name="listOrConstant">a first item in a resulting list, 
    /// which can be an existing list or a single constant definition</param>
    /// <param name="constant">yet another item for a list</param>
    public ConstantListExpression(IChannelExpression listOrConstant, IChannelExpression constant)
    {
        // An existing list on the left is spread rather than nested, so a, b, c built as ((a, b),
        // c) becomes the flat list [a, b, c].
        if (listOrConstant is ConstantListExpression list)
        {
            this.Parts = [.. list.Parts, constant];
        }
        else
        {
            this.Parts = [listOrConstant, constant];
        }

        // Tags come from the whole previous list plus the new item.
        this.MentionedTags = new[] { listOrConstant, constant }.GetMentionedTagsFromChildren();
    }

    public IReadOnlyList<IChannelExpression> Parts { get; }

    /// <summary>
    /// A list has no value type or value of its own; consumers read Parts.
    /// </summary>
    public TagValueType? ValueType => null;

    public object? Value => null;

    public IEnumerable<TagKey> MentionedTags { get; }
}

/// <summary>
/// Represent a reference to tag either by name or by key.
/// </summary>
public sealed class TagExpression : IChannelExpression
{
    public TagExpression(IChannelExpression nameExpr)
    {
        // A bare name mentions no tags; a key is formed only once a later combination supplies
        // more parts.
        this.MentionedTags = [];

        if (nameExpr is not AnyStringExpression nameNode)
        {
            throw new ArgumentOutOfRangeException(nameof(nameExpr), @$"Expected {nameof(AnyStringExpression)} as a tag name, but got {nameExpr.GetType().Name}");
        }

        this.FirstName = nameNode.Value;
        this.Parts = new[] { nameNode };

        // If the name is itself a category code, the value type and RealName come from that
        // category; otherwise both stay null.
        var tagType = TagCategory.LookupByCode(nameNode.Value);
        this.ValueType = tagType?.DefaultValueType;
        this.RealName = tagType?.Code;
        var lowerCaseName = this.FirstName.ToLowerInvariant();
        // The comparison is on the lower-cased name, so case does not matter; "uid" counts as both
        // a unit tag and an absolute tag.
        this.IsUnitTag = lowerCaseName is "ch" or "uid";
        this.IsAbsoluteTag = lowerCaseName is "dev" or "uid";
    }

    public TagExpression(IChannelExpression first, IChannelExpression second)
    {
        this.MentionedTags = [];

        switch (first)
        {
            // Extending an existing tag keeps its flags and parts and appends the new part at the
            // end.
            case TagExpression tagNode:
                this.FirstName = tagNode.FirstName;
                this.RealName = tagNode.RealName;
                this.IsUnitTag = tagNode.IsUnitTag;
                this.IsAbsoluteTag = tagNode.IsAbsoluteTag;
                this.DeviceId = tagNode.DeviceId;
                this.Uid = tagNode.Uid;
                this.Parts = [.. tagNode.Parts, second];
                this.ValueType = tagNode.ValueType;

                // The appended name is looked up only when the earlier tag had no category; ??=
                // keeps any values already set.
                if (this.ValueType is null || this.RealName is null)
                {
                    if (second is AnyStringExpression typeNode)
                    {
                        if (EnumLikeBase<TagCategory>.LookupByCode(typeNode.Value) is { } tagType)
                        {
                            this.ValueType ??= tagType.DefaultValueType;
                            this.RealName ??= tagType.Code;
                        }
                    }
                }

                // The key is listed only when ToKey succeeds, which needs a known category.
                this.MentionedTags = this.ToKey(out var tagKey)
                    ? [tagKey]
                    : [];

                return;

            // A name followed by a constant list, such as a device name with the list 5, gives the
            // parts [name, 5].
            case AnyStringExpression first0:
                this.FirstName = first0.Value;
                var firstLower = this.FirstName.ToLowerInvariant();
                this.IsUnitTag = firstLower is "ch" or "uid" ;
                this.IsAbsoluteTag = firstLower is "dev" or "uid" ;

                if (second is not ConstantListExpression constantList)
                {
                    throw new ArgumentException("Expected a ConstantListExpression", nameof(second));
                }

                this.Parts = [first0, .. constantList.Parts];

                // Only a plain name that is a category code gets RealName here; for ch, dev and
                // uid the category must come from a later appended name.
                if (!this.IsUnitTag && !this.IsAbsoluteTag && TagCategory.LookupByCode(this.FirstName) is { } tagType1)
                {
                    this.RealName = this.FirstName;
                    this.ValueType = tagType1.DefaultValueType;
                    this.MentionedTags = this.ToKey(out var tagKey2)
                        ? [tagKey2]
                        : [];
                }

                return;

            // A constant list followed by a name: the name becomes the category candidate and is
            // placed after the list parts.
            case var _ when second is AnyStringExpression typeNode:
                this.FirstName = typeNode.Value;
                this.IsUnitTag = false;
                this.IsAbsoluteTag = false;

                if (first is not ConstantListExpression listNode)
                {
                    throw new ArgumentException("Expected a ConstantListExpression", nameof(first));
                }

                this.Parts = [.. listNode.Parts, typeNode];

                if (!this.IsUnitTag && !this.IsAbsoluteTag && TagCategory.LookupByCode(this.FirstName) is { } tagType2)
                {
                    this.RealName = this.FirstName;
                    this.ValueType = tagType2.DefaultValueType;
                    this.MentionedTags = this.ToKey(out var tagKey3)
                        ? [tagKey3]
                        : [];
                }

                return;

            default:
                throw new ArgumentException($"Unexpected combination of argument types: {first.GetType().Name} and {second.GetType().Name}");
        }
    }

    public string? FirstName { get; }
    public string? RealName { get; }
    public IReadOnlyList<IChannelExpression> Parts { get; }
    public TagValueType? ValueType { get; }
    public bool ToKey(out TagKey tagKey)
    {
        tagKey = default;

        // Without a category known under RealName, no key can be formed.
        if ((this.RealName is null ? null : TagCategory.LookupByCode(this.RealName)) is not { } tagCategory)
        {
            return false;
        }

        if (this.IsAbsoluteTag)
        {
            // Absolute tags need an integer as the second part, for example the 5 in dev 5.
            if (this.Parts.Count < 2 || this.Parts[1] is not IntegerConstantExpression { Value: var devOrChannel })
            {
                return false;
            }

            int deviceId, uid, startIndex;

            // For uid 7 followed by further parts, the device id is 0, the uid is 7 and the
            // address starts at index 2.
            if (this.IsUnitTag)
            {
                deviceId = 0;
                uid = (int)devOrChannel;
                startIndex = 2;
            }
            else
            {
                // For dev 5 uid 7 followed by further parts, the device id is 5, the uid is 7 and
                // the address starts at index 4. Without the uid pair, the uid is 0 and the
                // address starts at index 2.
                deviceId = (int)devOrChannel;

                // "Dev {deviceId} uid {uid}"
                if (this.Parts.Count >= 4
                    && this.Parts[2] is AnyStringExpression { Value: { } s }
                    && string.Equals(s, "uid", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (this.Parts[3] is not IntegerConstantExpression { Value: var u })
                    {
                        return false;
                    }

                    uid = (int)u;
                    startIndex = 4;
                }
                else
                {
                    uid = 0;
                    startIndex = 2;
                }
            }

            // The address is the text of the remaining parts joined by spaces; Cast throws
            // InvalidCastException on any part that is not a ConstantExpression.
            var address =
                string.Join(
                    ' ',
                    this.Parts.Skip(startIndex).Cast<ConstantExpression>().Select(x => x.ToString()));

            tagKey = new TagKey(deviceId, uid, address, tagCategory);
        }
        else
        {
            // Non-absolute tags use device id and uid 0, and their whole textual form, category
            // name included, serves as the address.
            tagKey = new TagKey(0, 0, this.ToString(), tagCategory);
        }

        return true;
    }
    public bool IsUnitTag { get; }
    /// <summary>
    /// An absolute dev tag also counts as a device tag here, since only the unit flag is negated.
    /// </summary>
    public bool IsDeviceTag => !this.IsUnitTag;
    public bool IsAbsoluteTag { get; }

    /// <summary>
    /// Represents a device id of tag
    /// </summary>
    public int DeviceId { get; }

    public int Uid { get; }

    public IEnumerable<TagKey> MentionedTags { get; }

    public override string ToString()
    {
        // Parts are joined by single spaces, which also yields the address used for non-absolute
        // keys.
        return string.Join(' ', this.Parts);
    }
}

/// <summary>
/// Represents a reference to tag with attribute
/// </summary>
public sealed class AttributedTagExpression : IChannelExpression
{
    /// <summary>
    /// Create an expression by combining a primary tag expression and a subtag
    /// or simply a tag.
    /// </summary>
    /// <param name="first">A reference used as a root for finding a tag
    /// extended by an attribute</param>
    /// <param name="second">An attribute name or a tag to be used inside or without a primary tag</param>
    /// <exception cref="ParseException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public AttributedTagExpression(IChannelExpression first, IChannelExpression second)
    {
        switch (first)
        {
            case TagExpression firstNode and { }:
                if (second is TagExpression secondNode)
                {
                    if (firstNode.RealName is null)
                    {
                        throw new ParseException("Unknown tag");
                    }

                    // The main tag must be a known category that is not a subtag; the checks run
                    // in order, so the first failing one sets the message.
                    if (EnumLikeBase<TagCategory>.LookupByCode(firstNode.RealName)!.IsSubtag)
                    {
                        throw new ParseException("Using subtag in place of normal one");
                    }

                    this.Tag = firstNode;

                    if (secondNode.RealName is null)
                    {
                        throw new ParseException("Unknown subtag");
                    }

                    if (EnumLikeBase<TagCategory>.LookupByCode(secondNode.RealName)!.IsSubtag is false)
                    {
                        throw new ParseException("Using normal tag in place of subtag");
                    }

                    // A subtag must be a known subtag category written without dev, ch or uid.
                    if (secondNode.IsAbsoluteTag)
                    {
                        throw new ParseException("Subtags cannot be absolute");
                    }

                    if (secondNode.IsUnitTag)
                    {
                        throw new ParseException("Subtags cannot reference a unit channel directly");
                    }

                    this.Subtag = secondNode;

                    this.ValueType = secondNode.ValueType;

                    // This builds the combined key: the main tag's device, uid and address with
                    // the subtag's category.
                    _ = this.ToKey(out var k, returnMainTagKey: false);
                    // Both keys are listed, main tag first, only when the main tag's key resolves;
                    // otherwise no tags are mentioned.
                    this.MentionedTags = this.ToKey(out var k2, returnMainTagKey: true)
                        ? [k2, k]
                        : [];
                    return;
                }

                break;
        }

        throw new ArgumentException(@"Invalid argument types, expected both being TagExpression");
    }

    /// <summary>
    /// A single tag is classed by its category: a subtag category fills Subtag and leaves Tag null,
    /// and any other category fills Tag.
    /// </summary>
    public AttributedTagExpression(IChannelExpression expr)
    {
        switch (expr)
        {
            case TagExpression exprNode:
                if (exprNode.RealName == null)
                {
                    throw new ParseException("Unknown tag");
                }

                this.MentionedTags = exprNode.ToKey(out var tagKey)
                    ? [tagKey]
                    : [];

                if (EnumLikeBase<TagCategory>.LookupByCode(exprNode.RealName)!.IsSubtag)
                {
                    this.Tag = null;
                    this.Subtag = exprNode;
                }
                else
                {
                    this.Tag = exprNode;
                    this.Subtag = null;
                }

                this.ValueType = exprNode.ValueType;

                return;
        }

        throw new ArgumentException(@"Invalid argument type, expected being TagExpression");
    }

    public TagValueType? ValueType { get; }
    public TagExpression? Tag { get; }
    public TagExpression? Subtag { get; }
    public IEnumerable<TagKey> MentionedTags { get; }

    /// <summary>
    /// By default this returns the combined key; with returnMainTagKey set, it returns the main
    /// tag's key unchanged.
    /// </summary>
    public bool ToKey(out TagKey tagKey, bool returnMainTagKey = false)
    {
        tagKey = default;

        // With no main tag, the subtag's own key is used.
        if (this.Tag == null)
        {
            return this.Subtag?.ToKey(out tagKey) ?? false;
        }

        if (!this.Tag.ToKey(out tagKey))
        {
            return false;
        }

        if (!returnMainTagKey && this.Subtag != null)
        {
            // If the subtag has no key, the whole lookup fails and the key is reset to default.
            if (!this.Subtag.ToKey(out var subaddressTagKey))
            {
                tagKey = default;
                return false;
            }

            // Only the category is replaced; device id, uid and address stay those of the main
            // tag.
            tagKey = tagKey with { Category = subaddressTagKey.Category };
        }

        return true;
    }

    public override string ToString()
    {
        // A pair renders as Main[Sub]; a lone subtag renders as [Sub], with nothing before the
        // brackets.
        return this.Subtag == null
            ? this.Tag!.ToString()
            : $"{this.Tag?.ToString() ?? ""}[{this.Subtag}]";
    }
}
