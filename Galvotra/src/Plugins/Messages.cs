using Galvotra.Tags;

namespace Galvotra;

// The tag messages every plugin understands (JSON names are camelCase, see Json.Options).

public sealed record WriteTagRequest(string NodeId, object? Value) : PluginMessage;

/// <summary>NodeId may be a comma list of node ids.</summary>
public sealed record ReadTagRequest(string NodeId) : PluginMessage;

/// <summary>One value, or for a comma list an object node id → value (or {"error": text}).</summary>
public sealed record ReadTagResponse(object? Value) : PluginMessage;

public sealed record SubscriptionRequest(IEnumerable<string> NodeIds) : PluginMessage;

/// <summary>Pushed by a plugin when a subscribed node changes; Value may be null, so read it with Quality.</summary>
public sealed record TagUpdateMessage(string NodeId, object? Value, TagQuality Quality) : PluginMessage;
