using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Прогноз технического состояния выбранной группы дефектов.
/// </summary>
/// <param name="Group">Техническая группа дефектов.</param>
/// <param name="IsSupported">Есть ли достаточная история для построения прогноза.</param>
/// <param name="CurrentState">Текущее техническое состояние выбранной группы дефектов.</param>
/// <param name="ForecastState">Прогнозируемое состояние на выбранную дату.</param>
/// <param name="CurrentSeverity">Текущая степень ухудшения в диапазоне 0..100.</param>
/// <param name="ForecastSeverity">Прогнозируемая степень ухудшения в диапазоне 0..100.</param>
/// <param name="SlopePerDay">Скорость ухудшения состояния в сутки.</param>
/// <param name="HistoryCount">Количество точек истории состояния.</param>
/// <param name="ModelName">Название выбранной модели прогнозирования.</param>
/// <param name="PolynomialPower">Степень полинома выбранной полиномиальной модели. Для линейной модели равна 1.</param>
/// <param name="TopDefects">Вклад наиболее значимых дефектов.</param>
/// <param name="Comment">Краткий комментарий для отчёта.</param>
public sealed record DiagnosticDefectGroupPrognosis(
    string Group,
    bool IsSupported,
    FaultState CurrentState,
    FaultState ForecastState,
    double CurrentSeverity,
    double ForecastSeverity,
    double SlopePerDay,
    int HistoryCount,
    string ModelName,
    int PolynomialPower,
    IReadOnlyList<DiagnosticStateContribution> TopDefects,
    string Comment);
