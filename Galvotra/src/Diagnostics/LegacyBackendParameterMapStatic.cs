namespace Galvotra.Diagnostics;

/// <summary>
/// Решение Legacy Backend о перссии данных по параметру Unit-диагностики.
/// </summary>
public enum LegacyBackendParameterMapKind
{
	/// <summary>
	/// Значение берётся напрямую из одного legacy-диагностического канала.
	/// </summary>
	Direct,

	/// <summary>
	/// Значение является рассчитанным суррогатом 
	/// и не должно быть записано как измерение legacy.
	/// </summary>
	Derived,

	/// <summary>
	/// Значение является служебной диагностикой перссии.
	/// </summary>
	Diagnostic
}

/// <summary>
/// Уровень достоверности решения о перссии из legacy IP/channel.
/// </summary>
public enum LegacyBackendParameterMapConfidence
{
	/// <summary>
	/// Прямое или почти прямое соответствие без эвристик.
	/// </summary>
	High = 2,

	/// <summary>
	/// Соответствие подтверждено тегом, но зависит от точного legacy mapping.
	/// </summary>
	Medium = 1,

	/// <summary>
	/// Решение является эвристическим и требует синтетической проверки.
	/// </summary>
	Low = 0
}

/// <summary>
/// Поддержка параметра в переходной DTO-модели диагностических результатов.
/// </summary>
public enum LegacyUnitModelSupportStatus
{
	/// <summary>
	/// Параметр можно заполнить прямо или с документированным расчётом.
	/// </summary>
	Supported,

	/// <summary>
	/// Параметр требует нового IP-overlay или заранее материализованных source-данных.
	/// </summary>
	Conditional,

	/// <summary>
	/// Параметр нельзя получить из legacy NDT-данных без нового IP/channel.
	/// </summary>
	Unsupported
}

/// <summary>
/// Базовые признаки обработки диагностического канала в legacy Backend.
/// </summary>
[Flags]
public enum LegacyProcFlags : long
{
	/// <summary>
	/// Обработка без специальных флагов.
	/// </summary>
	None = 0,

	/// <summary>
	/// Работа по всей диагностической полосе.
	/// </summary>
	AllFreq = 0x1,

	/// <summary>
	/// Работа в низкочастотной части полосы.
	/// </summary>
	LowFreq = 0x2,

	/// <summary>
	/// Низкочастотная граница с более высоким плечом.
	/// </summary>
	LowHigh = 0x4,

	/// <summary>
	/// Высокочастотная граница с более низким плечом.
	/// </summary>
	HighLow = 0x8,

	/// <summary>
	/// Работа в высокочастотной части полосы.
	/// </summary>
	HighFreq = 0x10,

	/// <summary>
	/// Маска диапазонов частотных точек.
	/// </summary>
	FreqMask = AllFreq | LowFreq | LowHigh | HighLow | HighFreq,

	/// <summary>
	/// Левое плечо работает по частотному диапазону.
	/// </summary>
	LeftUseFreq = 0x20,

	/// <summary>
	/// Правое плечо работает по частотному диапазону.
	/// </summary>
	RightUseFreq = 0x40,

	/// <summary>
	/// Обработка только половины зоны без целой полосы.
	/// </summary>
	HalfZone = 0x80,

	/// <summary>
	/// Маска семантики диапазона канала.
	/// </summary>
	BoundMask = LeftUseFreq | RightUseFreq | HalfZone,

	/// <summary>
	/// Обработка включает гармоники.
	/// </summary>
	FullSpectra = 0x100,

	/// <summary>
	/// Левое плечо не расширяется при вычислении.
	/// </summary>
	NoLeftExt = 0x200,

	/// <summary>
	/// Правое плечо не расширяется при вычислении.
	/// </summary>
	NoRightExt = 0x400,

	/// <summary>
	/// Усреднение использует широкий диапазон боковых полос.
	/// </summary>
	AvgWide = 0x800,

	/// <summary>
	/// Амплитуда выравнивается только с гармониками пиков.
	/// </summary>
	PeakMatchHarm = 0x1000,

	/// <summary>
	/// Использовать расширенный ratio-расчёт.
	/// </summary>
	RatioWide = 0x2000,

	/// <summary>
	/// Проверка амплитуды пиков не выполняется.
	/// </summary>
	NoAmplCheck = 0x4000,

	/// <summary>
	/// Маска расширенных признаков обработки.
	/// </summary>
	OtherMask = NoLeftExt | NoRightExt | AvgWide | PeakMatchHarm | RatioWide | NoAmplCheck,

	/// <summary>
	/// Спектр в порядковых данных.
	/// </summary>
	OrdSpectra = 0x8000,

	/// <summary>
	/// Спектр в случайных данных.
	/// </summary>
	RndSpectra = 0x10000,

	/// <summary>
	/// Маска типа спектра.
	/// </summary>
	TypeMask = OrdSpectra | RndSpectra | FullSpectra,

	/// <summary>
	/// Вертикальный спектр.
	/// </summary>
	VertSpectra = 0x20000,

	/// <summary>
	/// Горизонтальный спектр.
	/// </summary>
	HorzSpectra = 0x40000,

	/// <summary>
	/// Осевой спектр.
	/// </summary>
	AxialSpectra = 0x80000,

	/// <summary>
	/// Спектры по всем исследуемым направлениям.
	/// </summary>
	AllDirSpectra = VertSpectra | HorzSpectra | AxialSpectra,

	/// <summary>
	/// Маска спектров по направлениям.
	/// </summary>
	DirMask = AllDirSpectra,

	/// <summary>
	/// Спектр скорости.
	/// </summary>
	SpeedSpectra = 0x100000,

	/// <summary>
	/// Спектр смещения.
	/// </summary>
	ShiftSpectra = 0x200000,

	/// <summary>
	/// Маска единиц данных спектра.
	/// </summary>
	UnitsMask = SpeedSpectra | ShiftSpectra,

	/// <summary>
	/// Температура в градусах Цельсия.
	/// </summary>
	TempC = 0x400000,

	/// <summary>
	/// Температура в градусах Фаренгейта.
	/// </summary>
	TempF = 0x800000,

	/// <summary>
	/// Маска единиц температуры.
	/// </summary>
	TempMask = TempC | TempF,

	/// <summary>
	/// Скалярное состояние подшипника.
	/// </summary>
	ScalarBearingCondition = 0x1000000,

	/// <summary>
	/// Скалярная вибрация.
	/// </summary>
	ScalarVibration = 0x2000000,

	/// <summary>
	/// Скалярная температура.
	/// </summary>
	ScalarTemp = 0x4000000,

	/// <summary>
	/// Скалярная частота.
	/// </summary>
	ScalarFreq = 0x8000000,

	/// <summary>
	/// Скалярный фазовый показатель.
	/// </summary>
	ScalarPhase = 0x10000000,

	/// <summary>
	/// Скалярный показатель превышения.
	/// </summary>
	ScalarExcess = 0x20000000,

	/// <summary>
	/// Скалярный контекст пиков.
	/// </summary>
	ScalarPeak = 0x40000000,

	/// <summary>
	/// Скалярный тренд.
	/// </summary>
	ScalarTrend = 0x80000000L,

	/// <summary>
	/// Маска скалярных признаков.
	/// </summary>
	ScalarMask = ScalarBearingCondition | ScalarVibration | ScalarTemp | ScalarFreq | ScalarPhase | ScalarExcess | ScalarPeak | ScalarTrend
}

/// <summary>
/// Схема обработки диагностического канала legacy Backend.
/// </summary>
public enum LegacyProcScheme
{
	/// <summary>
	/// Пользовательская схема.
	/// </summary>
	User = 1,

	/// <summary>
	/// Схема RMS.
	/// </summary>
	Rms = 2,

	/// <summary>
	/// Схема A.
	/// </summary>
	A = 4,

	/// <summary>
	/// Схема R.
	/// </summary>
	R = 5,

	/// <summary>
	/// Схема D.
	/// </summary>
	D = 6,

	/// <summary>
	/// Схема M.
	/// </summary>
	M = 7,

	/// <summary>
	/// Схема Excess.
	/// </summary>
	Excess = 8,

	/// <summary>
	/// Схема Slide.
	/// </summary>
	Slide = 9,

	/// <summary>
	/// Схема Tech.
	/// </summary>
	Tech = 10,

	/// <summary>
	/// Схема Scalar.
	/// </summary>
	Scalar = 11,

	/// <summary>
	/// Схема Signal RMS.
	/// </summary>
	SignalRms = 12,

	/// <summary>
	/// Схема Signal Peak.
	/// </summary>
	SignalPeak = 13
}
