namespace Galvotra;

public interface IDeviceProfile
{
    int ChannelsCount { get; }
    string ShortInfo { get; }
}

/// <summary>A profile whose channels are mapped to tags by <see cref="DeviceChannelMappingRule"/>s.</summary>
public interface IDeviceProfileWithChannelMap : IDeviceProfile
{
    string? ChannelMapId { get; }
    IReadOnlyList<DeviceChannelMappingRule> ChannelMap { get; }
    IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByName { get; }
    IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByTagAddr { get; }
}
