using DynamicData;
using Galvotra.Pseudo;
using Galvotra.Tags;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Galvotra.Pseudo;

/// <summary>
/// Драйвер для эмуляции устройства в режиме "Сервер тренда".
/// Принимает запросы на прореживание групп тегов и возвращает выбранные отсчеты.
/// </summary>
public sealed class TrendDriver : DeviceDriver, IPseudoDriverHost
{
    private readonly TrendPseudoPlugin plugin; // Плагин логики эмуляции сервера тренда

    /// <summary>
    /// Конструктор драйвера сервера тренда.
    /// </summary>
    /// <param name="deviceId">Идентификатор устройства.</param>
    /// <param name="uri">URI подключения к устройству.</param>
    /// <param name="dataSource">Источник данных тегов.</param>
    public TrendDriver(int deviceId, Uri uri, IServerDataSource dataSource)
        : base(deviceId, uri)
    {
        plugin = new TrendPseudoPlugin(this, dataSource);
    }

    /// <summary>
    /// Асинхронно устанавливает соединение логически с эмулятором.
    /// </summary>
    protected override Task StartConnection(CancellationToken ct = default)
    {
        // The driver runs only once a profile has been loaded. Otherwise it stays in Connecting.
        State = DriverState.Connecting;
        if (Profile != null)
        {
            State = DriverState.Running;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Запрос профиля устройства (не используется, профиль загружается через LoadProfileFromJson).
    /// </summary>
    protected override void RequestProfile()
    {
    }

    /// <summary>
    /// Асинхронный метод выполнения команды прореживания тренда.
    /// </summary>
    /// <param name="req">Запрос прореживания.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Поток результатов прореживания.</returns>
    public IAsyncEnumerable<TrendResponse> ExecuteCommandAsync(TrendRequest req, CancellationToken ct = default)
    {
        return plugin.ExecuteThinningAsync(req, ct);
    }

    /// <summary>
    /// Загрузка и валидация профиля устройства из JSON.
    /// </summary>
    /// <param name="json">JSON-элемент с профилем.</param>
    /// <returns>Профиль устройства.</returns>
    public override IDeviceProfile LoadProfileFromJson(JsonElement json)
    {
        var profile = JsonSerializer.Deserialize<PseudoProfile>(json, Json.Options) 
            ?? throw new JsonException();
            
        // Проверяем на корректность валидации профиля
        var validationContext = new ValidationContext(this);
        var validationResults = profile.Validate(validationContext).ToList();
        if (validationResults.Count > 0)
        {
            NotifyDeviceError(new DeviceError(
                $"Карта каналов содержит ошибки: {string.Join("; ", validationResults)}.",
                isCritical: false));
            // A profile that fails validation is not stored, and the existing tags are kept.
            // Callers get null even though the return type is not nullable.
            return null;
        }
        
        // Меняем список доступных тегов
        if (profile.ChannelsCount > 0)
        {
            tags.Edit(updater =>
            {
                // Добавляем теги в сервер
                var currentTags = new HashSet<MainTag>(ReferenceEqualityComparer.Instance);
                foreach (var chMapRule in profile.ChannelMap)
                {
                    var devAddr = PseudoMapAddr.Parse(chMapRule.DeviceAddr);

                    var addr = GetRuleAddr(chMapRule);

                    // Only Out channels become tags. Rules with any other direction are parsed but
                    // publish nothing.
                    if (devAddr.Dir == PseudoDir.Out)
                    {
                        var tag = new MainTag(DeviceId, 0, addr, chMapRule.Category,
                            chMapRule.Name, chMapRule.ValueType, true);

                        // Trend subtags are attached before AddOrUpdate, so subscribers never see
                        // an output tag without them.
                        PseudoSubtags.EnsureTrendSubtags(tag);

                        updater.AddOrUpdate(tag);
                        currentTags.Add(tag);
                    }
                }
                
                // Удаляем теги, которых нету в профиле
                foreach (var tag in updater.Items.ToArray())
                {
                    // Tags not built from an Out rule of this profile are dropped, and so are tags
                    // left from an earlier profile, including those kept under an old category or
                    // letter case.
                    if (!currentTags.Contains(tag))
                    {
                        updater.Remove(tag);
                    }
                }
            });
        }

        Profile = profile;
        // The plugin is told only after Profile is assigned, so it reads the new profile rather
        // than the old one.
        plugin?.OnProfileUpdated(profile);
        return profile;
    }

    /// <summary>
    /// Попытка получить основной тег из кэша по адресу.
    /// </summary>
    /// <param name="addr">Адрес тега.</param>
    /// <param name="category">Категория тега.</param>
    /// <returns>Основной тег или null.</returns>
    public MainTag? TryGetMainTag(string addr, TagCategory category)
    {
        // Tags are always keyed with 0 as the second key part, which matches how MainTag is built
        // in LoadProfileFromJson.
        var key = new TagKey(DeviceId, 0, addr, category);
        if (tags.Lookup(key).HasValue)
        {
            return tags.Lookup(key).Value;
        }
        return null;
    }

    /// <summary>
    /// Безопасная установка значения основного тега.
    /// </summary>
    /// <param name="addr">Адрес тега.</param>
    /// <param name="category">Категория тега.</param>
    /// <param name="value">Устанавливаемое значение.</param>
    public void TrySetTagValue(string addr, TagCategory category, object? value)
    {
        MainTag? tag = TryGetMainTag(addr, category);
        if (tag == null) return;
        tag.Value = value;
    }

    /// <summary>
    /// Безопасная установка значения субтега.
    /// </summary>
    /// <param name="addr">Адрес основного тега.</param>
    /// <param name="mainCategory">Категория основного тега.</param>
    /// <param name="subCategory">Категория субтега.</param>
    /// <param name="value">Устанавливаемое значение.</param>
    public void TrySetSubtagValue(string addr, TagCategory mainCategory, TagCategory subCategory, object? value)
    {
        var tag = TryGetMainTag(addr, mainCategory);
        if (tag == null) return;
        // The first subtag of the requested category is used. A missing tag or subtag is ignored
        // silently and nothing is set.
        var subtag = tag.Subtags.Items.FirstOrDefault(x => x.Category == subCategory);
        if (subtag == null) return;
        subtag.Value = value;
    }

    // Реализация IPseudoDriverHost
    int IPseudoDriverHost.DeviceId => DeviceId;

    /// <summary>
    /// Освобождает ресурсы драйвера.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            plugin?.Dispose();
        }
        base.Dispose(disposing);
    }

    // Получить значение по ключу из строки "ключ1=значение1;ключ2=значение2"
    private static string? TryGetKv(string? cleanDeviceAddr, string key)
    {
        if (string.IsNullOrWhiteSpace(cleanDeviceAddr)) return null;

        foreach (var part in cleanDeviceAddr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = part.IndexOf('=');
            // A part with no '=' or one that starts with '=' has no key and is skipped.
            if (idx <= 0) continue;

            var k = part[..idx].Trim();
            var v = part[(idx + 1)..].Trim();

            // The first matching key wins, and any later duplicate is ignored.
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // A key with a blank value is treated as absent, so GetRuleAddr falls through to
                // the next source.
                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
        }

        return null;
    }

    private static string GetRuleAddr(DeviceChannelMappingRule rule)
    {
        var devAddr = PseudoMapAddr.Parse(rule.DeviceAddr);

        // Address priority goes "name=" key in the device address, then TagAddr, then Name. For
        // example, "name=T1;x=2" gives "T1" whatever TagAddr holds.
        var addr = TryGetKv(devAddr.CleanDeviceAddr, "name");
        if (!string.IsNullOrWhiteSpace(addr))
            return addr;

        if (!string.IsNullOrWhiteSpace(rule.TagAddr))
            return rule.TagAddr;

        return rule.Name;
    }
}
