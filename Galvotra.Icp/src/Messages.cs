/*
 * Plugin messages for tag traffic by node ID: writes, reads and their nullable result,
 * subscriptions, and pushed updates that carry a quality.
 */
namespace Galvotra.Icp
{
    public sealed record WriteTagRequest(string NodeId, object Value) : PluginMessage;

    public sealed record ReadTagRequest(string NodeId) : PluginMessage;

    public sealed record ReadTagResponse(object? Value) : PluginMessage;

    public sealed record SubscriptionRequest(IEnumerable<string> NodeIds) : PluginMessage;

    public sealed record TagUpdateMessage(string NodeId, object? Value, Tags.TagQuality Quality)
        : PluginMessage;
}
