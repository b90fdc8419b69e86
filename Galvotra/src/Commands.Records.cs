/*
 * Records describing a command request and the response to it. The request carries an id, send and
 * expiry times, the sending app and node, the receiving app with an optional node, the payload and
 * a list of extra names to notify. A response points back to its request through RequestId.
 */
using System.Text.Json.Serialization;

namespace Galvotra;

/// <summary>
/// Attributes pin the JSON names, so renaming a parameter keeps the wire format.
/// </summary>
public record CmdRequestRecord([property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("sent")] DateTimeOffset Sent,
    [property: JsonPropertyName("expires")] DateTimeOffset Expires,
    [property: JsonPropertyName("senderApp")] string SenderApp,
    [property: JsonPropertyName("senderNode")] Guid SenderNode,
    [property: JsonPropertyName("receiverApp")] string ReceiverApp,
    [property: JsonPropertyName("receiverNode")] Guid? ReceiverNode,
    [property: JsonPropertyName("request")] AnyRequest Request,
    [property: JsonPropertyName("alsoNotify")] string[] AlsoNotify);

/// <summary>
/// Unlike the request record, these properties have no JsonPropertyName attributes, so their JSON
/// names follow the parameter names and any naming policy in use.
/// </summary>
public record CmdResponseRecord(
    long RequestId, 
    Guid ResponderNode,
    DateTimeOffset Started, DateTimeOffset? Finished, short Progress, string ProgressText, string Response);
