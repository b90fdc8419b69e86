/*
 * Connects a device's tags to an ICP client process through channel-map profiles.
 * LoadProfileFromJson parses and validates a profile, brings the shared tag collection in line
 * with its channel map, then sets Profile; setting it while Online sends a Subscription, and the
 * Started event does the same. TagUpdate notifications and ReadTag responses carry node IDs. These
 * are matched case-insensitively to a channel's DeviceAddr and then to a cached tag, and the value
 * is coerced to that tag's type. A Subscription response queues one ReadTag for every mapped node
 * and moves ProfileLoaded to Online, while ERROR responses change state or kick the driver.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DynamicData;
using Microsoft.Extensions.Logging;
using Galvotra.Tags;

namespace Galvotra.Icp;

public sealed class IcpDriver : PluginDriver
{
  public IcpDriver(int deviceId, Uri uri)
      : base(deviceId, uri, "Galvotra.Icp.Client.exe")
  {
    // Subscribing on Started covers a profile that was loaded before the driver went Online, since
    // the Profile setter subscribes only while Online.
    Started += IcpDriver_Started;
  }

  /// <summary>
  /// Sends nothing when there is no profile or its channel map is null or empty.
  /// </summary>
  private void IcpDriver_Started(object? sender, EventArgs e)
  {
    if (Profile?.ChannelMap?.Any() is true)
    {
      SendSubscriptionRequest(
        Profile.ChannelMap.Select(x => x.DeviceAddr)
      );
    }
  }

  private IcpProfile? Profile
  {
    get => (IcpProfile?)base.Profile;
    // Stores the profile first. If the state is Online and the new map has at least one channel,
    // it resubscribes every DeviceAddr. Outside Online, the Started handler does the subscribing.
    set
    {
      base.Profile = value;

      if (State == DriverState.Online && value is not null)
      {
        if (value.ChannelMap?.Count > 0)
        {
            SendSubscriptionRequest(
            value.ChannelMap.Select(x => x.DeviceAddr)
            );
        }
      }
    }
  }

  #region OnX intercepting "native" events

  /// <summary>
  /// Asking the device for a profile always ends in a configuration failure; this driver gets its
  /// profile through LoadProfileFromJson instead.
  /// </summary>
  protected override void RequestProfile()
  {
    FailConfig("ICP-устройство нуждается в карте каналов");
  }

  protected override Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default)
  {
    // Only "TagUpdate" is handled; any other kind completes without effect.
    switch (kind)
    {
      case "TagUpdate":
        TagUpdateMessage? message;
        try
        {
          message = JsonSerializer.Deserialize<TagUpdateMessage>(notification, JsonOptions);
        }
        catch (JsonException ex)
        {
          logger.LogError(ex, "could not parse {name} notification", nameof(TagUpdateMessage));
          return Task.CompletedTask;
        }

        // A node ID is dropped if no channel matches it, its channel has a null Category, or no
        // cached tag exists for the built key.
        if (!TryLookupTagForNode(message.NodeId, out var tag))
        {
          logger.LogDebug("Ignoring unknown node ID {nodeId}", message.NodeId);
          return Task.CompletedTask;
        }

        try
        {
          tag!.Value = Coerce(message.Value, tag.ValueType);
          tag.SetStatus(TagStatus.FromQuality(message.Quality));
        }
        catch (Exception ex)
        {
          logger.LogWarning(
              ex,
              "Failed to coerce value for {nodeId} to {vt}. Raw={raw}",
              message.NodeId, tag!.ValueType, message.Value);

          // Sentinel values by type are NaN for Float, long.MinValue for Int, null for Bool and
          // "BAD_MAP" for anything else, always with Bad status; UpdateTagValue uses the same
          // scheme.
          if (tag!.ValueType == TagValueType.Float)
            tag.Value = float.NaN;
          else if (tag.ValueType == TagValueType.Int)
            tag.Value = long.MinValue;
          else if (tag.ValueType == TagValueType.Bool)
            tag.Value = null;
          else
            tag.Value = "BAD_MAP";

          tag.SetStatus(TagStatus.Bad);
        }
        break;
    }


    return Task.CompletedTask;
  }

  protected override async Task OnResponse(string op, PluginMessage? request, JsonElement message, CancellationToken ct = default)
  {
    if (op == "ERROR")
    {
      logger.LogError("Got ERROR response to {request}: {message}", request, message);
      // ERROR has an effect only while ProfileLoaded. A failed ReadTag or Subscription returns the
      // state to Booting, and a failure of any other request calls Kick(false, ct).
      if (State == DriverState.ProfileLoaded)
      {
        var opName = request!.GetMessageName();
        if (string.Equals(opName, "ReadTag", StringComparison.Ordinal) ||
            string.Equals(opName, "Subscription", StringComparison.Ordinal))
        {
          State = DriverState.Booting;
        }
        else
        {
          Kick(false, ct);
        }
      }
    }
    else if (op == "ReadTag")
    {
      ReadTagResponse response;
      try
      {
        response = JsonSerializer.Deserialize<ReadTagResponse>(message, JsonOptions)!;
      }
      catch (JsonException ex)
      {
        logger.LogError(ex, "could not parse {name}", nameof(ReadTagResponse));
        return;
      }

      var rt = (ReadTagRequest)request!;

      // A JSON object value is read as a map from node ID to value. For example, {"adrdev=1;ai=0":
      // 3.5, "adrdev=1;do=2": {"error":"x"}} sets the first tag from 3.5 with Good status and the
      // second to null with Bad status. Any other value belongs to the single node named in the
      // request.
      if (response.Value is JsonElement je &&
          je.ValueKind == JsonValueKind.Object)
      {
        foreach (var prop in je.EnumerateObject())
        {
          var nodeId = prop.Name;
          var elem = prop.Value;

          if (elem.ValueKind == JsonValueKind.Object &&
              elem.TryGetProperty("error", out var errProp))
          {
            logger.LogWarning("ReadTag failed for {nodeId}: {err}", nodeId, errProp.ToString());
            UpdateTagValue(nodeId, null, TagQuality.Bad);
            continue;
          }

          var norm = Normalize(elem);
          UpdateTagValue(nodeId, norm, TagQuality.Good);
        }
      }
      else if (!string.IsNullOrWhiteSpace(rt.NodeId))
      {
        var norm = Normalize(response.Value);
        // With no quality passed, UpdateTagValue sets Good status.
        UpdateTagValue(rt.NodeId, norm);
      }
    }
    else if (request!.GetMessageName() == "Subscription")
    {
      // Blank addresses are skipped and the rest are joined with ", " into one ReadTag, so
      // addresses "a" and "b" become "a, b".
      var nodeIds = (Profile?.ChannelMap ?? [])
        .Select(x => x.DeviceAddr)
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .ToArray();

      if (nodeIds.Length > 0)
      {
        var nodeIdsJoined = string.Join(", ", nodeIds);

        var refreshNow = new PluginRequest(
            correlationId: Guid.NewGuid().ToString("N"),
            op: "ReadTag",
            request: new ReadTagRequest(nodeIdsJoined),
            expiresAt: GalvotraTime.UtcNow.AddSeconds(30)
        );
        QueueOutput(refreshNow);
      }
      // This is the only place where ProfileLoaded becomes Online.
      if (State == DriverState.ProfileLoaded)
      {
        State = DriverState.Online;
      }
    }
    else
    {
      await Task.CompletedTask;
    }
  }

  protected void SendSubscriptionRequest(IEnumerable<string> nodeIds)
  {
    // Format "N" gives a 32-hex-digit id without hyphens; the request is queued with a 30-second
    // expiry.
    string correlationId = Guid.NewGuid().ToString("N");

    SubscriptionRequest subscriptionRequest = new SubscriptionRequest(nodeIds);
    PluginRequest request = new PluginRequest(
        correlationId: correlationId,
        op: "Subscription",
        request: subscriptionRequest,
        expiresAt: GalvotraTime.UtcNow.AddSeconds(30)
    );

    QueueOutput(request);
  }

  #endregion

  #region Implementaion of abstract methods

  public override IDeviceProfile? LoadProfileFromJson(JsonElement json)
  {
    // Null JSON, a parse error and validation errors each raise a device error and return null,
    // leaving Profile and the tags unchanged.
    if (json.ValueKind == JsonValueKind.Null)
    {
      NotifyDeviceError(new("Получен null вместо ICP-профиля", false));
      return null;
    }

    IcpProfile profile;
    try
    {
      profile = JsonSerializer.Deserialize<IcpProfile>(json, JsonOptions)!;
    }
    catch (JsonException ex)
    {
      NotifyDeviceError(new($"Не удаётся разобрать JSON ICP-профиля: {ex.Message}", false));
      return null;
    }

    var vc = new ValidationContext(this);
    var errors = profile.Validate(vc);
    if (errors.Any())
    {
      NotifyDeviceError(new($"Карта каналов содержит ошибки: {string.Join("; ", errors)}.", false));
      return null;
    }

    // A profile with zero channels leaves existing tags as they are but still becomes Profile.
    if (profile.ChannelsCount > 0)
    {
      // Adds or updates a tag per channel, then removes cached tags whose Addr is not in
      // ChannelByTagAddr. The removal loop iterates over a ToArray snapshot because it changes the
      // collection it walks.
      tags.Edit(updater =>
          {
            foreach (var x in profile.ChannelMap)
            {
              // create tags missing in resulting profile
              var mt = new MainTag(DeviceId, 0, x.TagAddr, x.Category, x.Name,
                                   x.ValueType, true);

              updater.AddOrUpdate(mt);
            }
            // remove tags that no longer exist in resulting profile
            foreach (var mt in updater.Items.ToArray())
            {
              if (!profile.ChannelByTagAddr.ContainsKey(mt.Addr))
              {
                updater.Remove(mt);
              }
            }
          });
    }

    // Profile is set after the tags are synced, so a subscription sent by the setter finds its
    // tags in place.
    Profile = profile;

    return profile;
  }

  #endregion
  #region Helpers

  /// <summary>
  /// A null quality means Good. A coercion exception is logged and the tag gets the same sentinel
  /// value and Bad status as in OnNotification.
  /// </summary>
  private void UpdateTagValue(string nodeId, object? value, TagQuality? quality = null)
  {
    if (!TryLookupTagForNode(nodeId, out var tag))
    {
      logger.LogDebug("Ignoring unknown node ID {nodeId}", nodeId);
      return;
    }

    try
    {
      tag!.Value = Coerce(value, tag.ValueType);
      tag.SetStatus(quality is null ? TagStatus.Good : TagStatus.FromQuality(quality.Value));
    }
    catch (Exception ex)
    {
      // Логируем и понижаем качество
      logger.LogWarning(
          ex,
          "Failed to coerce value for {nodeId} to {vt}. Raw={raw}",
          nodeId, tag!.ValueType, value);

      if (tag!.ValueType == TagValueType.Float)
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

  private static object? Normalize(object? v) =>
      v is JsonElement el
          ? Unwrap(el)   // JsonElement -> bool/long/double/string
          : v;

  private bool TryLookupTagForNode(string nodeId, out MainTag? tag)
  {
    tag = null;

    // The first channel whose DeviceAddr matches wins; the key is built from DeviceId, 0, TagAddr
    // and Category.
    var rule = Profile?.ChannelMap?.FirstOrDefault(x => string.Equals(x.DeviceAddr, nodeId, StringComparison.OrdinalIgnoreCase));
    if (rule?.Category is null)
      return false;

    var key = new TagKey(DeviceId, 0, rule.TagAddr, rule.Category);
    var opt = tags.Lookup(key);

    if (!opt.HasValue)
      return false;

    tag = opt.Value;
    return true;
  }

  /// <summary>
  /// приводим значение к типу тега
  /// </summary>
  private static object? Coerce(object? v, TagValueType vt)
  {
    v = NormalizeObject(v);
    // Null stays null for every type, so the status still follows the reported quality.
    if (v is null) return null;

    if (vt == TagValueType.Bool)
    {
      // Strings try "true"/"false", then an integer that is true when nonzero, then a float, so
      // "2" gives true and "0.0" gives false.
      if (v is bool b) return b;

      if (v is string s)
      {
        if (bool.TryParse(s, out var pb)) return pb;
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n != 0;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return Math.Abs(d) > double.Epsilon;
      }

      if (v is IConvertible)
      {
        try { var d = Convert.ToDouble(v, CultureInfo.InvariantCulture); return d != 0.0; } catch { }
      }

      return TagValueType.Bool.ConvertFromString(v.ToString()!);
    }

    if (vt == TagValueType.Float)
    {
      // Doubles are narrowed to float, so 1e40 becomes positive infinity.
      if (v is float f) return f;
      if (v is double d) return (float)d;
      if (v is long l) return (float)l;
      if (v is int i) return (float)i;
      if (v is string s) return TagValueType.Float.ConvertFromString(s);
      return Convert.ToSingle(v, CultureInfo.InvariantCulture);
    }

    if (vt == TagValueType.Int)
    {
      if (v is int i) return i;
      // An Int tag holds a long, so a value outside the int range is kept, not wrapped.
      if (v is long l) return l;
      if (v is string s) return TagValueType.Int.ConvertFromString(s);
      // Convert.ToInt32 rounds half to even, so 2.5 gives 2 and 3.5 gives 4; a value outside int
      // range throws, and callers turn that into the Bad fallback.
      return Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }

    if (vt == TagValueType.Duration)
    {
      // Numbers and numeric strings are seconds ("1.5" is 1.5 s), and other strings use TimeSpan
      // format. An unparsable value returns null without throwing, so it skips the Bad fallback.
      if (v is TimeSpan ts) return ts;
      if (v is string s)
      {
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
          return TimeSpan.FromSeconds(sec);
        if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var pts)) return pts;
        return null;
      }
      if (v is IConvertible)
        try { return TimeSpan.FromSeconds(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
        catch { return null; }
      return null;
    }

    // Any other tag type stores the value's string form.
    return v.ToString();
  }

  private static object? NormalizeObject(object? v) =>
    v is System.Text.Json.JsonElement el ? Unwrap(el) : v;

  /// <summary>
  /// Numbers are tried as long first, so 5 gives long 5 and 5.5 gives double. Objects and arrays
  /// come back as raw JSON text.
  /// </summary>
  private static object? Unwrap(JsonElement el) => el.ValueKind switch
  {
    JsonValueKind.Undefined or JsonValueKind.Null => null,
    JsonValueKind.True => true,
    JsonValueKind.False => false,
    JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.TryGetDouble(out var d) ? d : el.ToString(),
    JsonValueKind.String => el.GetString(),
    _ => el.ToString()
  };

  #endregion
}
