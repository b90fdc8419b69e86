namespace Galvotra.Opc;

/// <summary>
/// Задаёт OPC DA v1 QualityStatus для значения тега в клиентской записи.
/// </summary>
public enum OpcDaStatus : byte
{
	/// <summary>
	/// Плохое качество значения.
	/// </summary>
	Bad = 0x00,

	/// <summary>
	/// Ошибка конфигурации источника.
	/// </summary>
	ConfigError = 0x04,

	/// <summary>
	/// Нет связи с источником.
	/// </summary>
	NotConnected = 0x08,

	/// <summary>
	/// Ошибка устройства или источника.
	/// </summary>
	DeviceError = 0x0C,

	/// <summary>
	/// Ошибка сенсора или недоступное значение.
	/// </summary>
	SensorFailure = 0x10,

	/// <summary>
	/// Последнее известное значение при потере связи.
	/// </summary>
	LastKnown = 0x14,

	/// <summary>
	/// Нет связи с устройством без пояснения источника.
	/// </summary>
	CommFailure = 0x18,

	/// <summary>
	/// Значение недоступно из-за ручного отключения записи.
	/// </summary>
	OutOfService = 0x1C,

	/// <summary>
	/// Значение ещё недоступно из-за начала публикации.
	/// </summary>
	WaitingForInitialData = 0x20,

	/// <summary>
	/// Неопределённое качество значения.
	/// </summary>
	Uncertain = 0x40,

	/// <summary>
	/// Последнее полезное значение после потери связи.
	/// </summary>
	LastUsable = 0x44,

	/// <summary>
	/// Нужна калибровка сенсора.
	/// </summary>
	SensorCal = 0x50,

	/// <summary>
	/// Значение выходит за допустимый диапазон калибровки.
	/// </summary>
	EguExceeded = 0x54,

	/// <summary>
	/// Нормальное значение, но канал неустойчив.
	/// </summary>
	SubNormal = 0x58,

	/// <summary>
	/// Хорошее качество без нарушения порога.
	/// </summary>
	Good = 0xC0,

	/// <summary>
	/// Хорошее значение с превышением порога 1.
	/// </summary>
	GoodLimit1Exceeded = 0xC9,

	/// <summary>
	/// Хорошее значение с превышением порога 2.
	/// </summary>
	GoodLimit2Exceeded = 0xCA,

	/// <summary>
	/// Хорошее значение с превышением порога 3.
	/// </summary>
	GoodLimit3Exceeded = 0xCB,

	/// <summary>
	/// Хорошее значение с превышением порога 4.
	/// </summary>
	GoodLimit4Exceeded = 0xCC,

	/// <summary>
	/// Хорошее значение с превышением порога 5.
	/// </summary>
	GoodLimit5Exceeded = 0xCD,

	/// <summary>
	/// Хорошее значение с превышением порога 6.
	/// </summary>
	GoodLimit6Exceeded = 0xCE,

	/// <summary>
	/// Хорошее значение с превышением порога 7.
	/// </summary>
	GoodLimit7Exceeded = 0xCF,

	/// <summary>
	/// Хорошее значение с превышением порога 8.
	/// </summary>
	GoodLimit8Exceeded = 0xD0,

	/// <summary>
	/// Хорошее значение с превышением порога 9.
	/// </summary>
	GoodLimit9Exceeded = 0xD1,

	/// <summary>
	/// Значение получено через локальное переопределение.
	/// </summary>
	LocalOverride = 0xD8,

	/// <summary>
	/// Маска бит качества.
	/// </summary>
	Mask = 0xFC
}
