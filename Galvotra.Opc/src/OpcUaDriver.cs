/*
 * Runs an OPC UA client as a plugin process and keeps the device's tags in step with the server.
 * With a channel map, the tag set follows the map and the map's device addresses are subscribed
 * when the driver starts or when the profile is set while operational. Without a channel map,
 * RequestProfile asks the server for its variables, and OnResponse builds Val tags from the reply,
 * applies their values, installs an empty profile and subscribes. TagUpdate notifications find
 * their tag by node id, either as a direct Val key or through the channel map, and coerce the
 * value to that tag's type.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;
using Galvotra.Tags;

namespace Galvotra.Opc;

public class OpcUaDriver : PluginDriver
{
    public OpcUaDriver(int deviceId, Uri uri) : base(deviceId, uri, "Galvotra.Opc.Ua.Client.exe")
    {
        // Each time the base raises Started, the channel map's node ids are subscribed again.
        Started += OpcUaDriver_Started;
    }

    private void OpcUaDriver_Started(object? sender, EventArgs e)
    {
        // A null profile, a null map or an empty map gives a false comparison, so nothing is sent.
        if (Profile?.ChannelMap?.Count > 0)
        {
            SendSubscriptionRequest(Profile.ChannelMap.Select(x => x.DeviceAddr));
        }
    }

    /// <summary>
    /// Hides the base property with a typed view. Its setter also subscribes the map's addresses,
    /// but only when the driver is already Operational, so an early assignment waits for Started.
    /// </summary>
    private new OpcUaProfile? Profile
    {
        get => (OpcUaProfile?) base.Profile;
        set
        {
            base.Profile = value;
            if (State == DriverState.Operational && value is not null)
            {
                if (value.ChannelMap?.Count > 0)
                {
                    SendSubscriptionRequest(value.ChannelMap.Select(x => x.DeviceAddr));
                }
            }
        }
    }

    protected override void RequestProfile()
    {
        if (Profile?.ChannelMap?.Count > 0)
        {
            // This path is only for discovery when no channel map is present.
            throw new InvalidOperationException("Must not be called when there is a channel map");
        }
        // The request id carries an atomically incremented counter, and the request expires 30
        // seconds after it is queued.
        var request = new PluginRequest($"ListTags-{Interlocked.Increment(ref nextRequestIndex)}", "ListTags", ListTagsRequest.All,
            GalvotraTime.UtcNow.AddSeconds(30));
        QueueOutput(request);
    }

    protected void SendSubscriptionRequest(IEnumerable<string> nodeIds)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        var message = new SubscriptionRequest(nodeIds);
        var request = new PluginRequest(id, "Subscription",
            message,
            GalvotraTime.UtcNow.AddSeconds(30));
        QueueOutput(request);
    }

    [LogDebug(true, Exit = false)]
    protected override Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default)
    {
        if (kind == "TagUpdate")
        {
            var update = JsonSerializer.Deserialize<TagUpdateMessage>(notification, JsonOptions);
            if (!TryLookupTagForNode(update!.NodeId, out var tag))
            {
                logger.LogDebug("Ignoring unknown node ID {nodeId}", update.NodeId);
                return Task.CompletedTask;
            }
            // The raw value is converted to the tag's declared type, and the update's quality
            // becomes the tag status.
            tag!.Value = Coerce(update.Value, tag.ValueType);
            tag.SetStatus(TagStatus.FromQuality(update.Quality));
        }
        return Task.CompletedTask;
    }

    public override IDeviceProfile? LoadProfileFromJson(JsonElement json)
    {
        // A JSON null deserializes to null and is turned into a JsonException.
        var profile = JsonSerializer.Deserialize<OpcUaProfile>(json, Json.Options) ?? throw new JsonException();
        var ctx = new ValidationContext(this);
        var errors = profile.Validate(ctx);
        // A map with errors is reported as a device error, and the current Profile and tags stay
        // untouched.
        if (errors.Any())
        {
            NotifyDeviceError(new DeviceError($"Карта каналов содержит ошибки: {string.Join("; ", errors)}.", false));
            return null;
        }
        // With zero channels, the existing tags are left as they are.
        if (profile.ChannelsCount > 0)
        {
            tags.Edit((updater) =>
            {
                foreach (var rule in profile.ChannelMap!)
                {
                    var tag = new MainTag(DeviceId, 0, rule.TagAddr, rule.Category, rule.Name, rule.ValueType, true);
                    updater.AddOrUpdate(tag);
                }
                // The snapshot keeps removals from changing the sequence being walked. Any tag
                // whose address has no rule is dropped, so the tag set matches the map.
                foreach (var tag in updater.Items.ToArray())
                {
                    if (!profile.ChannelByTagAddr.ContainsKey(tag.Addr!))
                    {
                        updater.Remove(tag);
                    }
                }
            });
        }
        // The assignment goes through the setter above, which subscribes at once if the driver is
        // Operational.
        Profile = profile;
        return profile;
    }

    private void UpdateTagValue(string nodeId, object? value, TagQuality? quality = null)
    {
        if (!TryLookupTagForNode(nodeId, out var mainTag))
        {
            logger.LogDebug("Ignoring unknown node ID {nodeId}", nodeId);
            return;
        }
        // If coercion throws, the tag gets a type-specific marker and Bad status. Float gets NaN,
        // Int gets long.MinValue, Bool gets null, and anything else gets "BAD_MAP".
        try
        {
            mainTag!.Value = Coerce(value, mainTag.ValueType);
            // A missing quality counts as Good.
            mainTag.SetStatus(quality is null ? TagStatus.Good : TagStatus.FromQuality(quality.Value));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to coerce value for {nodeId} to {vt}. Raw={raw}", nodeId, mainTag!.ValueType, value);
            if (mainTag!.ValueType == TagValueType.Float)
                mainTag.Value = float.NaN;
            else if (mainTag.ValueType == TagValueType.Int)
                mainTag.Value = long.MinValue;
            else if (mainTag.ValueType == TagValueType.Bool)
                mainTag.Value = null;
            else mainTag.Value = "BAD_MAP";
            mainTag.SetStatus(TagStatus.Bad);
        }
    }

    private bool TryLookupTagForNode(string nodeId, out MainTag? tag)
    {
        tag = default;
        // Tags created by discovery are keyed directly by node id under category Val.
        var tagKey = new TagKey(DeviceId, 0, nodeId, TagCategory.Val);
        if (tags.Lookup(tagKey).TryGetValue(out tag))
        {
            return true;
        }
        // If that fails, the first channel-map rule whose DeviceAddr matches the node id, ignoring
        // case, supplies the tag address and category.
        var map = Profile?.ChannelMap?.FirstOrDefault(x => string.Equals(x.DeviceAddr, nodeId, StringComparison.OrdinalIgnoreCase));
        if (map?.Category is null) { return false;}
        if (!tags.Lookup(new(DeviceId, 0, map.TagAddr, map.Category!)).TryGetValue(out tag)) { return false; };
        return true;
    }

    static object? Coerce(object? v, TagValueType vt)
    {
        if (v is null) return null;

        // A JSON null or undefined value clears the tag, just like a CLR null.
        if (v is JsonElement json && json.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;


        if (v is JsonElement e)
        {
            switch (vt)
            {
                case var x when x == TagValueType.Bool:
                    if (e.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        return e.GetBoolean();
                    if (e.ValueKind == JsonValueKind.String)
                        return TagValueType.Bool.ConvertFromString(e.GetString());
                    // Other JSON kinds are passed through their text form.
                    return TagValueType.Bool.ConvertFromString(e.ToString());
                case var x when x == TagValueType.Int:
                    // JsonElement.GetInt64 throws FormatException for numbers like 3.5. A JSON
                    // string "17" gives 17L, "abc" gives null, and arrays or objects give null.
                    if (e.ValueKind == JsonValueKind.Number)
                        return e.GetInt64();
                    if (e.ValueKind == JsonValueKind.String)
                        return long.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var jl)
                            ? jl : null;
                    return null;
                case var x when x == TagValueType.Float:
                    if (e.ValueKind == JsonValueKind.Number)
                        return (float) e.GetDouble();
                    if (e.ValueKind == JsonValueKind.String)
                        return float.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var jf)
                            ? jf : null;
                    return null;
                case var x when x == TagValueType.Duration:
                    // Durations are only read from strings. For example, "00:01:30" gives 90
                    // seconds, and any other JSON kind gives null.
                    if (e.ValueKind == JsonValueKind.String)
                        return TimeSpan.TryParse(e.GetString(), CultureInfo.InvariantCulture, out var jt)
                            ? jt : null;
                    return null;
                default:
                    // For a string element this is the bare text without quotes; for other kinds
                    // it is the raw JSON.
                    return e.ToString();
            }
        } 

        // Non-JSON values are handled by their CLR type and then by their text.
        switch (vt)
        {
            case var x when x == TagValueType.Bool:
                if (v is bool b) return b;
                return TagValueType.Bool.ConvertFromString(v.ToString());
            case var x when x == TagValueType.Int:
                if (v is long l) return l;
                // Only long, int, short and byte are widened directly. Other integer types go
                // through text parsing, where a value out of range gives null.
                if (v is int i) return (long) i;
                if (v is short s) return (long) s;
                if (v is byte y) return (long) y;
                return long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nl)
                    ? nl : null;
            case var x when x == TagValueType.Float:
                if (v is float sf) return sf;
                if (v is double df) return (float) df;
                if (v is decimal mf) return (float) mf;
                if (v is int ni) return (float) ni;
                if (v is long nl1) return (float) nl1;
                // Invariant culture makes "1.5" parse the same under every locale.
                return float.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var nf)
                    ? nf : null;
            case var x when x == TagValueType.Duration:
                if (v is TimeSpan sp) return sp;
                return TimeSpan.TryParse(v.ToString(), CultureInfo.InvariantCulture, out var nt)
                    ? nt : null;
            default:
                return v.ToString();
        }
    }

    /// <summary>
    /// Builds the same key that TryLookupTagForNode tries first.
    /// </summary>
    TagKey CreateKey(UaListServerTagsItem t) => new(DeviceId, 0, t.NodeId, TagCategory.Val);

    /// <summary>
    /// The reply to RequestProfile: each variable the server lists becomes a Val tag keyed by its node id and
    /// takes the listed value; an empty channel map then completes setup, and the variables are subscribed.
    /// </summary>
    protected override Task OnResponse(string op, PluginMessage? request, JsonElement message, CancellationToken ct = default)
    {
        // Responses other than ListTags are dropped, and ERROR responses are logged first.
        if (op != "ListTags")
        {
            if (op == "ERROR")
                logger.LogWarning("{request} failed: {error}", request?.GetMessageName(), message);
            return Task.CompletedTask;
        }
        var response = message.Deserialize<ListTagsResponse>(JsonOptions)!;
        tags.Edit(updater =>
        {
            // Only missing keys are added, so tags that already exist keep their name and type.
            foreach (var item in response.Items.Where(x => !updater.Lookup(CreateKey(x)).HasValue))
                updater.AddOrUpdate(new MainTag(DeviceId, 0, item.NodeId, TagCategory.Val, item.Name, ValueTypeOf(item), true));
        });
        // Values are applied after the edit so that every listed node already has a tag to look
        // up.
        foreach (var item in response.Items)
            UpdateTagValue(item.NodeId, item.Value, TagQuality.FromUa(item.StatusCode));
        Profile = new OpcUaProfile(null, []);
        // Every listed node id is subscribed, including ones whose tags already existed.
        SendSubscriptionRequest(response.Items.Select(x => x.NodeId));
        return Task.CompletedTask;
    }

    /// <summary>Variables of any type (BaseDataType) take the type of the value they hold.</summary>
    static TagValueType ValueTypeOf(UaListServerTagsItem item) => item.DataType switch
    {
        "Boolean" => TagValueType.Bool,
        "SByte" or "Byte" or "Int16" or "UInt16" or "Int32" or "UInt32" or "Int64" or "UInt64" => TagValueType.Int,
        "Float" or "Double" => TagValueType.Float,
        _ => item.Value is JsonElement { ValueKind: JsonValueKind.Number } ? TagValueType.Float
           : item.Value is JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } ? TagValueType.Bool
           : TagValueType.String,
    };
}
