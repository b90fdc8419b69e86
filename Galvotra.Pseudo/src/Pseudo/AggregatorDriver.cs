/*
 * Acts as a device driver with no connection of its own, whose tags come entirely from a JSON
 * channel map. Loading a profile validates it, rebuilds the tag set from the map, stores the
 * profile and then tells the attached plugin. The plugin, set through SetPlugin, writes values
 * back by looking up main tags and their subtags by address and category.
 */
using System.Text.Json;
using DynamicData;
using Galvotra.Tags;

namespace Galvotra.Pseudo;

public sealed class AggregatorDriver(int deviceId, Uri uri) : DeviceDriver(deviceId, uri), IPseudoDriverHost, IPseudoDriver
{
   private IPseudoPlugin plugin;

   protected override Task StartConnection(CancellationToken ct = default)
   {
      // A profile must already be loaded for the driver to run; until then it stays blocked.
      State = Profile is null ? DriverState.Block : DriverState.Running;
      return Task.CompletedTask;
   }

   protected override void RequestProfile() 
   { 
      // noop 
   }

   public override IDeviceProfile LoadProfileFromJson(JsonElement json)
   {
      var profile = JsonSerializer.Deserialize<PseudoProfile>(json, Json.Options) ?? 
         throw new JsonException();
      
      var ctx = new System.ComponentModel.DataAnnotations.ValidationContext(this);
      var validationResults = profile.Validate(ctx);
      // Any validation error rejects the whole map: an error is reported and null returned,
      // leaving Profile, tags and plugin untouched.
      if (validationResults.Any())
      {
         NotifyDeviceError(
            new(
               "Карта каналов содержит ошибки: " + string.Join("; ", validationResults) + ".", false));
         return null;
      }
      
      // With zero channels the edit is skipped, so existing tags are kept rather than cleared.
      if (profile.ChannelsCount > 0)
         tags.Edit(
            updater =>
            {
               // 1) добавить/обновить все теги из карты (READ + при OUT ещё и WRITE)
               foreach (var rule in profile.ChannelMap)
               {
                  var t = new MainTag(DeviceId, 0, rule.TagAddr, rule.Category, rule.Name, rule.ValueType, true);
                  
                  // Only Out-direction device addresses get the extra aggregator subtags.
                  var pa = PseudoMapAddr.Parse(rule.DeviceAddr);
                  if (pa.Dir == PseudoDir.Out)
                     PseudoSubtags.EnsureAggregatorSubtags(t);

                  updater.AddOrUpdate(t);
               }

               // 2) удалить все, что пришло извне и НЕ протокольные
               foreach (var t in updater.Items.ToArray())
                  if (!profile.ChannelByTagAddr.ContainsKey(t.Addr))
                     updater.Remove(t);

            }); // if
      
      // Assigned after the tag edit, so the plugin is notified only once the tags already match
      // the new map.
      Profile = profile;
      
      // May be null when no plugin has been attached yet.
      plugin?.OnProfileUpdated(profile);

      return profile;
   }

   public void SetPlugin(IPseudoPlugin newPlugin)
   {
      plugin = newPlugin;
   }

   public MainTag TryGetMainTag(string addr, TagCategory category)
   {
      // Uses 0 in the same position as the MainTag constructor in LoadProfileFromJson, so map tags
      // are found by address and category alone.
      var key = new TagKey(DeviceId, 0, addr, category);
      
      // IMPORTANT: Lookup возвращает Optional<MainTag>
      var opt = tags.Lookup(key);
      return opt.HasValue ? opt.Value : null;
   }

   // Записать значение основного тега (INTERNAL / INPUT / OUTPUT / FEEDBACK).
   public void TrySetTagValue(string addr, TagCategory category, object value)
   {
      var tag = TryGetMainTag(addr, category);
      if (tag is null) return;

      tag.Value = value;
   }

   // Записать значение подтега (ERR / агрегатные поля OUT).
   public void TrySetSubtagValue(
      string addr, TagCategory mainCategory, TagCategory subCategory, object value)
   {
      var main = TryGetMainTag(addr, mainCategory);
      if (main is null) return;

      // Takes the first subtag of the requested category; if there is none, the write is silently
      // dropped.
      var sub = main.Subtags.Items.FirstOrDefault(x => x.Category == subCategory);
      if (sub is null) return;

      sub.Value = value;
   }

   protected override void Dispose(bool disposing)
   {
      
      // The plugin is disposed only on explicit disposal and only if it implements IDisposable.
      if (disposing)
      {
         (plugin as IDisposable)?.Dispose();
      }
      
      base.Dispose(disposing);
   }
}
