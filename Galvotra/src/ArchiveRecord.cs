/*
 * Holds one archived tag reading as a record that can be stored as a database row and serialized
 * to JSON. It can be built directly or from a MainTag, whose value becomes a culture-invariant
 * string and whose status becomes an integer quality.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using LinqToDB.Mapping;
using Galvotra.Tags;

namespace Galvotra;

[method: JsonConstructor]
public record ArchiveRecord(
    long Id,
    int Uid,
    int UnitChannelNo,
    DateTimeOffset Ts,
    string? Value,
    int Quality
): IHaveCreateTimestamp
{
    [Identity] public long Id { get; init; } = Id;
    public int Uid { get; init; } = Uid;
    public int UnitChannelNo { get; init; } = UnitChannelNo;
    public DateTimeOffset Ts { get; init; } = Ts;
    public string? Value { get; init; } = Value;
    public int Quality { get; init; } = Quality;

    public ArchiveRecord(MainTag tag): this(
        0,
        tag.Key.Uid,
        tag.SourceChannelNo,
        tag.DataLastUpdatedAt,
        ToInvariantString(tag.Value)!,
        (int) tag.GetStatus().UaStatus
    )
    {
        // ToInvariantString returns null for a null value and the null-forgiving operator hides
        // that, so this check, run after the chained constructor, is what rejects it.
        if(tag.Value is null)
            throw new ArgumentException("passed tag with null value", nameof(tag));
    }

    [NotColumn, JsonIgnore]
    DateTimeOffset IHaveCreateTimestamp.CreatedAt => Ts;

    /// <summary>
    /// Formattable values such as 1.5 become "1.5" under any current culture, and other non-string
    /// objects fall back to plain ToString.
    /// </summary>
    private static string? ToInvariantString(object? value) => value switch
    {
        null => null,
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

}
