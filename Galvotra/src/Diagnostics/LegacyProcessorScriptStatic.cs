namespace Galvotra.Diagnostics;

/// <summary>
/// Семантический вид значения, произведённого legacy-процессором.
/// </summary>
public enum ProcessorValueKind
{
	/// <summary>
	/// Вид значения не установлен и не должен использоваться для выбора формата.
	/// </summary>
	Unknown,

	/// <summary>
	/// Вибрационная величина, например СКЗ или пиковый размах.
	/// </summary>
	Vibration,

	/// <summary>
	/// Перемещение в линейных единицах длины.
	/// </summary>
	Displacement,

	/// <summary>
	/// Температура в градусах Цельсия.
	/// </summary>
	TemperatureC,

	/// <summary>
	/// Температура в градусах Фаренгейта.
	/// </summary>
	TemperatureF,

	/// <summary>
	/// Полученная из спектра частота вращения ротора.
	/// </summary>
	RotationFrequency,

	/// <summary>
	/// Полученная из спектра передаточная частота.
	/// </summary>
	TransmissionFrequency,

	/// <summary>
	/// Полученная из спектра частота зацепления.
	/// </summary>
	GearMeshFrequency,

	/// <summary>
	/// Значение взаимного фазового сдвига.
	/// </summary>
	Phase,

	/// <summary>
	/// Дискретный результат оценки состояния подшипника в баллах.
	/// </summary>
	BearingCondition,

	/// <summary>
	/// Показатель превышения относительно спектра.
	/// </summary>
	Excess,

	/// <summary>
	/// Отношение между спектральным и сигнальным размахом пиков.
	/// </summary>
	Peak,

	/// <summary>
	/// Параметр тренда.
	/// </summary>
	Trend,
}

/// <summary>
/// Вид данных, на который направлена обработка полосы.
/// </summary>
[Flags]
public enum ProcessorDirectionMask
{
	/// <summary>
	/// Направление данных не задано.
	/// </summary>
	None = 0,

	/// <summary>
	/// Требуются спектры или сигналы вертикального направления.
	/// </summary>
	Vertical = 0x1,

	/// <summary>
	/// Требуются спектры или сигналы горизонтального направления.
	/// </summary>
	Horizontal = 0x2,

	/// <summary>
	/// Требуются спектры или сигналы осевого направления.
	/// </summary>
	Axial = 0x4,

	/// <summary>
	/// Данные могут относиться к любому направлению.
	/// </summary>
	Any = Vertical | Horizontal | Axial
}

/// <summary>
/// Ожидаемый вид входных данных для запуска процессора.
/// </summary>
public enum ProcessorInputKind
{
	/// <summary>
	/// Входные данные не заданы.
	/// </summary>
	Unknown,

	/// <summary>
	/// Скалярные результаты предыдущих обработок.
	/// </summary>
	Scalar,

	/// <summary>
	/// Ординарные, усилительные или полные спектры.
	/// </summary>
	Spectrum,

	/// <summary>
	/// Сигналы измерений против ангулярных данных.
	/// </summary>
	Signal,

	/// <summary>
	/// Данные, введённые вручную или рассчитанные программно.
	/// </summary>
	Manual
}

/// <summary>
/// Вид спектра, поддерживаемый правилом алгоритма.
/// </summary>
public enum ProcessorSpectrumMode
{
	/// <summary>
	/// Подходят любые данные спектра.
	/// </summary>
	Any,

	/// <summary>
	/// Требуются ординарные спектры.
	/// </summary>
	Ordinary,

	/// <summary>
	/// Требуются усилительные спектры.
	/// </summary>
	Envelope,

	/// <summary>
	/// Требуются полные спектры.
	/// </summary>
	Full
}

/// <summary>
/// Результат вычисления одного ядра алгоритма.
/// </summary>
public enum ProcessorScriptStatus
{
	/// <summary>
	/// Ядро не создано или не выполнялось.
	/// </summary>
	Empty,

	/// <summary>
	/// Ядро выполнило все доступные данные без ошибки.
	/// </summary>
	Success,

	/// <summary>
	/// Ядро найдено, но не поддерживается нормализованной легаси-схемой.
	/// </summary>
	Unsupported
}
