/*
 * Records for the JSON messages exchanged over NATS: an announcement carrying a guid, API commands
 * addressed by interface and method, API responses with a success flag and progress, and tag
 * records. Property names are fixed by JsonPropertyName attributes, and optional members marked
 * WhenWritingNull are left out of the output when null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvotra.Nats
{
    internal record Announce([property: JsonPropertyName("guid")] string Guid);

    /// <summary>
    /// JsonConstructor marks the primary constructor as the one deserialization uses, so it is not
    /// confused with the two ApiIface overloads below.
    /// </summary>
    [method: JsonConstructor]
    internal record ApiCommand(
        [property: JsonPropertyName("iface")] string Iface,
        [property: JsonPropertyName("method")] string Method,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("action")] string? Action = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("data")] JsonNode? Data = null)
    {
        /// <summary>
        /// Turns the enum member name into the Iface string through PascalToCamelCase, with no
        /// action.
        /// </summary>
        public ApiCommand(ApiIface iface, string method, JsonNode? data) 
            : this(iface.ToString().PascalToCamelCase(), method, null, data)
        { }

        public ApiCommand(ApiIface iface, string method, string? action, JsonNode? data) 
            : this(iface.ToString().PascalToCamelCase(), method, action, data)
        { }
    }

    /// <summary>
    /// Progress defaults to 100 when absent; Proceed reports an intermediate value, while Finish
    /// and Error always report 100.
    /// </summary>
    internal record ApiResponse(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("data")] JsonNode? Data,
        [property: JsonPropertyName("progress")] short Progress = 100)
    {
        public static ApiResponse Proceed(JsonNode? data, short progress) => 
            new ApiResponse(true, null, data, progress);

        public static ApiResponse Finish(JsonNode? data) => 
            new ApiResponse(true, null, data, 100);

        /// <summary>
        /// Error sets Success to false and carries no data.
        /// </summary>
        public static ApiResponse Error(string message) => 
            new ApiResponse(false, message, null, 100);
    }

    /// <summary>
    /// Passes its first nine values on to TagConfigRecord and adds an optional Data payload, which
    /// is omitted from JSON when null.
    /// </summary>
    internal record TagRecord(
            [property: JsonPropertyName("id")] int Id,
            [property: JsonPropertyName("deviceId")] int DeviceId,
            [property: JsonPropertyName("addr")] string Addr,
            [property: JsonPropertyName("uid")] int Uid,
            [property: JsonPropertyName("tagCategoryId")] int TagCategoryId,
            [property: JsonPropertyName("valueTypeId")] int ValueTypeId,
            [property: JsonPropertyName("isWriteable")] bool IsWriteable,
            [property: JsonPropertyName("label")] string Label,
            [property: JsonPropertyName("lastUpdatedAt")] DateTimeOffset LastUpdatedAt = default,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("data")] TagDataRecord? Data = null)
        : TagConfigRecord(Id, DeviceId, Addr, Uid, TagCategoryId, ValueTypeId, IsWriteable, Label, LastUpdatedAt);
}
