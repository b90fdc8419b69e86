namespace Galvotra;

/// <summary>
/// One line of JSON on a plugin's stdin or stdout. Id is the request's correlation id, in the reply
/// too, and null for a notification; Op is the request op or the name of the reply or notification
/// ("OK", "ERROR", "ReadTag", "TagUpdate"); Body is the message.
/// </summary>
internal sealed record PluginFrame(string? Id, string Op, object? Body);
