/*
 * Defines a fixed, enum-like set of tag categories. Each static instance carries an integer id, a
 * code and a name passed to the base type, plus a short label, a default value type and writeable
 * and subtag flags. Categories with negative ids sit at device level, low ids are channel
 * measurements and settings, and most ids from 100 up are subtags that hang off a parent tag,
 * including nine repeated groups of limit (threshold) categories. GetSuitableSubtags reads a
 * parent's flags and value type to pick the subtag categories it may carry, and uses the limit
 * list built at the end. The two limit collections at the end are filled from the static fields
 * above them, so they depend on C# initializing static fields in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Metalama.Patterns.Observability;

namespace Galvotra.Tags;

/// <summary>
/// JSON reads and writes of this type go through EnumLikeJsonConverterViaCode. Constant is the
/// Metalama observability attribute that marks the type as immutable for that library's dependency
/// analysis.
/// </summary>
[JsonConverter(typeof(EnumLikeJsonConverterViaCode<TagCategory>))]
[Constant]
public sealed class TagCategory : EnumLikeBase<TagCategory>
{
	public const int MIN_TAG_CODE_LEN = 2; // 2 symbols min
	/// <summary>
	/// Matches the nine Limit1..Limit9 groups declared below. LimitCatsPerLevel holds this many
	/// bundles plus an empty slot at index 0, so its Count is 10.
	/// </summary>
	public const int MaxNumberOfLimitLevels = 9; // 9 limit levels supported
	public string Label { get; }
	/// <summary>
	/// Value type given at construction, or Float when the second constructor is used.
	/// GetSuitableSubtags branches on it.
	/// </summary>
	public TagValueType DefaultValueType { get; }
	/// <summary>
	/// GetSuitableSubtags tests this flag before the value type, so a writeable category gets only
	/// Info even when it is numeric.
	/// </summary>
	public bool IsWriteable { get; }
	/// <summary>
	/// A negative id means the category is not channel specific. Conn (-2), Tempr (-1) and the
	/// settings from -100 to -111 give false, while Speed (0), Cmd (27) and every id from 100 up
	/// give true.
	/// </summary>
	public bool IsChannelSpecific => Id >= 0;
	/// <summary>
	/// Set for categories that sit under another tag, and GetSuitableSubtags refuses to run on
	/// them. Not every id of 100 or more is a subtag: Aperture, Hyster and AggrAlarm pass false.
	/// </summary>
	public bool IsSubtag { get; }
	/// <summary>
	/// Private, so the static fields below are the only instances. The base receives id, code and
	/// name, and in this file the code is always nameof the field, so it equals the field name.
	/// </summary>
	private TagCategory(in int id, in string code, in string label, in string name, in TagValueType dataType, in bool isWriteable = false, in bool isSubtag = false) : base(id, code, name)
	{
		Label = label;
		DefaultValueType = dataType;
		IsWriteable = isWriteable;
		IsSubtag = isSubtag;
	}

	/// <summary>
	/// Overload for categories with Float values. The first constructor has no default for its
	/// value type, so a call like Gain's new(9, ..., true) can only bind here and true becomes
	/// isWriteable: Gain is a writeable, non-subtag Float category. Four-argument calls such as
	/// Tempr's also land here, with both flags false.
	/// </summary>
	private TagCategory(in int id, in string code, in string label, in string name, in bool isWriteable = false, in bool isSubtag = false) : this(id, code, label, name, TagValueType.Float, isWriteable, isSubtag)
	{
	}
	
	/// <summary>
	/// Returns a new array of the subtag categories that a tag of this category may own. Example:
	/// Speed (Float, read-only) yields Info, Override, Quality, Status, Archive, Minimum and
	/// Maximum plus the 57 limit categories, 64 in all. Cmd is Float but writeable, so it yields
	/// only Info. Conn (Bool) yields the five basic ones.
	/// </summary>
	public TagCategory[] GetSuitableSubtags()
	{
		// Subtags form a single level. Calling this on any category with IsSubtag set throws
		// InvalidOperationException rather than returning an empty array.
		if (IsSubtag)
			throw new InvalidOperationException("Subtags cannot have subtags");
		
		// Writeable parents such as Cmd, Gain or the writeable negative-id settings get just the
		// Info subtag, whatever their value type.
		if (IsWriteable)
			return [Info];
		
		// Only these three value types get range and limit subtags. Bool, String and any other
		// value type fall through to the short list below.
		if (DefaultValueType == TagValueType.Float || DefaultValueType == TagValueType.Int || DefaultValueType == TagValueType.Duration)
		{
			// Building a new list and copying it with ToArray leaves LimitCatsForChannels itself
			// untouched. The result holds 7 + 57 = 64 entries, with Minimum and Maximum before the
			// limit categories.
			var list = new List<TagCategory> { Info, Override, Quality, Status, Archive, Minimum, Maximum };
			list.AddRange(LimitCatsForChannels);
			return list.ToArray();
		}

		// Read-only parents with other value types, for example Conn, DevState or AggrAlarm, get
		// these five without Minimum, Maximum or limits.
		return [Info, Override, Quality, Status, Archive];
	}

	
	/// <summary>Команда</summary>
	public static readonly TagCategory Cmd         = new(27, nameof(Cmd), "Ком", "Команда", TagValueType.Float, true);

	/// <summary>
	/// Device-level categories, whose negative ids make IsChannelSpecific false. Tempr passes no
	/// value type, so it is Float.
	/// </summary>
	public static readonly TagCategory Conn        = new(-2, nameof(Conn), "Связь", "Наличие связи", TagValueType.Bool);
	public static readonly TagCategory DevState    = new(-3, nameof(DevState), "СостУстр", "Состояние устройства", TagValueType.String);
	public static readonly TagCategory Tempr       = new(-1, nameof(Tempr), "Темпр", "Температура устройства");

	/// <summary>
	/// Settings in the -100 range are also not channel specific. RunDataUpdates, ReadRateASV and
	/// TotalOpTime pass true and are writeable. RqTimeout through UInvCirc use the Float overload
	/// with both flags false, so they are read-only and GetSuitableSubtags gives them the numeric
	/// list.
	/// </summary>
	public static readonly TagCategory RunDataUpdates  = new(-100, nameof(RunDataUpdates), "СчитываниеДан", "Данные считываются автоматически", TagValueType.Bool, true);
	public static readonly TagCategory ReadRateASV     = new(-101, nameof(ReadRateASV), "ИнтервалДан", "Интервал между запросами данных", TagValueType.Duration, true);
	public static readonly TagCategory RqTimeout       = new(-103, nameof(RqTimeout), "Таймаут", "Таймаут выполнения запросов устройством");
	public static readonly TagCategory MinChannels     = new(-104, nameof(MinChannels), "МинРабКанАгр", "Минимальное количество работающих каналов агрегата");
	public static readonly TagCategory MaxDev          = new(-105, nameof(MaxDev), "МаксОтклСкор", "Максимальное отклонение виброскорости");
	public static readonly TagCategory UBreak          = new(-106, nameof(UBreak), "НапрРазрыв", "Порог напряжения разрыва цепи датчика");  
	public static readonly TagCategory UNorm           = new(-107, nameof(UNorm), "НапрНорм", "Порог напряжения нормального подключения");
	public static readonly TagCategory UInvCirc        = new(-108, nameof(UInvCirc), "НапрНевПодкл", "Порог напряжения неправильного подключения датчика");
	public static readonly TagCategory TotalOpTime     = new(-110, nameof(TotalOpTime), "НарабВсего", "Общая наработка", TagValueType.Duration, true);

	/// <summary>Скорость</summary>
	public static readonly TagCategory Speed       = new(0,  nameof(Speed), "Скор", "Виброскорость");
		/// <summary>Скорость НЧ</summary>
	public static readonly TagCategory SpeedLf     = new(1,  nameof(SpeedLf), "СкорНЧ", "Виброскорость НЧ");
	/// <summary>Вибропеермещение</summary>
	public static readonly TagCategory Shift       = new(2,  nameof(Shift), "Перем", "Виброперемещение");
	/// <summary>Виброускорение</summary>
	public static readonly TagCategory Accel       = new(3,  nameof(Accel), "Уск", "Виброускорение");
	/// <summary>Размах</summary>
	public static readonly TagCategory Range       = new(4,  nameof(Range), "Размах", "Размах");

	/// <summary>Напряжение</summary>
	public static readonly TagCategory Voltage     = new(5,  nameof(Voltage), "Напр", "Напряжение");
	
	/// <summary>Ток</summary>
	public static readonly TagCategory Curr        = new(23,  nameof(Curr), "Ток", "Ток");
	
	/// <summary>Мощность</summary>
	public static readonly TagCategory Power       = new(24,  nameof(Power), "Мощ", "Мощность");
	
	/// <summary>Давл</summary>
	public static readonly TagCategory Press       = new(25,  nameof(Press), "Давл", "Давление");

	/// <summary>Обороты</summary>
	public static readonly TagCategory Fo          = new(6,  nameof(Fo), "Обороты", "Оборотная частота");
	/// <summary>Фаза</summary>
	public static readonly TagCategory Phase       = new(7,  nameof(Phase), "Фаза", "Фаза на оборотной частоте");

	/// <summary>Код ошибки</summary>
	public static readonly TagCategory ErrCode     = new(8,  nameof(ErrCode), "Ошибка", "Код ошибки", TagValueType.Int);
	/// <summary>Технологический параметр</summary>
	public static readonly TagCategory Val         = new(21,  nameof(Val), "Знач", "Технологическое значение");
	/// <summary>Искривление ротора</summary>
	public static readonly TagCategory RotBend     = new(22,  nameof(RotBend), "КривРот", "Искривление ротора");

	/// <summary>Коэффициент усиления оцифровки</summary>
	public static readonly TagCategory Gain        = new(9,   nameof(Gain), "Усиление", "Коэффициент усиления сигнала", true);
	/// <summary>Чувствительность датчика</summary>
	public static readonly TagCategory Sens        = new(10,  nameof(Sens), "Чувствительност", "Чувствительность датчика", true);
	/// <summary>Поправка</summary>
	public static readonly TagCategory Offs        = new(11,  nameof(Offs), "Смещение", "Поправка (смещение)", true);

	/// <summary>Зона нечувствительности при записи в архив</summary>
	public static readonly TagCategory Aperture    = new(130, nameof(Aperture), "Апертура", "Зона нечувствительности при записи в архив", true);
	/// <summary>Гистерезис</summary>
	public static readonly TagCategory Hyster      = new(131, nameof(Hyster), "Гистерезис", "Гистерезис", true);

	/// <summary>
	/// Has a negative id (-111), so it is not channel specific even though it is declared among
	/// channel categories. It is writeable, so GetSuitableSubtags gives it only Info.
	/// </summary>
	public static readonly TagCategory LimitLvlCnt     = new(-111, nameof(LimitLvlCnt), "КолвоОгрУр", "Количество уровней ограничения", TagValueType.Int, true);
	
	/// <summary>Отсутствие выражения для канала</summary>
	public static readonly TagCategory NoExpr      = new(26, nameof(NoExpr), "НетВыражения", "Выражение для канала отсутствует");

	/// <summary>
	/// Here the last argument true makes each category a subtag. Enable and Override pass true for
	/// writeable as well, while Quality, Status and Info pass false and are read-only.
	/// </summary>
	public static readonly TagCategory Enable      = new(100, nameof(Enable), "Включен", "Разрешён для работы", TagValueType.Bool, true, true);
	public static readonly TagCategory Override    = new(101, nameof(Override), "Перекр", "Перекрывающее значение", TagValueType.String, true, true);
	/// <summary>
	/// Quality and Status are among the five subtags offered to every read-only parent. Enable,
	/// Interval and several other subtags here are not returned by GetSuitableSubtags at all.
	/// </summary>
	public static readonly TagCategory Quality     = new(102, nameof(Quality), "Качество", "Качество по OPC DA", TagValueType.Int, false, true);
	public static readonly TagCategory Status      = new(103, nameof(Status), "Статус", "Статус по OPC UA", TagValueType.Int, false, true);
	/// <summary>
	/// CheckLim, Alarmable (109) and Alarm (200) head LimitCatsForChannels, so numeric parents
	/// receive them together with the limit levels.
	/// </summary>
	public static readonly TagCategory CheckLim    = new(104, nameof(CheckLim), "Тревоги", "Контроль уставок", TagValueType.Bool, true, true);
	public static readonly TagCategory Info        = new(105, nameof(Info), "Инфо", "Информация по тегу", TagValueType.String, false, true);
	public static readonly TagCategory Maximum     = new(106, nameof(Maximum), "Максимум", "Верхняя граница значений", TagValueType.Float, true, true);
	public static readonly TagCategory Minimum     = new(107, nameof(Minimum), "Минимум", "Нижняя граница значений", TagValueType.Float, true, true);
	public static readonly TagCategory Interval    = new(108, nameof(Interval), "Интервал", "Интервал обновления данных", TagValueType.Duration, true, true);
	public static readonly TagCategory Alarmable   = new(109, nameof(Alarmable), "Сигнализация", "Генерировать ли тревоги", TagValueType.Bool, true, true);

	public static readonly TagCategory MeasUnit    = new(132, nameof(MeasUnit), "Ед. измерения", "Единица измерения", TagValueType.String, true, true);
	public static readonly TagCategory AvgPer      = new(135, nameof(AvgPer), "Период", "Период усреднения при расчете значения", TagValueType.Duration, true, true);
	/// <summary>
	/// Archive is a writeable Bool subtag and appears in both result lists of GetSuitableSubtags.
	/// </summary>
	public static readonly TagCategory Archive     = new(136, nameof(Archive), "Архив", "Сохранять ли данные в архиве", TagValueType.Bool, true, true);

	public static readonly TagCategory AggrTag = new(140, nameof(AggrTag), "AggrTag", "Тег агрегатора", TagValueType.String, true, true);
	public static readonly TagCategory AggrMsg0 = new(141, nameof(AggrMsg0), "AggrMsg0", "Сообщение (0 / ложь)", TagValueType.String, true, true);
	public static readonly TagCategory AggrMsg1 = new(142, nameof(AggrMsg1), "AggrMsg1", "Сообщение (1 / истина)", TagValueType.String, true, true);
	public static readonly TagCategory AggrInvert = new(143, nameof(AggrInvert), "AggrInvert", "Инверсия дискретного выхода", TagValueType.Bool, true, true);
	/// <summary>
	/// The final false makes AggrAlarm not a subtag, unlike its neighbours. As a read-only Bool
	/// category, its suitable subtags are the five basic ones.
	/// </summary>
	public static readonly TagCategory AggrAlarm = new(144, nameof(AggrAlarm), "AggrWarr", "Авария агрегатора", TagValueType.Bool, false, false);

	/// <summary>
	/// Its value type alone would put it in the numeric branch of GetSuitableSubtags, but because
	/// it is a subtag that method throws for it.
	/// </summary>
	public static readonly TagCategory RunUp = new(145, nameof(RunUp), "RunUp", "Период разгона", TagValueType.Duration, true, true);

	/// <summary>
	/// WorkHours to WorkBaseValues are read-only subtags (false, true). The last three carry String
	/// values.
	/// </summary>
	public static readonly TagCategory WorkHours = new(146, nameof(WorkHours), "WorkHours", "Наработка (ч)", TagValueType.Float, false, true);
	public static readonly TagCategory WorkStarts = new(147, nameof(WorkStarts), "WorkStarts", "Количество пусков", TagValueType.Int, false, true);
	public static readonly TagCategory WorkLastStart = new(148, nameof(WorkLastStart), "WorkLastStart", "Время последнего пуска", TagValueType.String, false, true);
	public static readonly TagCategory WorkMonthStats = new(149, nameof(WorkMonthStats), "WorkMonthStats", "Статистика по месяцам (JSON)", TagValueType.String, false, true);
	public static readonly TagCategory WorkBaseValues = new(150, nameof(WorkBaseValues), "WorkBaseValues", "Базовые значения входов (JSON)", TagValueType.String, false, true);

	/// <summary>
	/// Every trend category is a writeable subtag. Labels such as Mode or TrendN differ from the
	/// codes, which always equal the field name through nameof.
	/// </summary>
	public static readonly TagCategory TrendTag = new(151, nameof(TrendTag), "TrendTag", "Тег тренда", TagValueType.String, true, true);
	public static readonly TagCategory TrendMode = new(152, nameof(TrendMode), "Mode", "Режим тренда (Dif/Rel)", TagValueType.String, true, true);
	public static readonly TagCategory TrendPeriod = new(153, nameof(TrendPeriod), "TrendPrd", "Период расчёта тренда (окно)", TagValueType.Duration, true, true);
	public static readonly TagCategory TrendSamplBack = new(154, nameof(TrendSamplBack), "TrendN", "Количество отсчётов назад (если задано вместо периода)", TagValueType.Int, true, true);

	public static readonly TagCategory TrendStabPeriod = new(155, nameof(TrendStabPeriod), "StabPrd", "Период стабилизации (для канала стационарности)", TagValueType.Duration, true, true);
	public static readonly TagCategory TrendAvgPer = new(156, nameof(TrendAvgPer), "AvgPer", "Период усреднения для тренда", TagValueType.Duration, true, true);
	public static readonly TagCategory TrendAperture = new(157, nameof(TrendAperture), "Aperture", "Апертура (порог σ) для стационарности", TagValueType.Float, true, true);

	/// <summary>
	/// TrendMaximum and TrendMinimum are separate categories from Maximum (106) and Minimum (107),
	/// and only the latter two are offered by GetSuitableSubtags.
	/// </summary>
	public static readonly TagCategory TrendMaximum = new(158, nameof(TrendMaximum), "MaxLatch", "Защёлка по максимуму (>=)", TagValueType.Float, true, true);
	public static readonly TagCategory TrendMinimum = new(159, nameof(TrendMinimum), "MinLatch", "Защёлка по минимуму (<=)", TagValueType.Float, true, true);
	public static readonly TagCategory TrendHyster = new(160, nameof(TrendHyster), "Hyster", "Гистерезис для снятия защёлки", TagValueType.Float,true, true);
	/// <summary>
	/// Last of the trend group, which spans ids 151 to 161.
	/// </summary>
	public static readonly TagCategory TrendReset = new(161, nameof(TrendReset), "TrendReset", "Сброс защёлки тренда", TagValueType.Bool, true, true);

	/// <summary>
	/// Alarm is a read-only Int subtag listed in LimitCatsForChannels. ChState appears in neither
	/// list below.
	/// </summary>
	public static readonly TagCategory Alarm      = new(200, nameof(Alarm), "Тревога", "Уровень тревоги", TagValueType.Int, false, true);
	public static readonly TagCategory ChState    = new(201, nameof(ChState), "СостКанала", "Состояние канала", TagValueType.Int, false, true);

	// --- ПОРОГИ (0..9) ---

	// 1 порог
	public static readonly TagCategory Limit1      = new(210, nameof(Limit1), "Порог1", "Пройден порог 1", TagValueType.Bool, false, true);
	/// <summary>
	/// Each limit level N uses ids 200 + 10*N + k. k = 0 is the exceeded flag (a read-only Bool),
	/// and k = 1 to 5 are Hi, Lo, Delay, IsAlarm and Hyst, all writeable. For example, level 3's
	/// delay is 200 + 30 + 3 = 233.
	/// </summary>
	public static readonly TagCategory Limit1Hi    = new(211, nameof(Limit1Hi), "ВерхПорог1", "Верхний порог 1", TagValueType.Float, true, true);
	public static readonly TagCategory Limit1Lo    = new(212, nameof(Limit1Lo), "НизПорог1", "Нижний порог 1", TagValueType.Float, true, true);
	/// <summary>
	/// Delay is the only Duration member of each level. Hi, Lo and Hyst are Float, and IsAlarm is
	/// Bool.
	/// </summary>
	public static readonly TagCategory Limit1Delay = new(213, nameof(Limit1Delay), "Задерж1", "Задержка порога 1", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit1IsAlarm = new(214, nameof(Limit1IsAlarm), "Тревожный1", "Порог 1 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit1Hyst  = new(215, nameof(Limit1Hyst), "Гистерезис1", "Гистерезис порога 1", TagValueType.Float, true, true);

	// 2 порог
	public static readonly TagCategory Limit2      = new(220, nameof(Limit2), "Порог2", "Пройден порог 2", TagValueType.Bool, false, true);
	/// <summary>
	/// Level 2 repeats the layout of level 1 with every id raised by 10.
	/// </summary>
	public static readonly TagCategory Limit2Hi    = new(221, nameof(Limit2Hi), "ВерхПорог2", "Верхний порог 2", TagValueType.Float, true, true);
	public static readonly TagCategory Limit2Lo    = new(222, nameof(Limit2Lo), "НизПорог2", "Нижний порог 2", TagValueType.Float, true, true);
	public static readonly TagCategory Limit2Delay = new(223, nameof(Limit2Delay), "Задерж2", "Задержка порога 2", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit2IsAlarm = new(224, nameof(Limit2IsAlarm), "Тревожный2", "Порог 2 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit2Hyst  = new(225, nameof(Limit2Hyst), "Гистерезис2", "Гистерезис порога 2", TagValueType.Float, true, true);

	// 3 порог
	public static readonly TagCategory Limit3      = new(230, nameof(Limit3), "Порог3", "Пройден порог 3", TagValueType.Bool, false, true);
	public static readonly TagCategory Limit3Hi    = new(231, nameof(Limit3Hi), "ВерхПорог3", "Верхний порог 3", TagValueType.Float, true, true);
	public static readonly TagCategory Limit3Lo    = new(232, nameof(Limit3Lo), "НизПорог3", "Нижний порог 3", TagValueType.Float, true, true);
	public static readonly TagCategory Limit3Delay = new(233, nameof(Limit3Delay), "Задерж3", "Задержка порога 3", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit3IsAlarm = new(234, nameof(Limit3IsAlarm), "Тревожный3", "Порог 3 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit3Hyst  = new(235, nameof(Limit3Hyst), "Гистерезис3", "Гистерезис порога 3", TagValueType.Float, true, true);

	// 4 порог
	public static readonly TagCategory Limit4      = new(240, nameof(Limit4), "Порог4", "Пройден порог 4", TagValueType.Bool, false, true);
	/// <summary>
	/// Level 4 starts at 240. The same six-member pattern continues up to level 9.
	/// </summary>
	public static readonly TagCategory Limit4Hi    = new(241, nameof(Limit4Hi), "ВерхПорог4", "Верхний порог 4", TagValueType.Float, true, true);
	public static readonly TagCategory Limit4Lo    = new(242, nameof(Limit4Lo), "НизПорог4", "Нижний порог 4", TagValueType.Float, true, true);
	public static readonly TagCategory Limit4Delay = new(243, nameof(Limit4Delay), "Задерж4", "Задержка порога 4", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit4IsAlarm = new(244, nameof(Limit4IsAlarm), "Тревожный4", "Порог 4 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit4Hyst  = new(245, nameof(Limit4Hyst), "Гистерезис4", "Гистерезис порога 4", TagValueType.Float, true, true);

	// 5 порог
	public static readonly TagCategory Limit5      = new(250, nameof(Limit5), "Порог5", "Пройден порог 5", TagValueType.Bool, false, true);
	public static readonly TagCategory Limit5Hi    = new(251, nameof(Limit5Hi), "ВерхПорог5", "Верхний порог 5", TagValueType.Float, true, true);
	public static readonly TagCategory Limit5Lo    = new(252, nameof(Limit5Lo), "НизПорог5", "Нижний порог 5", TagValueType.Float, true, true);
	public static readonly TagCategory Limit5Delay = new(253, nameof(Limit5Delay), "Задерж5", "Задержка порога 5", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit5IsAlarm = new(254, nameof(Limit5IsAlarm), "Тревожный5", "Порог 5 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit5Hyst  = new(255, nameof(Limit5Hyst), "Гистерезис5", "Гистерезис порога 5", TagValueType.Float, true, true);

	// 6 порог
	public static readonly TagCategory Limit6      = new(260, nameof(Limit6), "Порог6", "Пройден порог 6", TagValueType.Bool, false, true);
	public static readonly TagCategory Limit6Hi    = new(261, nameof(Limit6Hi), "ВерхПорог6", "Верхний порог 6", TagValueType.Float, true, true);
	public static readonly TagCategory Limit6Lo    = new(262, nameof(Limit6Lo), "НизПорог6", "Нижний порог 6", TagValueType.Float, true, true);
	public static readonly TagCategory Limit6Delay = new(263, nameof(Limit6Delay), "Задерж6", "Задержка порога 6", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit6IsAlarm = new(264, nameof(Limit6IsAlarm), "Тревожный6", "Порог 6 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit6Hyst  = new(265, nameof(Limit6Hyst), "Гистерезис6", "Гистерезис порога 6", TagValueType.Float, true, true);

	// 7 порог
	public static readonly TagCategory Limit7      = new(270, nameof(Limit7), "Порог7", "Пройден порог 7", TagValueType.Bool, false, true);
	public static readonly TagCategory Limit7Hi    = new(271, nameof(Limit7Hi), "ВерхПорог7", "Верхний порог 7", TagValueType.Float, true, true);
	public static readonly TagCategory Limit7Lo    = new(272, nameof(Limit7Lo), "НизПорог7", "Нижний порог 7", TagValueType.Float, true, true);
	public static readonly TagCategory Limit7Delay = new(273, nameof(Limit7Delay), "Задерж7", "Задержка порога 7", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit7IsAlarm = new(274, nameof(Limit7IsAlarm), "Тревожный7", "Порог 7 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit7Hyst  = new(275, nameof(Limit7Hyst), "Гистерезис7", "Гистерезис порога 7", TagValueType.Float, true, true);

	// 8 порог
	public static readonly TagCategory Limit8      = new(280, nameof(Limit8), "Порог8", "Пройден порог 8", TagValueType.Bool, false, true);
	public static readonly TagCategory Limit8Hi    = new(281, nameof(Limit8Hi), "ВерхПорог8", "Верхний порог 8", TagValueType.Float, true, true);
	public static readonly TagCategory Limit8Lo    = new(282, nameof(Limit8Lo), "НизПорог8", "Нижний порог 8", TagValueType.Float, true, true);
	public static readonly TagCategory Limit8Delay = new(283, nameof(Limit8Delay), "Задерж8", "Задержка порога 8", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit8IsAlarm = new(284, nameof(Limit8IsAlarm), "Тревожный8", "Порог 8 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit8Hyst  = new(285, nameof(Limit8Hyst), "Гистерезис8", "Гистерезис порога 8", TagValueType.Float, true, true);

	// 9 порог
	public static readonly TagCategory Limit9      = new(290, nameof(Limit9), "Порог9", "Пройден порог 9", TagValueType.Bool, false, true);
	/// <summary>
	/// Level 9 is the last one. Both lists below are written out by hand, so a new level would not
	/// reach them unless added there as well.
	/// </summary>
	public static readonly TagCategory Limit9Hi    = new(291, nameof(Limit9Hi), "ВерхПорог9", "Верхний порог 9", TagValueType.Float, true, true);
	public static readonly TagCategory Limit9Lo    = new(292, nameof(Limit9Lo), "НизПорог9", "Нижний порог 9", TagValueType.Float, true, true);
	public static readonly TagCategory Limit9Delay = new(293, nameof(Limit9Delay), "Задерж9", "Задержка порога 9", TagValueType.Duration, true, true);
	public static readonly TagCategory Limit9IsAlarm = new(294, nameof(Limit9IsAlarm), "Тревожный9", "Порог 9 тревожный?", TagValueType.Bool, true, true);
	public static readonly TagCategory Limit9Hyst  = new(295, nameof(Limit9Hyst), "Гистерезис9", "Гистерезис порога 9", TagValueType.Float, true, true);
	
	/// <summary>
	/// Declared after every field it lists, because static readonly fields initialize in textual
	/// order. Moved above the Limit fields, it would be filled with nulls. It holds 3 + 9 × 6 = 57
	/// entries, which GetSuitableSubtags appends whole for numeric parents.
	/// </summary>
	public static readonly IReadOnlyList<TagCategory> LimitCatsForChannels = [
		CheckLim, Alarm, Alarmable,
		// Level 1
		Limit1, Limit1Hi, Limit1Lo, Limit1Delay, Limit1IsAlarm, Limit1Hyst,
		// Level 2
		Limit2, Limit2Hi, Limit2Lo, Limit2Delay, Limit2IsAlarm, Limit2Hyst,
		// Level 3
		Limit3, Limit3Hi, Limit3Lo, Limit3Delay, Limit3IsAlarm, Limit3Hyst,
		// Level 4
		Limit4, Limit4Hi, Limit4Lo, Limit4Delay, Limit4IsAlarm, Limit4Hyst,
		// Level 5
		Limit5, Limit5Hi, Limit5Lo, Limit5Delay, Limit5IsAlarm, Limit5Hyst,
		// Level 6
		Limit6, Limit6Hi, Limit6Lo, Limit6Delay, Limit6IsAlarm, Limit6Hyst,
		// Level 7
		Limit7, Limit7Hi, Limit7Lo, Limit7Delay, Limit7IsAlarm, Limit7Hyst,
		// Level 8
		Limit8, Limit8Hi, Limit8Lo, Limit8Delay, Limit8IsAlarm, Limit8Hyst,
		// Level 9
		Limit9, Limit9Hi, Limit9Lo, Limit9Delay, Limit9IsAlarm, Limit9Hyst
	];

	/// <summary>
	/// Groups the six categories of one limit level under role names. Exceeded is the read-only
	/// Bool flag and the other five are its writeable settings. Being a record, two bundles compare
	/// equal when their members do.
	/// </summary>
	public record LimitCatsBundle(TagCategory Exceeded, TagCategory Hi, TagCategory Lo, TagCategory TrgDelay, TagCategory IsAlarm, TagCategory Hysteresis);

	/// <summary>
	/// Index 0 holds null so that the index equals the level number: LimitCatsPerLevel[3].TrgDelay
	/// is Limit3Delay. Valid levels are 1 to MaxNumberOfLimitLevels, index 0 returns null, and an
	/// index of 10 or more throws. Like the list above, it must stay below the fields it
	/// references.
	/// </summary>
	public static readonly IReadOnlyList<LimitCatsBundle> LimitCatsPerLevel = [
		null!,
		new(Limit1, Limit1Hi, Limit1Lo, Limit1Delay, Limit1IsAlarm, Limit1Hyst),
		new(Limit2, Limit2Hi, Limit2Lo, Limit2Delay, Limit2IsAlarm, Limit2Hyst),
		new(Limit3, Limit3Hi, Limit3Lo, Limit3Delay, Limit3IsAlarm, Limit3Hyst),
		new(Limit4, Limit4Hi, Limit4Lo, Limit4Delay, Limit4IsAlarm, Limit4Hyst),
		new(Limit5, Limit5Hi, Limit5Lo, Limit5Delay, Limit5IsAlarm, Limit5Hyst),
		new(Limit6, Limit6Hi, Limit6Lo, Limit6Delay, Limit6IsAlarm, Limit6Hyst),
		new(Limit7, Limit7Hi, Limit7Lo, Limit7Delay, Limit7IsAlarm, Limit7Hyst),
		new(Limit8, Limit8Hi, Limit8Lo, Limit8Delay, Limit8IsAlarm, Limit8Hyst),
		new(Limit9, Limit9Hi, Limit9Lo, Limit9Delay, Limit9IsAlarm, Limit9Hyst),
	];
}
