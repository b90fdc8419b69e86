/*
 * Pairs an incoming request, as raw JSON or typed, with its NatsBouncer.
 */
using System.Text.Json.Nodes;
using NATS.Client.Core;
using NATS.Client.Serializers.Json;

namespace Galvotra.Nats
{
    public record NatsRequest(JsonNode RequestJson, NatsBouncer Bouncer);

    public record NatsRequest<T>(T Request, NatsBouncer Bouncer);
}
