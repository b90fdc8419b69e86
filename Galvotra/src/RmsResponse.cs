namespace Galvotra;

/// <summary>
/// Reply to <see cref="RmsRequest" />: device values and one entry per device channel.
/// </summary>
public record RmsResponse(DeviceTagValues DeviceTagValues, IReadOnlyList<ChannelRms> ChannelRms, IReadOnlyList<string>? Errors = null)
    : ResponseBase(Errors)
{
    public RmsResponse(string error) : this(new DeviceTagValues(), [], [error]) { }
}
