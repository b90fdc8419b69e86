using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// План проверки по одному диагностическому состоянию.
/// </summary>
/// <param name="StateId">Идентификатор состояния.</param>
/// <param name="StateName">Имя состояния.</param>
/// <param name="StatePointNo">Точечный номер состояния.</param>
/// <param name="StateBlockName">Имя блока состояния.</param>
/// <param name="ResultKind">Тип результата диагностики.</param>
/// <param name="VerificationPriority">Приоритет проверки.</param>
/// <param name="DsStateStatus">Статус состояния в DS.</param>
/// <param name="ConfidenceStatus">Статус достоверности проверки.</param>
/// <param name="ExactExceedCount">Число точных прямых превышений.</param>
/// <param name="ExactNormalCount">Число точных нормальных состояний.</param>
/// <param name="ExactNoDataCount">Число точных отсутствий данных.</param>
/// <param name="CandidateExceedCount">Число кандидатных превышений.</param>
/// <param name="CandidateNormalCount">Число кандидатных нормальных состояний.</param>
/// <param name="CandidateNoDataCount">Число кандидатных отсутствий данных.</param>
/// <param name="ConfirmingExactUserParameters">Точные параметры-подтверждения.</param>
/// <param name="CandidateUserParameters">Кандидатные параметры-подтверждения.</param>
/// <param name="ManualCheckAction">Действие для ручной проверки.</param>
/// <param name="Reason">Причина проверки.</param>
public sealed record LegacyUnitModelDiagnosisResultPlanItem(
    int StateId,
    string StateName,
    int? StatePointNo,
    string StateBlockName,
    string ResultKind,
    string VerificationPriority,
    string DsStateStatus,
    string ConfidenceStatus,
    int ExactExceedCount,
    int ExactNormalCount,
    int ExactNoDataCount,
    int CandidateExceedCount,
    int CandidateNormalCount,
    int CandidateNoDataCount,
    IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> ConfirmingExactUserParameters,
    IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> CandidateUserParameters,
    string ManualCheckAction,
    string Reason);
