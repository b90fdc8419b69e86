/*
 * Pairs an OPC UA status code with an OPC DA status word in one value type, with named presets,
 * bit-field accessors for quality and limit, and conversions to and from either form. Quality
 * reads only the UA word but writes both words, while Limit lives only in the low two DA bits. A
 * reflection table, built lazily, maps public preset values to their field names for ToString.
 * Equality compares both words, so a status whose limit bits are set no longer matches its
 * preset's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

using Galvotra.Opc;

using static Galvotra.Opc.OpcQualityMapper;

namespace Galvotra.Tags;

/// <summary>
/// Dual status code of a tag value.
/// <para>
/// OPC DA (Compliant) Quality Status Codes, OPC-192 ≡ OPC-1337 (SPEC193), v1.20 (2022-06-22).
/// </para>
/// <para>
/// OPC UA Serverr Status Codes, Part 4 (2025-08-29), v1.05.07.
/// </para>
/// </summary>
[JsonConverter(typeof(TagStatusJsonConverter))]
public struct TagStatus
{
    /// <summary>
    /// Lazy caches that stay null until their properties are first read.
    /// </summary>
    private static Dictionary<TagStatus, string>? _All;
    private static Dictionary<uint, TagStatus>? _UaCodeMap;
    private static Dictionary<ushort, TagStatus>? _DaCodeMap;

    public static readonly TagStatus Bad = new(0x80000000, 0);

    public static readonly TagStatus Good = new(0x00000000, 0xC000);
    public static readonly TagStatus Uncertain = new(0x40000000, 0x4000);

    public static readonly TagStatus LastKnown = new(0x40960000, 0x1400);
    public static readonly TagStatus WaitingForInitialData = new(0x80810000, 0x2000);
    public static readonly TagStatus NotConnected = new(0x80AB0000, 0x0800);
    public static readonly TagStatus OutOfService = new(0x80AE0000, 0x1C00);
    public static readonly TagStatus ConfigurationError = new(0x80A40000, 0x0400);

    /// <summary>
    /// Private, so the reflection in All skips them and ToString prints them in hex form, e.g.
    /// Exceeded1 as {UA=0x00710000 DA=0xC900}.
    /// </summary>
    private static readonly TagStatus Exceeded1 = new(0x00710000, 0xC900);
    private static readonly TagStatus Exceeded2 = new(0x00720000, 0xCA00);
    private static readonly TagStatus Exceeded3 = new(0x00730000, 0xCB00);
    private static readonly TagStatus Exceeded4 = new(0x00740000, 0xCC00);
    private static readonly TagStatus Exceeded5 = new(0x00750000, 0xCD00);
    private static readonly TagStatus Exceeded6 = new(0x00760000, 0xCE00);
    private static readonly TagStatus Exceeded7 = new(0x00770000, 0xCF00);
    private static readonly TagStatus Exceeded8 = new(0x00780000, 0xD000);
    private static readonly TagStatus Exceeded9 = new(0x00790000, 0xD100);

    /// <summary>
    /// Indexed by exceedance level: entry 0 is Good and entries 1 to 9 are the private presets, so
    /// Exceeded[3] is Exceeded3 with DA word 0xCB00.
    /// </summary>
    public static readonly IReadOnlyList<TagStatus> Exceeded =
    [
        Good,
        Exceeded1, Exceeded2, Exceeded3, Exceeded4, Exceeded5, Exceeded6, Exceeded7, Exceeded8, Exceeded9
    ];

    public TagStatus(uint opcUaStatus, ushort opcDaStatus)
        => (UaStatus , DaStatus) = (opcUaStatus, opcDaStatus);

    /// <summary>
    /// OPC-DA 3.0 status code, uint16 with limit in lower 2 bits, quality and substatus (the DA quality byte) in bits [8..15].
    /// </summary>
    public ushort DaStatus { get; set; }

    /// <summary>
    /// OPC-UA status code, DWORD = [bits [30..31] : quality], [bits [16..29] : StatusCode bits], [bits [0..15] : info bits].
    /// </summary>
    public uint UaStatus { get; set; }

    public TagQuality Quality
    {
        get => TagQuality.FromUa(UaStatus & TagQuality.Mask.Ua);
        set
        {
            // Clears the quality bits in each word and ORs in the new quality's bits, keeping the
            // other UA bits and the DA substatus and limit bits.
            UaStatus = UaStatus & ~TagQuality.Mask.Ua | (value.Ua & TagQuality.Mask.Ua);
            DaStatus = (ushort)((DaStatus & ~TagQuality.Mask.Da) | (value.Da & TagQuality.Mask.Da));
        }
    }

    public OpcLimitState Limit
    {
        // Low two bits of the DA word: 0xC001 reads as limit 1, and setting limit 2 on it yields
        // 0xC002.
        get => (OpcLimitState)unchecked((byte)(DaStatus & 0b00000011));
        set => DaStatus = unchecked((ushort)((DaStatus & ~0b00000011) | (byte)value));
    }

    /// <summary>
    /// Only the three base qualities map to presets; any other TagQuality throws.
    /// </summary>
    public static TagStatus FromQuality(TagQuality quality)
        => quality == TagQuality.Good ? Good
         : quality == TagQuality.Uncertain ? Uncertain
         : quality == TagQuality.Bad ? Bad
         : throw new ArgumentOutOfRangeException(nameof(quality), "Unknown quality");

    /// <summary>
    /// The UA code is kept as given, and the DA word is derived from it by OpcQualityMapper.
    /// </summary>
    public static TagStatus FromUa(uint statusCode)
        => new(statusCode, UaStatusToDaQualityWord(statusCode));

    /// <summary>
    /// Takes the DA high byte and drops its two low bits: 0xC900 gives 0xC9 &amp; 0xFC = 0xC8.
    /// </summary>
    public static implicit operator OpcDaStatus(TagStatus opcState)
        => unchecked((OpcDaStatus)((opcState.DaStatus >> 8) & 0b11111100));
    public static implicit operator TagQuality(TagStatus opcState)
        => opcState.Quality;
    public static implicit operator OpcLimitState(TagStatus opcState)
        => opcState.Limit;
    public static implicit operator ushort(TagStatus opcState)
        => opcState.DaStatus;
    /// <summary>
    /// DaStatus is set from the word, and UaStatus is set to the base UA code of the DA quality
    /// bits (Good, Uncertain, or Bad otherwise).
    /// </summary>
    public static explicit operator TagStatus(ushort opcStateValue)
    {
        var daQuality = opcStateValue & TagQuality.Mask.Da;
        // Substatus and limit bits survive only in DaStatus, because the UA word carries just the
        // base quality code.
        var uaStatus = daQuality == (Good.DaStatus & TagQuality.Mask.Da) ? Good.UaStatus
                     : daQuality == (Uncertain.DaStatus & TagQuality.Mask.Da) ? Uncertain.UaStatus
                     : Bad.UaStatus;
        return new(uaStatus, opcStateValue);
    }

    private static Dictionary<TagStatus, string> All
    {
        get
        {
            if (_All is null)
            {
                // Only public static fields typed TagStatus qualify, so the private Exceeded
                // presets and the Exceeded list are left out.
                var fields = typeof(TagStatus).GetFields(BindingFlags.Public | BindingFlags.Static)
                                              .Where(f => f.FieldType.IsAssignableTo(typeof(TagStatus)));
                _All = new(fields.Count());

                foreach (var @field in fields)
                {
                    var fieldValue = (TagStatus)@field.GetValue(null)!;
                    var fieldName = @field.Name;
                    // Add throws if two public presets share both codes, since keys compare by
                    // both words.
                    _All.Add(fieldValue, fieldName);
                }
            }
            return _All;
        }
    }

    /// <summary>
    /// Each map is built once from All's keys; ToDictionary throws if two presets share a UA code,
    /// or a DA code for the second map.
    /// </summary>
    private static Dictionary<uint, TagStatus> UaCodeMap => _UaCodeMap ??= All.Keys.ToDictionary(x => x.UaStatus);
    private static Dictionary<ushort, TagStatus> DaCodeMap => _DaCodeMap ??= All.Keys.ToDictionary(x => x.DaStatus);

    public override string ToString()
    {
        // The lookup needs both words to match, so a preset with any limit bits set falls back to
        // the hex form.
        if (!All.TryGetValue(this, out string? name))
            name = $"{{UA=0x{UaStatus:X8} DA=0x{DaStatus:X4}}}";

        // A limit other than None is appended after a colon, so the hex or named form is followed
        // by the limit's name.
        return Limit == OpcLimitState.None
            ? name
            : $"{name}:{Limit}";
    }
}
