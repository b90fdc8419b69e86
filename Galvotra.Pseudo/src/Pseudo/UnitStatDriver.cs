/*
 * Turns a JSON profile into a device driver's channels instead of reading them from a device.
 * Loading the profile validates it, rebuilds the tag collection from its channel map, stores it
 * and passes it to an optional plugin. The plugin, set through SetPlugin, reads and writes tag
 * values through the host methods, which silently ignore addresses that are not found. Connecting
 * only sets the state, and the plugin is disposed with the driver if it implements IDisposable.
 */
using DynamicData;
using System.Text.Json;
using Galvotra.Tags;

namespace Galvotra.Pseudo;

public sealed class UnitStatDriver : DeviceDriver, IPseudoDriverHost {
    
    // ============================================================
    // Поля состояния и инфраструктуры
    // ============================================================

    private IPseudoPlugin? plugin;

    // ============================================================
    // Конструктор и жизненный цикл подключения
    // ============================================================

    public UnitStatDriver(int deviceId, Uri uri) : base(deviceId, uri) { }

    protected override Task StartConnection(CancellationToken ct = default) {
        // No I/O is done: the state is Running if a profile was already loaded through
        // LoadProfileFromJson, and Connected otherwise.
        State = Profile is null ? DriverState.Connected : DriverState.Running;
        return Task.CompletedTask;
    }

    protected override void RequestProfile() { }

    // ============================================================
    // Загрузка и обработка профиля устройства
    // ============================================================

    public override IDeviceProfile? LoadProfileFromJson(JsonElement json) {
        // A JSON null deserializes to null, which is turned into a JsonException.
        var profile = 
            json.Deserialize<PseudoProfile>(Json.Options)
            ?? throw new JsonException();

        var vctx = new System.ComponentModel.DataAnnotations.ValidationContext(this);            
        var errors = profile.Validate(vctx);

        /* Сообщение об ошибках в построении профиля */
        if (errors.Any()) {
            NotifyDeviceError(new DeviceError(
                "Карта каналов содержит ошибки: " + string.Join("; ", errors) + ".", false));
            // On validation errors the error is reported and the tags, Profile and plugin keep
            // their previous state.
            return null;
        }

        /* Формирование плоского списка тэгов с их подтэгами */
        if (profile.ChannelsCount > 0) {
            // Runs only when the profile has channels, so a profile with zero channels leaves the
            // existing tags in place instead of clearing them.
            tags.Edit(updater => {

                foreach(var ch in profile.ChannelMap) {
                    // The second argument is 0, as in the key that TryGetMainTag builds.
                    MainTag maintag = new MainTag(
                        DeviceId,
                        0,
                        ch.TagAddr,
                        ch.Category,
                        ch.Name,
                        ch.ValueType,
                        true);

                    var mapAddr = PseudoMapAddr.Parse(ch.DeviceAddr);
                    // Only output-direction channels get the aggregator and unit-stat subtags.
                    if (mapAddr.Dir == PseudoDir.Out) {
                        PseudoSubtags.EnsureAggregatorSubtags(maintag);
                        PseudoSubtags.EnsureUnitStatSubtags(maintag);
                    }

                    // AddOrUpdate replaces a tag with the same key, so reloading keeps one entry
                    // per channel.
                    updater.AddOrUpdate(maintag);
                }

                /* Из коллекции тэгов нужно удалить те, что не содержатся в карте каналов */
                var diff = updater.Items.Where(
                    item => !profile.ChannelByTagAddr.ContainsKey(item.Addr));
                
                // ToArray takes a snapshot before the removals, because the lazy Where enumerates
                // the collection being edited.
                foreach(var tag in diff.ToArray()) {
                    updater.Remove(tag);
                }
            });
        }

        Profile = profile;
        // The plugin is notified only after the tags and Profile have been updated.
        plugin?.OnProfileUpdated(profile);

        return profile;
    }

    public void SetPlugin(IPseudoPlugin newPlugin) {
        plugin = newPlugin;
    }

    // ============================================================
    // IPseudoDriverHost — API доступа к тэгам
    // ============================================================

    int IPseudoDriverHost.DeviceId => DeviceId;

    public MainTag? TryGetMainTag(string addr, TagCategory category) {
        var key = new TagKey(DeviceId, 0, addr, category);
        var opt = tags.Lookup(key);
        return opt.HasValue ? opt.Value : null;
    }

    public void TrySetTagValue(string addr, TagCategory category, object? value) {
        var tag = TryGetMainTag(addr, category);
        if (tag is null) return;
        
        tag.Value = value;
    }

    public void TrySetSubtagValue(string addr, TagCategory mainCategory, 
        TagCategory subCategory, object? value) {
        var tag = TryGetMainTag(addr, mainCategory);
        if (tag is null) return;

        // If the category has several subtags, only the first one is set.
        var sub = tag.Subtags.Items.FirstOrDefault(x => x.Category == subCategory);
        if (sub is null) return;
        
        sub.Value = value;
    }

    // ============================================================
    // Диспозиция
    // ============================================================

    protected override void Dispose(bool disposing) {
        // The plugin is disposed only on explicit disposal, before the base driver's own cleanup.
        if (disposing) {
            (plugin as IDisposable)?.Dispose();
        }

        base.Dispose(disposing);
    }

}
