namespace Galvotra.Vk;

/// <summary>
/// Monitoring thresholds and polling timings. Every property is init-only, so an instance cannot
/// change after construction.
/// </summary>
public class VkParameters
{
    /// <summary>
    /// Shared instance with the defaults below: 800 ms poll, 20 s timeout, 0.5 speed deviation
    /// (50%). Being immutable, it can be handed to every parsed profile.
    /// </summary>
    public readonly static VkParameters Default = new ();

    /// <summary>
    /// Обязательное число рабочих каналов (не выдавать переход в нормальный режим,
    /// если число рабочих каналов меньше)
    /// - 1 - минимальное рабочее число каналов.
    /// </summary>
    public int MinWorkingChannels { get; init; }

    /// <summary>
    /// INTERVAL
    /// - время интервала (в мс) между опросами данных.
    /// </summary>
    public TimeSpan DataPollInterval { get; init; } = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// REQUEST_TIMEOUT
    /// - таймаут ответа
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// SPEED_DEV
    /// - максимальное отклонение скорости вращения ротора при его
    /// испытаниях от скорости в звене системы (дробная часть от скорости, коэффициент, напр. 0.1 для 10% отклонения)
    /// </summary>
    public float MaxSpeedDeviation { get; init; } = 0.5f;

    /// <summary>
    /// Разомкнутая цепь — это состояние цепи ИВС, когда превышено значение напряжения в цепи ИВС
    /// CIRCUIT_BREAK_V
    /// Начиная с v2 напряжение в воздушном зазоре выражается далее в абсолютных единицах
    /// (с учетом коэффициента преобразования АЦП 4096 значений = 10 вольт, т. е. 1 ед. = 2.44_ мВ), а не дробных в [0; 1].
    /// </summary>
    public float CircuitBreakVoltage { get; init; } = 0.8f;

    /// <summary>
    /// NORM_V
    /// Число, меньше которого напряжение на датчиках относительного
    /// положения, выраженное в вольтах считается нормальным. 
    /// </summary>
    public float NormalVoltage { get; init; } = 0.2f;

    /// <summary>
    /// INVERT
    /// При смещении ВУ или неправильной установке датчиков ДОРП может появиться такое
    /// напряжение, при котором ВУ, не переходя в цепь ИВС, переходит на вход ВД,
    /// что невозможно в реальном используемом электрическом круге.
    /// ВУ выдает в таких случаях сообщения о том, что такое напряжение может быть 
    /// вызвано неправильным включением датчиков.
    /// Параметром INVERT задается напряжение, при котором ВУ не будет выдавать 
    /// эти сообщения.
    /// </summary>
    public float IncorrectInstallationVoltage { get; init; } = -0.5f;
}
