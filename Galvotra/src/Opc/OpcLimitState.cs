namespace Galvotra.Opc;

/// <summary>
/// Задаёт состояние ограничения OPC DA v1 в младших битах качества.
/// </summary>
public enum OpcLimitState : byte
{
	/// <summary>
	/// Значение в пределах ограничений.
	/// </summary>
	Ok = 0x00,
	None = Ok,

	/// <summary>
	/// Значение ниже нижнего ограничения.
	/// </summary>
	Low = 0x01,

	/// <summary>
	/// Значение выше верхнего ограничения.
	/// </summary>
	High = 0x02,

	/// <summary>
	/// Значение постоянно.
	/// </summary>
	Const = 0x03,

	/// <summary>
	/// Маска бит ограничения.
	/// </summary>
	Mask = 0x03
}
