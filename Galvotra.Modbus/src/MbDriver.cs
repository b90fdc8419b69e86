/*
 * Drives a plugin program: it turns a JSON channel map into tags, asks the plugin to subscribe to
 * each channel's device address, and writes incoming values onto those tags. LoadProfileFromJson
 * validates the map, rebuilds the tag set in one edit and then assigns Profile. The Profile setter
 * sends the subscription if the driver is already started, and the Started handler sends it if the
 * profile came first. Each TagUpdate notification is resolved to a tag, either by its address or
 * through the channel map. Its raw JSON value is coerced to the tag's value type, and the tag's
 * status is set from the reported quality.
 */
using DynamicData;
using Microsoft.Extensions.Logging;
using Galvotra.Tags;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;

namespace Galvotra.Modbus
{
    public class MbDriver : PluginDriver
    {
        /// <summary>
        /// Typed view of the base profile; the cast throws if the base holds a profile of another
        /// type. Setting a non-empty channel map while the driver is started sends a subscription
        /// for every channel's DeviceAddr at once.
        /// </summary>
        private MbProfile Profile
        {
            get => (MbProfile)base.Profile;
            set 
            {
                base.Profile = value;
                if (State == DriverState.Started && value != null)
                {
                    if (value.ChannelMap?.Count > 0)
                    {
                        SendSubscriptionRequest(value.ChannelMap.Select(x => x.DeviceAddr));
                    }
                }
            }
        }
        
        private readonly MbValueApplier _applier;

        public MbDriver(int deviceId, Uri uri) : base(deviceId, uri, "Galvotra.Modbus.Client.exe")
        {
            // Covers the other order: if the profile was loaded before start, the setter skipped
            // the subscription and this handler sends it.
            Started += MbDriver_Started;
        }

        private void MbDriver_Started(object? sender, EventArgs e)
        {
            if (Profile?.ChannelMap?.Count > 0)
            {
                SendSubscriptionRequest(Profile.ChannelMap.Select(x => x.DeviceAddr));
            }
        }

        /// <summary>
        /// Instead of requesting a profile, the driver reports a configuration failure, so the
        /// channel map has to come in through LoadProfileFromJson.
        /// </summary>
        protected override void RequestProfile()
        {
            FailConfig("Modbus-устройство нуждается в карте каналов");
        }

        /// <summary>
        /// Only TagUpdate notifications are handled, and an unknown node is logged at debug level
        /// and dropped. If coercion throws, the tag keeps its previous value and only its status
        /// becomes Bad. A Duration value that fails to parse does not throw; it is written as null
        /// with the reported quality.
        /// </summary>
        protected override Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default)
        {
            if (kind == "TagUpdate")
            {
                var n = JsonSerializer.Deserialize<TagUpdateMessage>(notification, JsonOptions);
                if (!TryLookupTagForNode(n.NodeId, out var tag))
                {
                    logger.LogDebug("Ignoring unknown node ID {nodeId}", n.NodeId);
                    return Task.CompletedTask;
                }
                try
                {
                    tag.Value = Coerce(n.Value, tag.ValueType);
                    tag.SetStatus(TagStatus.FromQuality(n.Quality));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to coerce value for {nodeId} to {vt}. Raw={raw}", n.NodeId, tag.ValueType, n.Value);
                    tag.SetStatus(TagStatus.Bad);
                    return Task.CompletedTask;
                }
            }            
            return Task.CompletedTask;
        }

        protected override async Task OnResponse(string op, PluginMessage request, JsonElement message, CancellationToken ct = default)
        {
            // A refused request (a bad address, a failed write, a timeout) is the device's error.
            if (op == "ERROR")
                NotifyDeviceError(new DeviceError($"Плагин отклонил запрос {request?.GetMessageName()}: {message.Deserialize<PluginErrorMessage>(JsonOptions)?.Message}", false));
        }

        /// <summary>
        /// Each request gets a fresh 32-hex-digit id (GUID format "N", no hyphens) and a time 30
        /// seconds past GalvotraTime.UtcNow, and is then queued for output.
        /// </summary>
        protected void SendSubscriptionRequest(IEnumerable<string> nodeIds)
        {
            var id = Guid.NewGuid().ToString("N");
            var req = new SubscriptionRequest(nodeIds);
            var r = new PluginRequest(id, "Subscription", req, GalvotraTime.UtcNow.AddSeconds(30));
            QueueOutput(r);
        }

        /// <summary>
        /// When validation finds errors, they are joined with "; " into one device error and null
        /// is returned, leaving tags and Profile untouched. A JSON null document throws
        /// JsonException.
        /// </summary>
        public override IDeviceProfile LoadProfileFromJson(JsonElement json)
        {
            var profile = json.Deserialize<MbProfile>(Json.Options) ?? throw new JsonException();
            var context = new ValidationContext(this);
            var errs = profile.Validate(context);
            if (errs.Any())
            {
                NotifyDeviceError(new DeviceError("Карта каналов содержит ошибки: " + string.Join("; ", errs) + ".", false));
                return null;
            }
            // An empty map leaves the existing tags as they are.
            if (profile.ChannelsCount > 0)
            { 
                // Both passes run in one Edit, so the cache publishes them as a single change set.
                // First each channel is added or updated as a tag keyed by device, 0, TagAddr and
                // Category, then tags whose Addr is not in the map are removed.
                tags.Edit(updater =>
                {
                    foreach (var c in profile.ChannelMap)
                    {
                        var t = new MainTag(DeviceId, 0, c.TagAddr, c.Category, c.Name, c.ValueType, true);
                        updater.AddOrUpdate(t);
                    }
                    // ToArray snapshots the items so that removing from the cache does not disturb
                    // the enumeration. The check is by Addr alone, so a tag at a mapped address
                    // survives even under a category no channel uses.
                    foreach (var tag in updater.Items.ToArray())
                    {
                        if (!profile.ChannelByTagAddr.ContainsKey(tag.Addr))
                        {
                            updater.Remove(tag);
                            continue;
                        }
                    }
                });
            }
            // Assigned only after the tags are built, so the subscription the setter may send
            // refers to channels whose tags already exist.
            Profile = profile;
            return profile;
        }

        /// <summary>
        /// Its signature matches the callback MbValueApplier takes, and a null quality means Good.
        /// When coercion throws, a type-specific marker replaces the value: NaN for Float,
        /// long.MinValue for Int, null for Bool, and a fixed text for the rest, Duration included.
        /// The status then becomes Bad.
        /// </summary>
        private void UpdateTagValue(string nodeId, object value, TagQuality? quality = null)
        {
            if (!TryLookupTagForNode(nodeId, out var tag))
            {
                logger.LogDebug("Ignoring unknown node ID {nodeId}", nodeId);
                return;
            }
            try
            {
                tag.Value = Coerce(value, tag.ValueType);
                tag.SetStatus(quality == null ? TagStatus.Good : TagStatus.FromQuality(quality.Value));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to coerce value for {nodeId} to {vt}. Raw={raw}", nodeId, tag.ValueType, value);
                if (tag.ValueType == TagValueType.Float)
                    tag.Value = float.NaN;
                else if (tag.ValueType == TagValueType.Int)
                    tag.Value = long.MinValue;
                else if (tag.ValueType == TagValueType.Bool)
                    tag.Value = null;
                else
                    tag.Value = "BAD_MAP";
                tag.SetStatus(TagStatus.Bad);
            }
        }

        private static object? Normalize(object? v)
        {
            // Unwrap JsonElement if any
            if (v is JsonElement j)
                return Unwrap(j);
            return v;
        }

        /// <summary>
        /// The node id is first tried directly as the address of a Val tag. Otherwise the first
        /// channel whose DeviceAddr equals it, ignoring case, supplies TagAddr and Category. For
        /// example, node "40001" mapped to TagAddr "T1" looks up (DeviceId, 0, "T1", Category). A
        /// missing channel, a null Category or no tag for that key returns false with tag null.
        /// </summary>
        private bool TryLookupTagForNode(string nodeId, out MainTag tag)
        {
            // Prefer direct addr match first
            tag = null;

            var direct = tags.Lookup(new TagKey(DeviceId, 0, nodeId, TagCategory.Val));
            if (direct.HasValue)
            {
                tag = direct.Value;
                return true;
            }

            // Reverse map: find row where DeviceAddr == nodeId
            var rule = Profile?.ChannelMap?.FirstOrDefault(x => string.Equals(x.DeviceAddr, nodeId, StringComparison.OrdinalIgnoreCase));
            if (rule?.Category == null)
            {
                return false;
            }

            var viaChannel = tags.Lookup(new TagKey(DeviceId, 0, rule.TagAddr, rule.Category));
            if (!viaChannel.HasValue)
            {
                return false;
            }

            tag = viaChannel.Value;
            return true;
        }

        /// <summary>
        /// JsonElement input is unwrapped first, so JSON integers arrive as long, fractions as
        /// double and strings as string; JSON null gives null for every type. Exceptions from the
        /// Float and Int branches propagate to the caller.
        /// </summary>
        private static object? Coerce(object? v, TagValueType vt)
        {
            v = NormalizeObject(v);
            if (v is null) return null;

            if (vt == TagValueType.Bool)
            {
                if (v is bool b) return b;

                if (v is string s)
                {
                    if (bool.TryParse(s, out var pb)) return pb;
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li)) return li != 0;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return Math.Abs(d) > double.Epsilon;
                }

                // Numbers are true when nonzero: 3L or -0.1 give true and 0 gives false.
                if (v is IConvertible)
                {
                    try
                    {
                        return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
                    }
                    catch { }
                }

                return TagValueType.Bool.ConvertFromString(v.ToString());
            }

            if (vt == TagValueType.Float)
            {
                if (v is float f) return f;
                // Narrowing loses range and precision: 1e40 becomes infinity and the long 16777217
                // becomes 16777216.
                if (v is double d) return (float)d;
                if (v is long l3) return (float)l3;
                if (v is int i2) return (float)i2;
                if (v is string s) return TagValueType.Float.ConvertFromString(s);
                return Convert.ToSingle(v, CultureInfo.InvariantCulture);
            }

            if (vt == TagValueType.Int)
            {
                if (v is int c) return c;
                // An Int tag holds a long, so a value outside the int range is kept, not wrapped.
                if (v is long i) return i;
                if (v is string s) return TagValueType.Int.ConvertFromString(s);
                // Other values go through Convert.ToInt32, which rounds to even (2.5 gives 2, 3.5
                // gives 4) and throws OverflowException outside the int range, for example on a
                // double 3e9.
                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            
            if (vt == TagValueType.Duration)
            {
                if (v is TimeSpan ts)
                    return ts;
                if (v is string s)
                {
                    // Number text is taken as seconds, as numbers are, so "90" is 90 s and "1.5" is
                    // 1.5 s; other text, such as "00:01:30", is read in the TimeSpan form.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var secs))
                        return TimeSpan.FromSeconds(secs);
                    if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var iso))
                        return iso;
                    return null;
                }
                // JSON numbers arrive as long or double and count as seconds, so 90L gives 1 min
                // 30 s. NaN or a value too large for TimeSpan throws here and becomes null, as
                // every failure in this branch does.
                if (v is IConvertible)
                {
                    try
                    {
                        return TimeSpan.FromSeconds(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    }
                    catch { return null; }
                }
                return null;
            }

         
            return v.ToString();
        }

        private static object? NormalizeObject(object? raw)
        {
            if (raw is JsonElement el)
                return Unwrap(el);

            return raw;
        }

        /// <summary>
        /// Integers that fit in Int64 become long (42 gives 42L) and other numbers become double
        /// (1.5). A number neither type accepts keeps its text, and objects and arrays come back as
        /// their JSON text.
        /// </summary>
        private static object? Unwrap(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    if (el.TryGetInt64(out var l)) return l;
                    if (el.TryGetDouble(out var d)) return d;
                    return el.ToString();
                case JsonValueKind.String:
                    return el.GetString();
                default:
                    return el.ToString();
            }
        }

        // Unwrap raw value into CLR primitives (JsonElement -> primitives).
        private static object? UnwrapJson(object? raw)
        {
            if (raw is JsonElement je)
            {
                switch (je.ValueKind)
                {
                    case JsonValueKind.Undefined:
                    case JsonValueKind.Null:
                        return null;
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number:
                        if (je.TryGetInt64(out var l)) return l;
                        if (je.TryGetDouble(out var d)) return d;
                        return je.GetRawText();
                    case JsonValueKind.String:
                        return je.GetString();
                    default:
                        return je.GetRawText();
                }
            }
            return raw;
        }

        /// <summary>
        /// Stricter than the Bool branch of Coerce: null is false and decimal text is not accepted.
        /// A string that is neither bool nor integer text, or any type not listed, throws
        /// ArgumentException. NaN gives false because its absolute value is not above zero.
        /// </summary>
        private static bool ToBool(object? raw)
        {
            // Normalize JsonElement -> CLR
            raw = UnwrapJson(raw);

            switch (raw)
            {
                case null: return false;
                case bool b: return b;
                case string s:
                    if (bool.TryParse(s, out var b2)) return b2;
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li)) return li != 0;
                    break;
                case byte by: return by != 0;
                case sbyte sb: return sb != 0;
                case short sh: return sh != 0;
                case ushort us: return us != 0;
                case int i: return i != 0;
                case uint ui: return ui != 0u;
                case long l: return l != 0L;
                case ulong ul: return ul != 0UL;
                case float f: return Math.Abs(f) > 0f;   // numeric nonzero → true
                case double d: return Math.Abs(d) > 0d;  // numeric nonzero → true
            }

            throw new ArgumentException($"Cannot coerce {raw.GetType().Name} to Bool");
        }
    }    
}
