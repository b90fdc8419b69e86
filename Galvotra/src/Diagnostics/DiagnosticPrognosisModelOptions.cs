namespace Galvotra.Diagnostics;

/// <summary>
/// Параметры выбора модели экстраполяции состояния машины.
/// </summary>
/// <param name="Model">Тип модели прогнозирования.</param>
/// <param name="PolynomialPower">Степень полинома модели прогноза. Для линейной модели должна быть равна 1.</param>
/// <param name="MaxSearchDays">
/// Предельное количество дней, на которое будет продлеваться выбранная процедура экстраполяции.
/// </param>
public sealed record DiagnosticPrognosisModelOptions(
    DiagnosticPrognosisModel Model,
    int PolynomialPower,
    int MaxSearchDays = 3650)
{
    /// <summary>
    /// Параметры модели прогнозирования по умолчанию.
    /// </summary>
    public static DiagnosticPrognosisModelOptions Default { get; } = new(DiagnosticPrognosisModel.Linear, 1);
}
