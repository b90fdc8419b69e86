using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using LinqToDB;
using LinqToDB.Data;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace Galvotra.Diagnostics;

/// <summary>Настройки выгрузки обработанных измерений DIAGNOSTIC.DAT</summary>
/// <param name="Uid">UID главного источника данных DAT.</param>
/// <param name="DiagnosticRouteId">Идентификатор попытки/маршрута Diagnostic.</param>
/// <param name="Date">Дата/время попытки диагностики.</param>
/// <param name="LatestOnly">Выгрузить только последнюю подходящую запись.</param>
/// <param name="IncludeSamples">Включать ли полные координаты и readings в export.</param>
/// <param name="MaxSamplesPerRecord">Ограничение числа включаемых readings на запись; 0 — все.</param>
/// <param name="MaxNonFiniteExamplesPerRecord">Сколько примеров non-finite-значений включать в readings.</param>
/// <param name="InspectionOptions">Настройки распаковки/разбора DAT-архива.</param>
public sealed record DiagnosticLegacyDat1MeasurementExportOptions(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    DateTimeOffset? Date = null,
    Boolean LatestOnly = false,
    Boolean IncludeSamples = true,
    Int32 MaxSamplesPerRecord = 0,
    Int32 MaxNonFiniteExamplesPerRecord = 8,
    DiagnosticLegacyDat1InspectionOptions? InspectionOptions = null);

/// <summary>Полный export обработанных <c>*_DRY_RUN.json</c> измерений из DIAGNOSTIC.DAT.</summary>
/// <param name="SourceName">Имя исходного файла/источника.</param>
/// <param name="ArchiveEntryName">Имя выбранной записи внутри DAT-архива.</param>
/// <param name="Summary">Краткая сводка баз данных и метаданных архива.</param>
/// <param name="RouteIndex">Индекс маршрутов по телеграмме АМС в SQLite-метаданных.</param>
/// <param name="Input">Общий формат входа для OpenSort/PIK/PRP-Create.</param>
/// <param name="Records">Обработанные записи измерений с координатами и readings.</param>
/// <param name="Recommendations">Практические рекомендации по выгрузке и анализу.</param>
public sealed record DiagnosticLegacyDat1MeasurementExport(
    String SourceName,
    String ArchiveEntryName,
    DiagnosticLegacyDat1MeasurementExportSummary Summary,
    DiagnosticLegacyDat1MeasurementRouteIndex RouteIndex,
    DiagnosticLegacyDryRunInput Input,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementRecord> Records,
    IReadOnlyList<String> Recommendations);
