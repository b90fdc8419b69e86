/*
 * Holds a tag quality as both an OPC UA status code and an OPC DA quality word, and defines three
 * predefined levels. FromDa and FromUa map raw values to a level by their top two quality bits.
 * Equality and hashing compare only the UA value.
 */
using Galvotra.Opc;

namespace Galvotra.Tags;

public readonly struct TagQuality : IEquatable<TagQuality>
{
	public readonly static TagQuality Good = new(0u);
	public readonly static TagQuality Uncertain = new(0x40000000u);
	public readonly static TagQuality Bad = new(0x80000000u);

	/// <summary>
	/// Holds the quality bit masks of both encodings rather than an actual quality.
	/// </summary>
	public readonly static TagQuality Mask = new(0xC0000000u, 0xC000);
	
	public static TagQuality FromDa(ushort opcDaValue)
	{
		// For example, 0xC0D8 masks to 0xC000 and gives Good. 0x8000 matches no case and throws.
		return (opcDaValue & Mask.Da) switch
		{
			0xC000 => Good,
			0x4000 => Uncertain,
			0x0 => Bad,
			_ => throw new ArgumentOutOfRangeException(nameof(opcDaValue))
		};
	}

	public static TagQuality FromUa(uint opcUaValue)
	{
		// 0xC0000000 has both bits set and throws.
		return (opcUaValue & Mask.Ua) switch
		{
			0x0 => Good,
			0x40000000u => Uncertain,
			0x80000000u => Bad,
			_ => throw new ArgumentOutOfRangeException(nameof(opcUaValue))
		};
	}
	
	public ushort Da { get; }
	public uint Ua { get; }

	TagQuality(uint opcUaValue, ushort opcDaValue)
	{
		Ua = opcUaValue;
		Da = opcDaValue;
	}
	
	/// <summary>
	/// Derives the DA word from the UA code through the mapper.
	/// </summary>
	TagQuality(uint opcUaValue) : this(opcUaValue, OpcQualityMapper.UaStatusToDaQualityWord(opcUaValue)) { }

	public override bool Equals(object? obj) => obj is TagQuality other && Equals(other);

	public bool Equals(TagQuality other) => Ua == other.Ua;

	public override int GetHashCode() => Ua.GetHashCode();
	
	public static bool operator ==(TagQuality left, TagQuality right) => left.Equals(right);
	
	public static bool operator !=(TagQuality left, TagQuality right) => !(left == right);
}
