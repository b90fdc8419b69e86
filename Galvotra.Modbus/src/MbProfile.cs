/*
 * Holds a Modbus device profile made from an optional channel map, and exposes the channel count,
 * a count summary and lookups of channel rules by name and by tag address. Validate checks the map
 * ID, name uniqueness and each channel's own rules.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Humanizer;

namespace Galvotra.Modbus;

/// <summary>
/// Профиль драйвера ModBus.
/// </summary>
/// <param name="ChannelMapId">Идентификатор карты каналов</param>
/// <param name="ChannelMap">Карта каналов</param>
internal record MbProfile(
    string? ChannelMapId,
    IReadOnlyList<DeviceChannelMappingRule>? ChannelMap
) : IDeviceProfileWithChannelMap
{
    /// <summary>
    /// Both lookups are built once, when the record is created; ToDictionary needs unique Name and
    /// TagAddr values, and a null map gives empty lookups.
    /// </summary>
    private readonly IReadOnlyDictionary<string, DeviceChannelMappingRule>
        channelByName =
            ChannelMap?.ToDictionary(x => x.Name) ?? [],
        channelByTagAddr =
            ChannelMap?.ToDictionary(x => x.TagAddr) ?? [];

    /// <inheritdoc />
    [JsonIgnore]
    public int ChannelsCount => ChannelMap?.Count ?? 0;

    /// <inheritdoc />
    [JsonIgnore]
    public string ShortInfo => "канал".ToQuantity(ChannelsCount);

    /// <summary>
    /// Карта каналов по имени канала.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByName => channelByName;

    /// <summary>
    /// Карта каналов по адресу в теге.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByTagAddr => channelByTagAddr;

    /// <inheritdoc />
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A null map is not checked at all.
        if (ChannelMap is null)
            yield break;
        // An empty map may have a blank ID.
        if (ChannelMap.Count > 0 && string.IsNullOrWhiteSpace(ChannelMapId))
            yield return new("Пустое имя карты каналов", ["ChannelMapId"]);
        // Names A, B, A give 2 distinct against 3 entries, so a duplicate is reported.
        if (ChannelMap.Select(x => x.Name).ToHashSet().Count != ChannelMap.Count)
            yield return new("Карта каналов содержит дубликаты", ["ChannelMapId"]);
        foreach (var channel in ChannelMap)
        {
            foreach (var result in channel.Validate(validationContext))
            {
                // Member names get the channel name as a prefix, so TagAddr on channel P1 becomes
                // P1.TagAddr.
                yield return new(result.ErrorMessage, result.MemberNames.Select(x => channel.Name + "." + x));
            }
        }
    }
}
