/*
 * Holds an OPC UA device's channel map and its identifier, and indexes the mapping rules by
 * channel name and by tag address. The constructor builds both indexes once. The JSON-ignored
 * properties expose those indexes, a rule count and a humanized summary, and validation is in the
 * other part of this record.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

using Humanizer;


namespace Galvotra.Opc;

internal partial record OpcUaProfile : IDeviceProfileWithChannelMap, IValidatableObject
{
    public string? ChannelMapId { get; init; }

    public IReadOnlyList<DeviceChannelMappingRule> ChannelMap { get; init; }

    private readonly IReadOnlyDictionary<string, DeviceChannelMappingRule> channelByName;
    private readonly IReadOnlyDictionary<string, DeviceChannelMappingRule> channelByTagAddr;

    public OpcUaProfile(string? ChannelMapId, IReadOnlyList<DeviceChannelMappingRule> ChannelMap)
    {
        this.ChannelMapId = ChannelMapId;
        this.ChannelMap = ChannelMap;

        // ToDictionary throws if two rules share a name (or, on the next line, a tag address), so
        // duplicates fail at construction; a null map gives empty indexes.
        channelByName = ChannelMap?.ToDictionary(x => x.Name) ?? [];
        channelByTagAddr = ChannelMap?.ToDictionary(x => x.TagAddr) ?? [];
    }

    [JsonIgnore]
    public int ChannelsCount => ChannelMap?.Count ?? 0;

    [JsonIgnore]
    public string ShortInfo => "канал".ToQuantity(ChannelsCount);

    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByName => channelByName;

    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByTagAddr => channelByTagAddr;

    public void Deconstruct(out string? ChannelMapId, out IReadOnlyList<DeviceChannelMappingRule> ChannelMap)
    {
        ChannelMapId = this.ChannelMapId;
        ChannelMap = this.ChannelMap;
    }
}
