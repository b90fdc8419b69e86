/*
 * Runs a device with no external link: its tags come only from a profile that LoadProfileFromJson
 * deserializes, validates and turns into the driver's tag set before storing it as Profile.
 * StartConnection does no I/O and picks the state from whether that profile is already set, and
 * RequestProfile does nothing.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using DynamicData;
using Galvotra.Tags;

namespace Galvotra.Pseudo;

/// <summary>
/// Драйвер устройства для тегов пользователя
/// </summary>
/// <param name="deviceId">id устройства</param>
/// <param name="uri">адрес драйвера</param>
public sealed class InternalTagsDriver(int deviceId, Uri uri) : DeviceDriver(deviceId, uri)
{
    /// <summary>
    /// Начинает подключение к тегам пользователя
    /// </summary>
    /// <param name="ct">токен прерывания</param>
    protected override Task StartConnection(CancellationToken ct = default)
    {
        // Without a loaded profile the driver stops at Connected; with one it goes straight to
        // Running.
        State = Profile is null ? DriverState.Connected : DriverState.Running;
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    protected override void RequestProfile()
    {
    }

    public override IDeviceProfile? LoadProfileFromJson(JsonElement json)
    {
        // A JSON null deserializes to null and is turned into a JsonException here.
        var prof = JsonSerializer.Deserialize<PseudoProfile>(json, Json.Options)
            ?? throw new JsonException();
        var ctx = new ValidationContext(this);
        var results = prof.Validate(ctx);
        // On any validation result the errors are reported, joined by "; ", and both the tags and
        // Profile stay as they were.
        if (results.Any())
        {
            NotifyDeviceError(new($"Карта каналов содержит ошибки: {string.Join("; ", results)}.", false));
            return null;
        }
        // With zero channels this block is skipped, so the existing tags are left untouched.
        if (prof.ChannelsCount > 0)
        {
            // Runs as one edit batch: channels are added or updated by address first, then tags
            // whose address is absent from the map are dropped; e.g. existing tags at addresses 1,
            // 2, 3 with a map of 2 and 4 end as 2 and 4.
            tags.Edit(updater =>
            {
                foreach (var channel in prof.ChannelMap)
                {
                    var newTag = new MainTag(
                        DeviceId,
                        0,
                        channel.TagAddr,
                        channel.Category,
                        channel.Name,
                        channel.ValueType,
                        true);
                    updater.AddOrUpdate(newTag);
                }
                // удаляем теги, не входящие в ChannelMap
                foreach (var tag in updater.Items.ToArray())
                {
                    // Items was copied with ToArray above, so removing here does not change the
                    // sequence being enumerated.
                    if (!prof.ChannelByTagAddr.ContainsKey(tag.Addr))
                        updater.Remove(tag);
                }
            });
        }
        // Profile is assigned only after validation passed, so a rejected profile never reaches
        // StartConnection.
        Profile = prof;
        return prof;
    }
}
