using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Историческая точка оценки технического состояния на выбранную дату.
/// </summary>
/// <param name="Date">Дата оценки состояния.</param>
/// <param name="State">Техническое состояние на дату.</param>
/// <param name="SeverityScore">Степень ухудшения состояния на дату в диапазоне 0..100.</param>
/// <param name="Contributions">Вклад центральной диагностики и дефектных групп в состояние на выбранную дату.</param>
public sealed record DiagnosticPrognosisHistoryPoint(
    DateOnly Date,
    FaultState State,
    double SeverityScore,
    IReadOnlyList<DiagnosticStateContribution>? Contributions = null);
