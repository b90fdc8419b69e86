namespace Galvotra.Diagnostics;

/// <summary>
/// Техническое состояние по результату диагностики; значения упорядочены по тяжести и хранятся в БД числом.
/// </summary>
public enum FaultState
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3
}
