/*
 * Models a subtag: a tag whose category must be a subtag category, stored under the owning main
 * tag's device, uid and address with its own category.
 */
using System;
using Metalama.Patterns.Observability;

namespace Galvotra.Tags;

[Observable]
public class Subtag: Tag
{
    /// <summary>
    /// Takes address and label from the main category, giving a label like "main [sub]", and the
    /// type from the subcategory unless one is given.
    /// </summary>
    public Subtag(int deviceId, int uid, TagCategory mainCat, TagCategory subcat, TagValueType? valueType = null)
        : this(deviceId, uid, mainCat.Code, subcat, $"{mainCat.Label} [{subcat.Label}]", valueType ?? subcat.DefaultValueType)
    {
        if (mainCat.IsSubtag) throw new ArgumentException("Not a main tag category", nameof(mainCat));
    }

    public Subtag(int deviceId, int uid, string addr, TagCategory subcat, string label, TagValueType? valueType = null)
        : base(deviceId, uid, addr, subcat, label, valueType ?? subcat.DefaultValueType)
    {
        if (!subcat.IsSubtag) throw new ArgumentException("Not a subtag category", nameof(subcat));
    }

    /// <summary>
    /// Copies device, uid and address from the given tag so the subtag's key matches it apart from
    /// the category.
    /// </summary>
    public Subtag(Tag baseTag, TagCategory subcat, string label, TagValueType? valueType = null)
        : this(baseTag.DeviceId, baseTag.Uid, baseTag.Addr, subcat, label, valueType) { }

    protected override void OnPropertyChanged(string? propertyName)
    {
        base.OnPropertyChanged(propertyName);
    }
}
