/*
 * Turns a DiagnosticLegacyUnitModelSyncReport into two text exports: a Markdown document for
 * people to read and a flat CSV for tools. ToMarkdown writes a bullet list of header counters,
 * then one optional section per report collection. A section is skipped when its collection is
 * empty, and most per-item tables stop at a fixed row count with a trailing "..." row that gives
 * the remainder. ToCsv writes one header row and then every item of twelve collections without
 * truncation, fitting each section into the same 24 columns. Both exports first drop
 * service-frequency parameters from the main parameter list, so those parameters appear only in
 * their own section; all numbers use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Galvotra.Diagnostics;

/// <summary>
/// Holds no state of its own. Every call works only from its report argument, and the private
/// helpers below are pure string formatters shared by both exports.
/// </summary>
public static class DiagnosticLegacyUnitModelSyncExporter
{
    /// <summary>
    /// Builds the whole Markdown text in one StringBuilder. Sections appear in a fixed order, and
    /// each one is guarded by a Count check on its collection, so an empty report yields only the
    /// title and the header bullet list.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacyUnitModelSyncReport report)
    {
        // Only the report itself is null-checked. Its collections are read through .Count and
        // foreach with no null guard, so each of them must be non-null.
        ArgumentNullException.ThrowIfNull(report);

        // Both filtered arrays are computed once, up front. The parameter section and the ДС->ДП
        // binding section read these arrays rather than the raw report lists. The header counters
        // still come from the report's precomputed totals, so those totals may include the
        // excluded service-frequency items.
        var parameters = ExcludeServiceFrequencyParameters(report);
        var stateBindings = ExcludeServiceFrequencyStateBindings(report);
        var sb = new StringBuilder();
        sb.AppendLine("# ДИЭС: агрегатная модель диагностирования старого ДИЭС");
        sb.AppendLine();
        // Missing identity fields are shown as "*" so the bullet never ends empty; Escape keeps a
        // pipe or line break in a name from breaking the layout.
        sb.AppendLine($"- Агрегат: {Escape(report.UnitId ?? "*")}");
        sb.AppendLine($"- Имя агрегата: {Escape(report.UnitName ?? "*")}");
        // The optional archive id and date also fall back to "*". The date uses the "O" round-trip
        // pattern with the invariant culture, so its text is the same on every machine.
        sb.AppendLine($"- Архив диагностирования: {report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? "*"}");
        sb.AppendLine($"- Дата диагностирования: {report.SelectedDiagnosisDate?.ToString("O", CultureInfo.InvariantCulture) ?? "*"}");
        // The hash goes inside backticks so it renders as inline code. It has no null fallback
        // here, but Escape turns null into an empty string.
        sb.AppendLine($"- Hash конфигурационного снимка: `{Escape(report.ConfigHash)}`");
        sb.AppendLine($"- Агрегатов в источнике: {report.UnitCountInSource.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- ДП выбранного агрегата: {report.DiagnosisParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- ДС выбранного агрегата: {report.DiagnosisStateCount.ToString(CultureInfo.InvariantCulture)}");
        // Four binding counters share one bullet and are separated by "; ". Each is a separate
        // report property, so their sum need not match any list count shown later.
        sb.AppendLine($"- Связки ДС->ДП: из конфигурации={report.ReferenceStateConfigBindingCount.ToString(CultureInfo.InvariantCulture)}; архивных кандидатов={report.ArchiveStateBindingCandidateCount.ToString(CultureInfo.InvariantCulture)}; служебных частотных ДП={report.ServiceFrequencyParameterCount.ToString(CultureInfo.InvariantCulture)}; требуют чтения конфигурации={report.UnknownBindingCount.ToString(CultureInfo.InvariantCulture)}");
        // Unlike the neighbouring bullets, this count is read from the BindingGaps list itself. It
        // therefore always equals the "Всего" line of the gap section further down.
        sb.AppendLine($"- Проблемные связки ДС->ДП: {report.BindingGaps.Count.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Справочные ДП: найдено={report.ReferenceMatchedParameterCount.ToString(CultureInfo.InvariantCulture)}; по id={report.ReferenceIdMatchedParameterCount.ToString(CultureInfo.InvariantCulture)}; по названию/типу={report.ReferenceSignatureMatchedParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Элементы маршрута агрегата: {report.UnitRouteItemCount.ToString(CultureInfo.InvariantCulture)}; включено={report.EnabledRouteItemCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Акустические записи агрегата: {report.AcousticFunctionCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Входные данные ДП: доступны={report.InputAvailableParameterCount.ToString(CultureInfo.InvariantCulture)}; по маршруту={report.InputAvailableViaRouteItemParameterCount.ToString(CultureInfo.InvariantCulture)}; по архивной акустике={report.InputAvailableViaAcousticParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Поддержка ДП Backend: поддержано={report.SupportedParameterCount.ToString(CultureInfo.InvariantCulture)}; условно={report.ConditionalParameterCount.ToString(CultureInfo.InvariantCulture)}; неподдержано={report.UnsupportedParameterCount.ToString(CultureInfo.InvariantCulture)}");
        // The blank line ends the bullet list, so the next "##" heading starts a new block rather
        // than continuing the list.
        sb.AppendLine();

        // The processor, input, variable and route summary tables have no row cap. The per-item
        // tables further down all use Take with a fixed limit.
        if (report.ProcessorSummary.Count > 0)
        {
            sb.AppendLine("## Типы обработки ДП выбранного агрегата");
            sb.AppendLine("| Тип обработки | ДП | Поддержано | Условно | Неподдержано |");
            // In this separator row, "---:" right-aligns the numeric count columns and "---"
            // leaves the text column at its default alignment.
            sb.AppendLine("|---|---:|---:|---:|---:|");
            foreach (var x in report.ProcessorSummary)
            {
                sb.AppendLine($"| {Escape(x.ProcSchemeName)} | {x.Count.ToString(CultureInfo.InvariantCulture)} | {x.SupportedCount.ToString(CultureInfo.InvariantCulture)} | {x.ConditionalCount.ToString(CultureInfo.InvariantCulture)} | {x.UnsupportedCount.ToString(CultureInfo.InvariantCulture)} |");
            }
            sb.AppendLine();
        }

        // Same pattern as the processor table: a heading, a header row, an alignment row, one row
        // per summary entry and a closing blank line.
        if (report.InputSummary.Count > 0)
        {
            sb.AppendLine("## Требуемые входные данные");
            sb.AppendLine("| Вход | ДП | Элементы маршрута | Акустические записи | Комментарий |");
            sb.AppendLine("|---|---:|---:|---:|---|");
            foreach (var x in report.InputSummary)
            {
                sb.AppendLine($"| {Escape(x.RequiredInputKind)} | {x.ParameterCount.ToString(CultureInfo.InvariantCulture)} | {x.RouteItemCount.ToString(CultureInfo.InvariantCulture)} | {x.AcousticRecordCount.ToString(CultureInfo.InvariantCulture)} | {Escape(x.Comment)} |");
            }
            sb.AppendLine();
        }

        if (report.VariableSummary.Count > 0)
        {
            sb.AppendLine("## Переменные в формулах ДП выбранного агрегата");
            sb.AppendLine("| Переменная | ДП | Примеры ДП |");
            sb.AppendLine("|---|---:|---|");
            foreach (var x in report.VariableSummary)
            {
                // The example parameters are joined with "; " into one cell before escaping, so a
                // pipe inside any name cannot split the table cell.
                sb.AppendLine($"| {Escape(x.Variable)} | {x.ParameterCount.ToString(CultureInfo.InvariantCulture)} | {Escape(string.Join("; ", x.ExampleParameters))} |");
            }
            sb.AppendLine();
        }

        // The section is gated on the list, not on UserDependencyCount, so counters alone never
        // produce a heading.
        if (report.UserDependencies.Count > 0)
        {
            sb.AppendLine("## User ДП и зависимости");
            sb.AppendLine();
            // These totals are report counters, not counts of the rows below. They still describe
            // every User parameter when the table is cut at 200 rows.
            sb.AppendLine($"Всего User ДП: {report.UserDependencyCount.ToString(CultureInfo.InvariantCulture)}; полностью разрешено={report.FullyResolvedUserDependencyCount.ToString(CultureInfo.InvariantCulture)}; зависимости разрешены={report.DependencyResolvedUserDependencyCount.ToString(CultureInfo.InvariantCulture)}; частично={report.PartiallyResolvedUserDependencyCount.ToString(CultureInfo.InvariantCulture)}; не разрешено={report.UnresolvedUserDependencyCount.ToString(CultureInfo.InvariantCulture)}; с legacy-context={report.LegacyContextUserDependencyCount.ToString(CultureInfo.InvariantCulture)}; готово к расчёту={report.UserCalculationReadyCount.ToString(CultureInfo.InvariantCulture)}; готово после legacy-context={report.UserCalculationReadyAfterLegacyContextCount.ToString(CultureInfo.InvariantCulture)}; не готово={report.UserCalculationNotReadyCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название | Опора | Блок | Справочный ДП | Статус | Статус зависимостей | Готовность расчёта | Формулы/скрипты | Переменные | Legacy-context | pNNN-зависимости | Именованные зависимости | Не найдены | План расчёта | Причина |");
            sb.AppendLine("|---:|---|---:|---|---|---|---|---|---|---|---|---|---|---|---|---|");
            // Only the first 200 entries become rows. For example, 250 dependencies give 200 rows
            // plus an overflow row reading "ещё 50 User ДП".
            foreach (var x in report.UserDependencies.Take(200))
            {
                // Several cells are built by helpers. The reference cell shows "не найден" when
                // there is no reference id, the pNNN and named cells list resolved aliases, and
                // the "Не найдены" cell lists unresolved aliases. Null point numbers become empty
                // cells.
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {Escape(FormatUserDependencyReference(x))} | {Escape(x.ResolutionStatus)} | {Escape(x.DependencyResolutionStatus)} | {Escape(x.CalculationReadinessStatus)} | {Escape(x.FormulaText)} | {Escape(string.Join(", ", x.Variables))} | {Escape(string.Join(", ", x.LegacyContextVariables))} | {Escape(FormatResolvedExplicitUserDependencies(x))} | {Escape(FormatResolvedNamedUserDependencies(x))} | {Escape(FormatMissingUserDependencies(x))} | {Escape(x.CalculationReadinessReason)} | {Escape(x.Reason)} |");
            }

            if (report.UserDependencies.Count > 200)
            {
                // The overflow row puts its text in the first columns and leaves the rest empty so
                // it still lines up with the table. The number is the total minus the 200 rows
                // shown.
                sb.AppendLine($"| ... | ещё {(report.UserDependencies.Count - 200).ToString(CultureInfo.InvariantCulture)} User ДП | | | | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        if (report.LegacyContextImpactItems.Count > 0)
        {
            sb.AppendLine("## Влияние legacy-context на User ДП");
            sb.AppendLine();
            // Context variables are grouped case-insensitively and counted from the item list.
            // Smax sorts first because ordering descending by a bool puts true first; the rest
            // sort alphabetically. Each group keeps the spelling of its first item, so items
            // "smax", "Smax" and "Fo" yield "smax=2, Fo=1".
            var contextCounts = report.LegacyContextImpactItems
                .GroupBy(static x => x.ContextVariable, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(static x => string.Equals(x.Key, "Smax", StringComparison.OrdinalIgnoreCase))
                .ThenBy(static x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(static x => x.Key + "=" + x.Count().ToString(CultureInfo.InvariantCulture));
            // The total and the Smax count come from report counters, while the per-variable list
            // is the grouping computed just above from the items. The two can differ if the
            // counters were built from a different set.
            sb.AppendLine($"Всего записей: {report.LegacyContextImpactItemCount.ToString(CultureInfo.InvariantCulture)}; Smax={report.SmaxLegacyContextImpactItemCount.ToString(CultureInfo.InvariantCulture)}; переменные: {Escape(string.Join(", ", contextCounts))}");
            sb.AppendLine();
            sb.AppendLine("| Legacy-context | ДП | Название | Опора | Блок | Архивное значение User ДП | Уставка | Готовность | Формула | ДП-входы с архивными значениями | Переменные формулы | Причина |");
            sb.AppendLine("|---|---:|---|---:|---|---:|---:|---|---|---|---|---|");
            foreach (var x in report.LegacyContextImpactItems.Take(200))
            {
                // Archive value and limit go through FormatNullableDouble, so a missing number
                // becomes an empty cell rather than "0". The dependency-input cell shows "нет"
                // when the item has no inputs.
                sb.AppendLine($"| {Escape(x.ContextVariable)} | {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.ParameterValue)} | {FormatNullableDouble(x.ParameterHiLimit)} | {Escape(x.CalculationReadinessStatus)} | {Escape(x.FormulaText)} | {Escape(FormatLegacyContextDependencyInputs(x))} | {Escape(string.Join(", ", x.Variables))} | {Escape(x.Reason)} |");
            }

            if (report.LegacyContextImpactItems.Count > 200)
            {
                sb.AppendLine($"| ... | | ещё {(report.LegacyContextImpactItems.Count - 200).ToString(CultureInfo.InvariantCulture)} записей | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // Each User parameter's formula is shown split into value, limit, state and other
        // expressions, plus the role Smax plays in it.
        if (report.UserFormulaRoleItems.Count > 0)
        {
            sb.AppendLine("## Роли формул User ДП");
            sb.AppendLine();
            sb.AppendLine($"Всего User ДП с ролями формул: {report.UserFormulaRoleItemCount.ToString(CultureInfo.InvariantCulture)}; Smax в уставке={report.UserFormulaSmaxInLimitCount.ToString(CultureInfo.InvariantCulture)}; Smax в значении={report.UserFormulaSmaxInValueCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название | Опора | Блок | Архивное значение | Уставка | Выражение значения | Уставка/порог | Состояние/алгоритм | Прочее | Smax роль | Legacy-context | Причина |");
            sb.AppendLine("|---:|---|---:|---|---:|---:|---|---|---|---|---|---|---|");
            foreach (var x in report.UserFormulaRoleItems.Take(200))
            {
                // Each expression column is escaped separately. A formula containing a pipe or a
                // newline stays inside its own cell.
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.ParameterValue)} | {FormatNullableDouble(x.ParameterHiLimit)} | {Escape(x.ValueExpression)} | {Escape(x.LimitExpression)} | {Escape(x.StateExpression)} | {Escape(x.OtherExpression)} | {Escape(x.SmaxRole)} | {Escape(string.Join(", ", x.LegacyContextVariables))} | {Escape(x.Reason)} |");
            }

            if (report.UserFormulaRoleItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.UserFormulaRoleItems.Count - 200).ToString(CultureInfo.InvariantCulture)} записей | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // This section plans comparing each User parameter's value and limit against the archive.
        // The summary counts readiness and which context variable, Smax or Fo, the threshold
        // depends on.
        if (report.UserThresholdComparePlanItems.Count > 0)
        {
            sb.AppendLine("## План сверки User ДП: значение / уставка / состояние");
            sb.AppendLine();
            sb.AppendLine($"Всего User ДП в плане сверки: {report.UserThresholdComparePlanItemCount.ToString(CultureInfo.InvariantCulture)}; готово к сверке={report.UserThresholdCompareReadyCount.ToString(CultureInfo.InvariantCulture)}; готово после legacy-context={report.UserThresholdCompareAfterLegacyContextCount.ToString(CultureInfo.InvariantCulture)}; не готово={report.UserThresholdCompareNotReadyCount.ToString(CultureInfo.InvariantCulture)}; Smax-порог={report.UserThresholdCompareSmaxThresholdCount.ToString(CultureInfo.InvariantCulture)}; Fo-порог={report.UserThresholdCompareFoThresholdCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название | Опора | Блок | Архивное значение | Архивная уставка | Выражение значения | Выражение уставки | Состояние/алгоритм | ДП-входы значения | Legacy-context порога | Статус значения | Статус уставки | Итог | План |");
            sb.AppendLine("|---:|---|---:|---|---:|---:|---|---|---|---|---|---|---|---|---|");
            foreach (var x in report.UserThresholdComparePlanItems.Take(200))
            {
                // Value inputs use FormatDependencyInputs, which lists each alias with its archive
                // value or shows "нет". The threshold context variables are a plain comma-joined
                // list.
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.ArchiveValue)} | {FormatNullableDouble(x.ArchiveThreshold)} | {Escape(x.ValueExpression)} | {Escape(x.ThresholdExpression)} | {Escape(x.StateExpression)} | {Escape(FormatDependencyInputs(x.ValueInputs))} | {Escape(string.Join(", ", x.ThresholdContextVariables))} | {Escape(x.ValuePlanStatus)} | {Escape(x.ThresholdPlanStatus)} | {Escape(x.ComparePlanStatus)} | {Escape(x.Reason)} |");
            }

            if (report.UserThresholdComparePlanItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.UserThresholdComparePlanItems.Count - 200).ToString(CultureInfo.InvariantCulture)} записей | | | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // This section lists context values recovered from archived limits, compared within
        // consistency groups. It shows the absolute and percentage delta of each item from its
        // group's reference value.
        if (report.UserThresholdCompareEvalItems.Count > 0)
        {
            sb.AppendLine("## Восстановление legacy-context из уставок User ДП");
            sb.AppendLine();
            sb.AppendLine($"Всего записей восстановления: {report.UserThresholdCompareEvalItemCount.ToString(CultureInfo.InvariantCulture)}; Smax={report.UserThresholdCompareEvalSmaxCount.ToString(CultureInfo.InvariantCulture)}; Fo={report.UserThresholdCompareEvalFoCount.ToString(CultureInfo.InvariantCulture)}; согласовано={report.UserThresholdCompareEvalConsistentCount.ToString(CultureInfo.InvariantCulture)}; расхождений={report.UserThresholdCompareEvalInconsistentCount.ToString(CultureInfo.InvariantCulture)}; не вычислено={report.UserThresholdCompareEvalNotEvaluatedCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| Context | ДП | Название | Опора | Блок | Архивная уставка | Порог | Восстановленное значение | Группа | Групповое значение | Delta | Delta % | Согласованность | Причина |");
            sb.AppendLine("|---|---:|---|---:|---|---:|---|---:|---|---:|---:|---:|---|---|");
            foreach (var x in report.UserThresholdCompareEvalItems.Take(200))
            {
                // Every numeric column here is nullable. A value that could not be inferred prints
                // as an empty cell, and the status and reason columns carry the explanation.
                sb.AppendLine($"| {Escape(x.ContextVariable)} | {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.ArchiveThreshold)} | {Escape(x.ThresholdExpression)} | {FormatNullableDouble(x.InferredContextValue)} | {Escape(x.ConsistencyGroup)} | {FormatNullableDouble(x.GroupReferenceValue)} | {FormatNullableDouble(x.GroupDeltaAbs)} | {FormatNullableDouble(x.GroupDeltaPercent)} | {Escape(x.ConsistencyStatus)} | {Escape(x.Reason)} |");
            }

            if (report.UserThresholdCompareEvalItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.UserThresholdCompareEvalItems.Count - 200).ToString(CultureInfo.InvariantCulture)} записей | | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // The comparison of archive value against archive limit per User parameter, with counts of
        // exceed, normal, no-data and not-evaluated outcomes.
        if (report.UserStateComparePlanItems.Count > 0)
        {
            sb.AppendLine("## План сверки состояния User ДП");
            sb.AppendLine();
            sb.AppendLine($"Всего User ДП в плане состояния: {report.UserStateComparePlanItemCount.ToString(CultureInfo.InvariantCulture)}; готово к сверке={report.UserStateCompareReadyCount.ToString(CultureInfo.InvariantCulture)}; превышение={report.UserStateCompareExceedCount.ToString(CultureInfo.InvariantCulture)}; норма={report.UserStateCompareNormalCount.ToString(CultureInfo.InvariantCulture)}; нет данных={report.UserStateCompareNoDataCount.ToString(CultureInfo.InvariantCulture)}; не вычислено={report.UserStateCompareNotEvaluatedCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название | Опора | Блок | Архивное значение | Архивная уставка | Состояние по архиву | Delta | Отношение | Превышение % | Выражение значения | Выражение уставки | ДП-входы значения | Итог | Причина |");
            sb.AppendLine("|---:|---|---:|---|---:|---:|---|---:|---:|---:|---|---|---|---|---|");
            foreach (var x in report.UserStateComparePlanItems.Take(200))
            {
                // Delta, ratio and exceed percent are taken as already computed on the item. This
                // code only formats them with the G9 pattern.
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.ArchiveValue)} | {FormatNullableDouble(x.ArchiveThreshold)} | {Escape(x.ArchiveStateStatus)} | {FormatNullableDouble(x.DeltaValueThreshold)} | {FormatNullableDouble(x.ValueThresholdRatio)} | {FormatNullableDouble(x.ExceedPercent)} | {Escape(x.ValueExpression)} | {Escape(x.ThresholdExpression)} | {Escape(FormatDependencyInputs(x.ValueInputs))} | {Escape(x.ComparePlanStatus)} | {Escape(x.Reason)} |");
            }

            if (report.UserStateComparePlanItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.UserStateComparePlanItems.Count - 200).ToString(CultureInfo.InvariantCulture)} записей плана состояния | | | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // Links User parameter states to diagnostic states. The counters separate exact config
        // bindings from archive candidates.
        if (report.UserStateToDsImpactItems.Count > 0)
        {
            sb.AppendLine("## Влияние состояния User ДП на ДС");
            sb.AppendLine();
            sb.AppendLine($"Всего связок User ДП -> ДС: {report.UserStateToDsImpactItemCount.ToString(CultureInfo.InvariantCulture)}; точных={report.UserStateToDsImpactConfigCount.ToString(CultureInfo.InvariantCulture)}; архивных кандидатов={report.UserStateToDsImpactArchiveCandidateCount.ToString(CultureInfo.InvariantCulture)}; превышений={report.UserStateToDsImpactExceedCount.ToString(CultureInfo.InvariantCulture)}; точных превышений={report.UserStateToDsImpactConfigExceedCount.ToString(CultureInfo.InvariantCulture)}; затронутых ДС={report.UserStateToDsImpactAffectedStateCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДС | Название ДС | Блок ДС | ДП | Название ДП | Опора ДП | Блок ДП | Состояние User ДП | Значение | Уставка | Delta | Превышение % | Источник связи | Уверенность | Итог | Причина |");
            sb.AppendLine("|---:|---|---|---:|---|---:|---|---|---:|---:|---:|---:|---|---|---|---|");
            // This table allows 300 rows instead of the usual 200. Its overflow row below checks
            // the same limit, and both numbers must change together.
            foreach (var x in report.UserStateToDsImpactItems.Take(300))
            {
                sb.AppendLine($"| {x.StateId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.StateName)} | {Escape(x.StateBlockName)} | {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {Escape(x.ArchiveStateStatus)} | {FormatNullableDouble(x.ArchiveValue)} | {FormatNullableDouble(x.ArchiveThreshold)} | {FormatNullableDouble(x.DeltaValueThreshold)} | {FormatNullableDouble(x.ExceedPercent)} | {Escape(x.BindingSource)} | {Escape(x.BindingConfidence)} | {Escape(x.ImpactStatus)} | {Escape(x.Reason)} |");
            }

            if (report.UserStateToDsImpactItems.Count > 300)
            {
                sb.AppendLine($"| ... | ещё {(report.UserStateToDsImpactItems.Count - 300).ToString(CultureInfo.InvariantCulture)} связок User ДП -> ДС | | | | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // The per-state roll-up: for each ДС, counts of exact and candidate User parameters by
        // outcome.
        if (report.DsStatePlanItems.Count > 0)
        {
            sb.AppendLine("## План состояния ДС");
            sb.AppendLine();
            sb.AppendLine($"Всего ДС в плане: {report.DsStatePlanItemCount.ToString(CultureInfo.InvariantCulture)}; активных точных={report.DsStatePlanExactActiveCount.ToString(CultureInfo.InvariantCulture)}; активных только по кандидатам={report.DsStatePlanCandidateOnlyActiveCount.ToString(CultureInfo.InvariantCulture)}; норма по точным={report.DsStatePlanExactNormalCount.ToString(CultureInfo.InvariantCulture)}; нет данных={report.DsStatePlanNoDataCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДС | Название ДС | Блок ДС | Статус ДС | Уверенность | Точные User ДП | Точные превышения | Точные нормы | Точные нет данных | Кандидатные User ДП | Кандидатные превышения | Причина |");
            sb.AppendLine("|---:|---|---|---|---|---:|---:|---:|---:|---:|---:|---|");
            foreach (var x in report.DsStatePlanItems.Take(200))
            {
                // This table shows only counts. The lists of parameters behind each state appear
                // in the CSV export and in the diagnosis-result table that follows.
                sb.AppendLine($"| {x.StateId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.StateName)} | {Escape(x.StateBlockName)} | {Escape(x.DsStateStatus)} | {Escape(x.ConfidenceStatus)} | {x.ExactUserParameterCount.ToString(CultureInfo.InvariantCulture)} | {x.ExactExceedCount.ToString(CultureInfo.InvariantCulture)} | {x.ExactNormalCount.ToString(CultureInfo.InvariantCulture)} | {x.ExactNoDataCount.ToString(CultureInfo.InvariantCulture)} | {x.CandidateUserParameterCount.ToString(CultureInfo.InvariantCulture)} | {x.CandidateExceedCount.ToString(CultureInfo.InvariantCulture)} | {Escape(x.Reason)} |");
            }

            if (report.DsStatePlanItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.DsStatePlanItems.Count - 200).ToString(CultureInfo.InvariantCulture)} ДС плана | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // The final per-state verdict, with a verification priority and a manual check action for
        // the operator.
        if (report.DiagnosisResultPlanItems.Count > 0)
        {
            sb.AppendLine("## План диагностического результата");
            sb.AppendLine();
            sb.AppendLine($"Всего ДС в диагностическом плане: {report.DiagnosisResultPlanItemCount.ToString(CultureInfo.InvariantCulture)}; подтверждённых={report.DiagnosisResultConfirmedCount.ToString(CultureInfo.InvariantCulture)}; кандидатов={report.DiagnosisResultCandidateCount.ToString(CultureInfo.InvariantCulture)}; не подтверждено={report.DiagnosisResultUnconfirmedCount.ToString(CultureInfo.InvariantCulture)}; требуют данных={report.DiagnosisResultNoDataCount.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДС | Название ДС | Блок ДС | Итог | Приоритет проверки | Статус ДС | Уверенность | Точные превышения | Кандидатные превышения | Подтверждающие User ДП | Кандидатные User ДП | Что сверять в старом ДИЭС | Причина | ");
            sb.AppendLine("|---:|---|---|---|---|---|---|---:|---:|---|---|---|---|");
            foreach (var x in report.DiagnosisResultPlanItems.Take(200))
            {
                // Each parameter-list cell goes through FormatDsStatePlanParameterImpacts. That
                // helper shows at most six parameters and adds "скрыто ещё N" for the rest, so a
                // wide state cannot blow up one cell.
                sb.AppendLine($"| {x.StateId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.StateName)} | {Escape(x.StateBlockName)} | {Escape(x.ResultKind)} | {Escape(x.VerificationPriority)} | {Escape(x.DsStateStatus)} | {Escape(x.ConfidenceStatus)} | {x.ExactExceedCount.ToString(CultureInfo.InvariantCulture)} | {x.CandidateExceedCount.ToString(CultureInfo.InvariantCulture)} | {Escape(FormatDsStatePlanParameterImpacts(x.ConfirmingExactUserParameters))} | {Escape(FormatDsStatePlanParameterImpacts(x.CandidateUserParameters))} | {Escape(x.ManualCheckAction)} | {Escape(x.Reason)} |");
            }

            if (report.DiagnosisResultPlanItems.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.DiagnosisResultPlanItems.Count - 200).ToString(CultureInfo.InvariantCulture)} строк диагностического плана | | | | | | | | | | | |");
            }

            sb.AppendLine();
        }

        // The route summary has nullable point numbers and upper frequency, which print as empty
        // cells when missing.
        if (report.RouteSummary.Count > 0)
        {
            sb.AppendLine("## Маршрут выбранного агрегата");
            sb.AppendLine("| Опора | Тип | Режим | Направление | Единицы | Полоса | Верхняя частота | Количество | Включено |");
            sb.AppendLine("|---:|---|---|---|---|---|---:|---:|---:|");
            foreach (var x in report.RouteSummary)
            {
                sb.AppendLine($"| {FormatNullableInt(x.PointNo)} | {Escape(x.TypeName)} | {Escape(x.ModeName)} | {Escape(x.DirectionName)} | {Escape(x.UnitsName)} | {Escape(x.LowHighName)} | {FormatNullableInt(x.UpperFrequency)} | {x.Count.ToString(CultureInfo.InvariantCulture)} | {x.EnabledCount.ToString(CultureInfo.InvariantCulture)} |");
            }
            sb.AppendLine();
        }

        // Uses the filtered array, so any parameter whose id appears in ServiceFrequencyParameters
        // is left out of this table and shown only in the service section below.
        if (parameters.Length > 0)
        {
            sb.AppendLine("## Диагностические ДП, попавшие в модель агрегата");
            sb.AppendLine("| ДП | Опора | Название | Тип обработки | Справочный ДП | Значение | Уставка | Вход | Вход найден | Поддержка | Переменные | Почему попал |");
            sb.AppendLine("|---:|---:|---|---|---|---:|---:|---|---|---|---|---|");
            foreach (var x in parameters.Take(200))
            {
                // Input availability prints as "да" or "нет" through BoolName. Support status
                // prints through SupportStatusName, which maps any value other than Supported or
                // Conditional to "неподдержано".
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {FormatNullableInt(x.PointNo)} | {Escape(x.Name)} | {Escape(x.ProcSchemeName)} | {Escape(FormatReference(x))} | {FormatNullableDouble(x.Value)} | {FormatNullableDouble(x.HiLimit)} | {Escape(x.RequiredInputKind)} | {Escape(BoolName(x.InputAvailable))} | {Escape(SupportStatusName(x.SupportStatus))} | {Escape(string.Join(", ", x.Variables))} | {Escape(x.InclusionReason)} |");
            }

            if (parameters.Length > 200)
            {
                sb.AppendLine($"| ... | | | | | | | | | | | ещё {(parameters.Length - 200).ToString(CultureInfo.InvariantCulture)} ДП |");
            }

            sb.AppendLine();
        }

        // The service-frequency list has no row cap. Its "Кандидатов ДС" column shows only the
        // number of candidates, not their names.
        if (report.ServiceFrequencyParameters.Count > 0)
        {
            sb.AppendLine("## Служебные частотные ДП старого ДИЭС");
            sb.AppendLine();
            sb.AppendLine($"Всего: {report.ServiceFrequencyParameters.Count.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название | Опора | Блок | Значение | Тип служебного параметра | Кандидатов ДС | Почему не gap |");
            sb.AppendLine("|---:|---|---:|---|---:|---|---:|---|");
            foreach (var x in report.ServiceFrequencyParameters)
            {
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableDouble(x.Value)} | {Escape(x.ServiceKind)} | {x.StateCandidates.Count.ToString(CultureInfo.InvariantCulture)} | {Escape(x.Reason)} |");
            }
            sb.AppendLine();
        }

        // The gap section has two parts: a table capped at 200 rows, then a detail block for each
        // of the first 50 gaps.
        if (report.BindingGaps.Count > 0)
        {
            sb.AppendLine("## Проблемные связки ДС -> ДП");
            sb.AppendLine();
            sb.AppendLine($"Всего: {report.BindingGaps.Count.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            sb.AppendLine("| ДП | Название ДП | Опора | Блок | Цель | Тип обработки | Справочный ДП | Вход | Переменные | Кандидатов ДС | Причина |");
            sb.AppendLine("|---:|---|---:|---|---:|---|---|---|---|---:|---|");
            foreach (var x in report.BindingGaps.Take(200))
            {
                sb.AppendLine($"| {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterBlockName)} | {FormatNullableInt(x.ParameterTargetNo)} | {Escape(x.ParameterProcSchemeName)} | {Escape(FormatGapReference(x))} | {Escape(x.RequiredInputKind)} | {Escape(string.Join(", ", x.Variables))} | {x.StateCandidates.Count.ToString(CultureInfo.InvariantCulture)} | {Escape(x.Reason)} |");
            }

            if (report.BindingGaps.Count > 200)
            {
                sb.AppendLine($"| ... | ещё {(report.BindingGaps.Count - 200).ToString(CultureInfo.InvariantCulture)} gaps | | | | | | | | | |");
            }

            sb.AppendLine();

            // The detail limit is independent of the table limit. With 80 gaps the table has all
            // 80 rows, but only 50 detail blocks are written.
            foreach (var gap in report.BindingGaps.Take(50))
            {
                sb.AppendLine($"### Gap: ДП #{gap.ParameterId.ToString(CultureInfo.InvariantCulture)} {Escape(gap.ParameterName)}");
                sb.AppendLine();
                sb.AppendLine($"- Тип обработки: {Escape(gap.ParameterProcSchemeName)}");
                sb.AppendLine($"- Справочный ДП: {Escape(FormatGapReference(gap))}");
                // In the detail blocks a missing block name or an empty variable list prints as
                // "*". The table above leaves the same cells blank.
                sb.AppendLine($"- Блок: {Escape(gap.ParameterBlockName ?? "*")}");
                sb.AppendLine($"- Опора/цель: опора={FormatNullableInt(gap.ParameterPointNo)}; цель={FormatNullableInt(gap.ParameterTargetNo)}");
                sb.AppendLine($"- Переменные: {Escape(gap.Variables.Count == 0 ? "*" : string.Join(", ", gap.Variables))}");
                sb.AppendLine($"- Причина: {Escape(gap.Reason)}");
                if (gap.StateCandidates.Count > 0)
                {
                    sb.AppendLine("- Возможные ДС-кандидаты:");
                    // Each gap lists up to 20 state candidates, each on its own indented bullet,
                    // followed by an "ещё N кандидатов" line when more exist.
                    foreach (var candidate in gap.StateCandidates.Take(20))
                    {
                        // Candidate fields are escaped one by one, though in a bullet line only
                        // line breaks would matter. The pipe escaping is harmless there.
                        sb.AppendLine($"  - ДС #{candidate.StateId.ToString(CultureInfo.InvariantCulture)} {Escape(candidate.StateName)}; опора={FormatNullableInt(candidate.StatePointNo)}; блок={Escape(candidate.StateBlockName)}; уверенность={Escape(candidate.Confidence)}; причина={Escape(candidate.Reason)}");
                    }

                    if (gap.StateCandidates.Count > 20)
                    {
                        sb.AppendLine($"  - ... ещё {(gap.StateCandidates.Count - 20).ToString(CultureInfo.InvariantCulture)} кандидатов");
                    }
                }
                sb.AppendLine();
            }
        }

        // Bindings whose ParameterId belongs to a service-frequency parameter were removed
        // earlier. A state linked only to such parameters therefore has no row here.
        if (stateBindings.Length > 0)
        {
            sb.AppendLine("## Связки ДС -> ДП");
            sb.AppendLine("| ДС | Название ДС | Опора ДС | ДП | Название ДП | Опора ДП | Тип обработки | Тип связи | Уверенность | Почему связаны |");
            sb.AppendLine("|---:|---|---:|---:|---|---:|---|---|---|---|");
            foreach (var x in stateBindings.Take(200))
            {
                sb.AppendLine($"| {x.StateId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.StateName)} | {FormatNullableInt(x.StatePointNo)} | {x.ParameterId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.ParameterName)} | {FormatNullableInt(x.ParameterPointNo)} | {Escape(x.ParameterProcSchemeName)} | {Escape(x.MatchKind)} | {Escape(x.Confidence)} | {Escape(x.Reason)} |");
            }

            if (stateBindings.Length > 200)
            {
                sb.AppendLine($"| ... | ещё {(stateBindings.Length - 200).ToString(CultureInfo.InvariantCulture)} связок | | | | | | | | |");
            }

            sb.AppendLine();
        }

        if (report.States.Count > 0)
        {
            sb.AppendLine("## ДС, попавшие в модель агрегата");
            sb.AppendLine("| ДС | Название | Блок | Целевой элемент | Вероятность | Сила | Почему попало |");
            sb.AppendLine("|---:|---|---|---|---:|---:|---|");
            // The state table is capped at 120 rows, not 200. The overflow check below uses the
            // same number.
            foreach (var x in report.States.Take(120))
            {
                sb.AppendLine($"| {x.StateId.ToString(CultureInfo.InvariantCulture)} | {Escape(x.Name)} | {Escape(x.BlockName)} | {Escape(x.TargetDescription)} | {FormatNullableDouble(x.Probability)} | {FormatNullableDouble(x.Strength)} | {Escape(x.InclusionReason)} |");
            }
            if (report.States.Count > 120)
            {
                sb.AppendLine($"| ... | ещё {(report.States.Count - 120).ToString(CultureInfo.InvariantCulture)} ДС | | | | | |");
            }
            sb.AppendLine();
        }

        // Warnings come last and are written as bullets. Escape folds any line breaks into spaces
        // so each warning stays one bullet. No blank line follows, so the text ends right after
        // the final bullet.
        if (report.Warnings.Count > 0)
        {
            sb.AppendLine("## Предупреждения");
            foreach (var warning in report.Warnings)
            {
                sb.AppendLine($"- {Escape(warning)}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes a flat CSV with one header row and one row per item of twelve report collections.
    /// There is no row cap, and no rows are written for state bindings, states, summaries or
    /// warnings. Every row must pass exactly 24 values in header order, because WriteCsvRow does
    /// not check the count and a missing value would shift later columns.
    /// </summary>
    public static string ToCsv(DiagnosticLegacyUnitModelSyncReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Only parameters are filtered here. Service-frequency parameters still get their own rows
        // in the ServiceFrequencyParameter section further down.
        var parameters = ExcludeServiceFrequencyParameters(report);
        var sb = new StringBuilder();
        // The header names describe the Parameter section. Later sections reuse the same positions
        // for other data, so the "section" column is what tells a reader how to interpret a row.
        WriteCsvRow(sb,
            "section",
            "unitId",
            "selectedDiagnosisId",
            "configHash",
            "parameterId",
            "pointNo",
            "blockName",
            "targetNo",
            "name",
            "procScheme",
            "value",
            "hiLimit",
            "requiredInputKind",
            "supportStatus",
            "referenceParameterId",
            "referenceParameterName",
            "referenceMatchKind",
            "inputAvailable",
            "inputAvailabilityComment",
            "variables",
            "candidateStates",
            "reason",
            "inclusionReason",
            "supportComment");

        foreach (var x in parameters)
        {
            // The unit id, diagnosis id and config hash are repeated on every row, so any subset
            // of rows can be filtered out and still be traced to its source. The candidateStates
            // and reason columns stay empty for parameters.
            WriteCsvRow(sb,
                "Parameter",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.PointNo),
                x.BlockName ?? string.Empty,
                FormatNullableInt(x.TargetNo),
                x.Name ?? string.Empty,
                x.ProcSchemeName,
                FormatNullableDouble(x.Value),
                FormatNullableDouble(x.HiLimit),
                x.RequiredInputKind,
                SupportStatusName(x.SupportStatus),
                x.ReferenceParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                x.ReferenceParameterName ?? string.Empty,
                x.ReferenceMatchKind,
                BoolName(x.InputAvailable),
                x.InputAvailabilityComment,
                string.Join(';', x.Variables),
                string.Empty,
                string.Empty,
                x.InclusionReason,
                x.SupportComment);
        }

        foreach (var x in report.UserDependencies)
        {
            // For dependencies, supportStatus carries ResolutionStatus, candidateStates carries
            // the resolved aliases and inclusionReason carries the formula text. The last column
            // packs the remaining lists as "key=value" pairs separated by "; ", with list items
            // joined by ';'.
            WriteCsvRow(sb,
                "UserDependency",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                string.Empty,
                string.Empty,
                "зависимые ДП/переменные",
                x.ResolutionStatus,
                x.ReferenceParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                x.ReferenceParameterName ?? string.Empty,
                x.ReferenceMatchKind,
                string.Empty,
                string.Empty,
                string.Join(';', x.Variables),
                FormatResolvedUserDependencies(x),
                x.Reason,
                x.FormulaText,
                "aliases=" + string.Join(';', x.DependencyAliases) + "; named=" + string.Join(';', x.NamedDependencyAliases) + "; missing=" + string.Join(';', x.MissingDependencyAliases) + "; unresolvedNamed=" + string.Join(';', x.UnresolvedNamedDependencyAliases) + "; dependencyStatus=" + x.DependencyResolutionStatus + "; legacyContext=" + string.Join(';', x.LegacyContextVariables) + "; calculationReadiness=" + x.CalculationReadinessStatus + "; calculationDependencies=" + string.Join(';', x.CalculationDependencyInputs) + "; calculationContext=" + string.Join(';', x.CalculationContextInputs) + "; calculationReason=" + x.CalculationReadinessReason);
        }

        foreach (var x in report.LegacyContextImpactItems)
        {
            // For context impacts, inputAvailabilityComment holds the context variable and
            // candidateStates holds the dependency inputs with their archive values. Value and
            // hiLimit hold the parameter's archive numbers.
            WriteCsvRow(sb,
                "LegacyContextImpact",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                FormatNullableDouble(x.ParameterValue),
                FormatNullableDouble(x.ParameterHiLimit),
                "legacy-context",
                x.CalculationReadinessStatus,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                x.ContextVariable,
                string.Join(';', x.Variables),
                FormatLegacyContextDependencyInputs(x),
                x.Reason,
                x.FormulaText,
                "contextVariable=" + x.ContextVariable + "; calculationReadiness=" + x.CalculationReadinessStatus + "; calculationDependencies=" + string.Join(';', x.CalculationDependencyInputs) + "; dependencyInputs=" + FormatLegacyContextDependencyInputs(x));
        }

        foreach (var x in report.UserFormulaRoleItems)
        {
            // For formula roles, supportStatus holds the Smax role, inputAvailabilityComment holds
            // the limit expression and candidateStates holds the value expression. The final
            // column repeats all four expressions with labels.
            WriteCsvRow(sb,
                "UserFormulaRole",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                FormatNullableDouble(x.ParameterValue),
                FormatNullableDouble(x.ParameterHiLimit),
                "formula-role",
                x.SmaxRole,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                x.LimitExpression,
                string.Join(';', x.LegacyContextVariables),
                x.ValueExpression,
                x.Reason,
                x.FormulaText,
                "valueExpression=" + x.ValueExpression + "; limitExpression=" + x.LimitExpression + "; stateExpression=" + x.StateExpression + "; otherExpression=" + x.OtherExpression + "; smaxRole=" + x.SmaxRole);
        }

        foreach (var x in report.UserThresholdComparePlanItems)
        {
            // For the threshold compare plan, supportStatus is the overall compare status. The
            // value and threshold statuses appear only inside the labelled final column.
            WriteCsvRow(sb,
                "UserThresholdComparePlan",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                FormatNullableDouble(x.ArchiveValue),
                FormatNullableDouble(x.ArchiveThreshold),
                "threshold-compare-plan",
                x.ComparePlanStatus,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                x.ThresholdExpression,
                string.Join(';', x.ThresholdContextVariables),
                x.ValueExpression,
                x.Reason,
                x.StateExpression,
                "valueExpression=" + x.ValueExpression + "; thresholdExpression=" + x.ThresholdExpression + "; stateExpression=" + x.StateExpression + "; valueInputs=" + FormatDependencyInputs(x.ValueInputs) + "; thresholdContext=" + string.Join(';', x.ThresholdContextVariables) + "; valueStatus=" + x.ValuePlanStatus + "; thresholdStatus=" + x.ThresholdPlanStatus + "; compareStatus=" + x.ComparePlanStatus);
        }

        foreach (var x in report.UserThresholdCompareEvalItems)
        {
            // For inference rows, candidateStates holds the inferred context value formatted with
            // G9, and inclusionReason holds the consistency group name.
            WriteCsvRow(sb,
                "UserThresholdCompareEval",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                FormatNullableDouble(x.ArchiveValue),
                FormatNullableDouble(x.ArchiveThreshold),
                "threshold-compare-eval",
                x.ConsistencyStatus,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                x.ThresholdExpression,
                x.ContextVariable,
                FormatNullableDouble(x.InferredContextValue),
                x.Reason,
                x.ConsistencyGroup,
                "contextVariable=" + x.ContextVariable + "; inferredContextValue=" + FormatNullableDouble(x.InferredContextValue) + "; inferenceStatus=" + x.InferenceStatus + "; group=" + x.ConsistencyGroup + "; groupReference=" + FormatNullableDouble(x.GroupReferenceValue) + "; delta=" + FormatNullableDouble(x.GroupDeltaAbs) + "; deltaPercent=" + FormatNullableDouble(x.GroupDeltaPercent) + "; consistency=" + x.ConsistencyStatus);
        }

        foreach (var x in report.UserStateComparePlanItems)
        {
            // Here the three reference columns carry the delta, the ratio and the exceed percent.
            // A reader must use the section name to know these are not reference-parameter data.
            WriteCsvRow(sb,
                "UserStateComparePlan",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                "User",
                FormatNullableDouble(x.ArchiveValue),
                FormatNullableDouble(x.ArchiveThreshold),
                "user-state-compare-plan",
                x.ArchiveStateStatus,
                FormatNullableDouble(x.DeltaValueThreshold),
                FormatNullableDouble(x.ValueThresholdRatio),
                FormatNullableDouble(x.ExceedPercent),
                x.ComparePlanStatus,
                x.ThresholdExpression,
                string.Empty,
                x.ValueExpression,
                x.Reason,
                x.StateExpression,
                "archiveState=" + x.ArchiveStateStatus + "; delta=" + FormatNullableDouble(x.DeltaValueThreshold) + "; ratio=" + FormatNullableDouble(x.ValueThresholdRatio) + "; exceedPercent=" + FormatNullableDouble(x.ExceedPercent) + "; compareStatus=" + x.ComparePlanStatus + "; valueInputs=" + FormatDependencyInputs(x.ValueInputs));
        }

        foreach (var x in report.UserStateToDsImpactItems)
        {
            // targetNo carries the ДС id and the procScheme column holds the fixed text
            // "User->ДС". The state name sits in candidateStates and is repeated in the final
            // column.
            WriteCsvRow(sb,
                "UserStateToDsImpact",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                x.StateId.ToString(CultureInfo.InvariantCulture),
                x.ParameterName ?? string.Empty,
                "User->ДС",
                FormatNullableDouble(x.ArchiveValue),
                FormatNullableDouble(x.ArchiveThreshold),
                "user-state-to-ds-impact",
                x.ArchiveStateStatus,
                FormatNullableDouble(x.DeltaValueThreshold),
                string.Empty,
                FormatNullableDouble(x.ExceedPercent),
                x.ImpactStatus,
                x.BindingKind,
                x.BindingSource,
                x.StateName ?? string.Empty,
                x.Reason,
                x.BindingConfidence,
                "stateId=" + x.StateId.ToString(CultureInfo.InvariantCulture) + "; stateName=" + (x.StateName ?? string.Empty) + "; bindingSource=" + x.BindingSource + "; bindingKind=" + x.BindingKind + "; confidence=" + x.BindingConfidence + "; archiveState=" + x.ArchiveStateStatus + "; impact=" + x.ImpactStatus);
        }

        foreach (var x in report.DsStatePlanItems)
        {
            // State-level rows have no parameter id. pointNo and blockName come from the state,
            // targetNo holds the state id, and the exact and candidate parameter lists use the
            // six-item-capped formatter.
            WriteCsvRow(sb,
                "DsStatePlan",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                string.Empty,
                FormatNullableInt(x.StatePointNo),
                x.StateBlockName ?? string.Empty,
                x.StateId.ToString(CultureInfo.InvariantCulture),
                x.StateName ?? string.Empty,
                "ДС",
                string.Empty,
                string.Empty,
                "ds-state-plan",
                x.DsStateStatus,
                string.Empty,
                string.Empty,
                x.ConfidenceStatus,
                x.DsStateStatus,
                "ДС",
                x.ConfidenceStatus,
                FormatDsStatePlanParameterImpacts(x.ExactUserParameters),
                x.Reason,
                FormatDsStatePlanParameterImpacts(x.CandidateUserParameters),
                "exactCount=" + x.ExactUserParameterCount.ToString(CultureInfo.InvariantCulture) + "; exactExceed=" + x.ExactExceedCount.ToString(CultureInfo.InvariantCulture) + "; exactNormal=" + x.ExactNormalCount.ToString(CultureInfo.InvariantCulture) + "; exactNoData=" + x.ExactNoDataCount.ToString(CultureInfo.InvariantCulture) + "; candidateCount=" + x.CandidateUserParameterCount.ToString(CultureInfo.InvariantCulture) + "; candidateExceed=" + x.CandidateExceedCount.ToString(CultureInfo.InvariantCulture) + "; candidateNormal=" + x.CandidateNormalCount.ToString(CultureInfo.InvariantCulture) + "; candidateNoData=" + x.CandidateNoDataCount.ToString(CultureInfo.InvariantCulture));
        }

        foreach (var x in report.DiagnosisResultPlanItems)
        {
            // Same layout as the state-plan rows, but the procScheme column holds the result kind
            // and referenceMatchKind holds the verification priority.
            WriteCsvRow(sb,
                "DiagnosisResultPlan",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                string.Empty,
                FormatNullableInt(x.StatePointNo),
                x.StateBlockName ?? string.Empty,
                x.StateId.ToString(CultureInfo.InvariantCulture),
                x.StateName ?? string.Empty,
                x.ResultKind,
                string.Empty,
                string.Empty,
                "diagnosis-result-plan",
                x.ResultKind,
                string.Empty,
                string.Empty,
                x.VerificationPriority,
                x.DsStateStatus,
                "ДС",
                x.ConfidenceStatus,
                FormatDsStatePlanParameterImpacts(x.ConfirmingExactUserParameters),
                x.Reason,
                FormatDsStatePlanParameterImpacts(x.CandidateUserParameters),
                "resultKind=" + x.ResultKind + "; priority=" + x.VerificationPriority + "; dsStatus=" + x.DsStateStatus + "; confidence=" + x.ConfidenceStatus + "; exactExceed=" + x.ExactExceedCount.ToString(CultureInfo.InvariantCulture) + "; candidateExceed=" + x.CandidateExceedCount.ToString(CultureInfo.InvariantCulture) + "; manualCheck=" + x.ManualCheckAction);
        }

        foreach (var x in report.ServiceFrequencyParameters)
        {
            // Each candidate is written as "ДС #id name [confidence]", with "*" for a missing
            // name, and the candidates are joined with ';' into one cell.
            WriteCsvRow(sb,
                "ServiceFrequencyParameter",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                string.Empty,
                x.ParameterName ?? string.Empty,
                x.ServiceKind,
                FormatNullableDouble(x.Value),
                string.Empty,
                "служебная частота",
                string.Empty,
                string.Empty,
                string.Empty,
                "служебный параметр старого ДИЭС",
                string.Empty,
                string.Empty,
                string.Empty,
                string.Join(';', x.StateCandidates.Select(candidate => $"ДС #{candidate.StateId.ToString(CultureInfo.InvariantCulture)} {candidate.StateName ?? "*"} [{candidate.Confidence}]")),
                x.Reason,
                string.Empty,
                string.Empty);
        }

        foreach (var x in report.BindingGaps)
        {
            // Gap rows keep the reference-parameter columns, unlike the User sections, and use the
            // same candidate format as the service-frequency rows.
            WriteCsvRow(sb,
                "BindingGap",
                report.UnitId ?? string.Empty,
                report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                report.ConfigHash,
                x.ParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.ParameterPointNo),
                x.ParameterBlockName ?? string.Empty,
                FormatNullableInt(x.ParameterTargetNo),
                x.ParameterName ?? string.Empty,
                x.ParameterProcSchemeName,
                string.Empty,
                string.Empty,
                x.RequiredInputKind,
                string.Empty,
                x.ReferenceParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                x.ReferenceParameterName ?? string.Empty,
                x.ReferenceMatchKind,
                string.Empty,
                string.Empty,
                string.Join(';', x.Variables),
                string.Join(';', x.StateCandidates.Select(candidate => $"ДС #{candidate.StateId.ToString(CultureInfo.InvariantCulture)} {candidate.StateName ?? "*"} [{candidate.Confidence}]")),
                x.Reason,
                string.Empty,
                string.Empty);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns a new array in both branches, so the caller never holds the report's own list. With
    /// no service parameters it copies the list as is. Otherwise it drops by id through a HashSet:
    /// service ids {5, 7} and parameters 4, 5, 6 leave 4 and 6. Duplicate service ids collapse in
    /// the set.
    /// </summary>
    private static LegacyUnitModelParameterItem[] ExcludeServiceFrequencyParameters(DiagnosticLegacyUnitModelSyncReport report)
    {
        if (report.ServiceFrequencyParameters.Count == 0)
        {
            return report.Parameters.ToArray();
        }

        var serviceFrequencyParameterIds = report.ServiceFrequencyParameters
            .Select(static x => x.ParameterId)
            .ToHashSet();
        return report.Parameters
            .Where(x => !serviceFrequencyParameterIds.Contains(x.ParameterId))
            .ToArray();
    }

    /// <summary>
    /// Filters bindings by their parameter side only. A binding is dropped whenever its ParameterId
    /// is a service-frequency parameter, whatever state it points to.
    /// </summary>
    private static LegacyUnitModelStateBindingItem[] ExcludeServiceFrequencyStateBindings(DiagnosticLegacyUnitModelSyncReport report)
    {
        if (report.ServiceFrequencyParameters.Count == 0)
        {
            return report.StateBindings.ToArray();
        }

        var serviceFrequencyParameterIds = report.ServiceFrequencyParameters
            .Select(static x => x.ParameterId)
            .ToHashSet();
        return report.StateBindings
            .Where(x => !serviceFrequencyParameterIds.Contains(x.ParameterId))
            .ToArray();
    }

    /// <summary>
    /// Produces "#id name (matchKind)" when a reference id exists, for example "#12 Pump (ById)",
    /// and "не найден" otherwise. The name and kind are used as they are, so a null name leaves a
    /// gap after the id.
    /// </summary>
    private static string FormatReference(LegacyUnitModelParameterItem item)
    {
        return item.ReferenceParameterId.HasValue
            ? $"#{item.ReferenceParameterId.Value.ToString(CultureInfo.InvariantCulture)} {item.ReferenceParameterName} ({item.ReferenceMatchKind})"
            : "не найден";
    }

    /// <summary>
    /// Same format as FormatReference, written separately because the gap item is a different type.
    /// </summary>
    private static string FormatGapReference(LegacyUnitModelBindingGapItem item)
    {
        return item.ReferenceParameterId.HasValue
            ? $"#{item.ReferenceParameterId.Value.ToString(CultureInfo.InvariantCulture)} {item.ReferenceParameterName} ({item.ReferenceMatchKind})"
            : "не найден";
    }

    /// <summary>
    /// Same format again, for User dependency items, used in the Markdown reference column.
    /// </summary>
    private static string FormatUserDependencyReference(LegacyUnitModelUserDependencyItem item)
    {
        return item.ReferenceParameterId.HasValue
            ? $"#{item.ReferenceParameterId.Value.ToString(CultureInfo.InvariantCulture)} {item.ReferenceParameterName} ({item.ReferenceMatchKind})"
            : "не найден";
    }

    /// <summary>
    /// Joins the explicit and named parts with "; ", skipping either one when it is empty so no
    /// stray separator appears. Only the CSV uses it; the Markdown shows the two parts in separate
    /// columns.
    /// </summary>
    private static string FormatResolvedUserDependencies(LegacyUnitModelUserDependencyItem item)
    {
        var parts = new List<string>();
        var explicitDependencies = FormatResolvedExplicitUserDependencies(item);
        if (!string.IsNullOrEmpty(explicitDependencies))
        {
            parts.Add(explicitDependencies);
        }

        var namedDependencies = FormatResolvedNamedUserDependencies(item);
        if (!string.IsNullOrEmpty(namedDependencies))
        {
            parts.Add(namedDependencies);
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Returns an empty string, not "нет", when nothing resolved, which lets
    /// FormatResolvedUserDependencies drop the part. Each entry reads "alias-&gt;#id name
    /// [scheme]".
    /// </summary>
    private static string FormatResolvedExplicitUserDependencies(LegacyUnitModelUserDependencyItem item)
    {
        return item.ResolvedParameters.Count == 0
            ? string.Empty
            : string.Join("; ", item.ResolvedParameters.Select(static x =>
                $"{x.Alias}->#{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName} [{x.ProcSchemeName}]"));
    }

    /// <summary>
    /// Like the explicit form, but the brackets also hold the confidence and, when candidates were
    /// hidden, a "; скрыто ещё N" tail from FormatHiddenNamedDependencyCount.
    /// </summary>
    private static string FormatResolvedNamedUserDependencies(LegacyUnitModelUserDependencyItem item)
    {
        return item.ResolvedNamedDependencies.Count == 0
            ? string.Empty
            : string.Join("; ", item.ResolvedNamedDependencies.Select(static x =>
                $"{x.Alias}->#{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName} [{x.ProcSchemeName}; {x.Confidence}{FormatHiddenNamedDependencyCount(x)}]"));
    }

    /// <summary>
    /// A thin wrapper, so the context-impact paths and the compare-plan paths share
    /// FormatDependencyInputs.
    /// </summary>
    private static string FormatLegacyContextDependencyInputs(LegacyUnitModelLegacyContextImpactItem item)
    {
        return FormatDependencyInputs(item.DependencyInputs);
    }

    /// <summary>
    /// Returns "нет" on an empty list, so the cell is never blank. Each input shows its alias, id,
    /// name, scheme and archive value, with a missing value left empty after "значение=".
    /// </summary>
    private static string FormatDependencyInputs(IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> inputs)
    {
        return inputs.Count == 0
            ? "нет"
            : string.Join("; ", inputs.Select(static x =>
                $"{x.Alias}->#{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName} [{x.ProcSchemeName}; значение={FormatNullableDouble(x.Value)}]"));
    }

    /// <summary>
    /// Lists at most the first six impacts and appends a count of the rest. With nine items the
    /// text holds six entries followed by "; скрыто ещё 3"; with six or fewer nothing is appended,
    /// and an empty list gives "нет".
    /// </summary>
    private static string FormatDsStatePlanParameterImpacts(IReadOnlyList<LegacyUnitModelDsStatePlanParameterImpact> items)
    {
        return items.Count == 0
            ? "нет"
            : string.Join("; ", items
                .Take(6)
                .Select(static x => $"#{x.ParameterId.ToString(CultureInfo.InvariantCulture)} {x.ParameterName ?? "*"} [{x.ArchiveStateStatus}; значение={FormatNullableDouble(x.ArchiveValue)}; уставка={FormatNullableDouble(x.ArchiveThreshold)}; превышение%={FormatNullableDouble(x.ExceedPercent)}]")) +
              (items.Count > 6 ? "; скрыто ещё " + (items.Count - 6).ToString(CultureInfo.InvariantCulture) : string.Empty);
    }

    /// <summary>
    /// Adds text only for a positive count, so zero or a negative value leaves the bracket
    /// unchanged.
    /// </summary>
    private static string FormatHiddenNamedDependencyCount(LegacyUnitModelUserDependencyVariableReference item)
    {
        return item.HiddenCandidateCount > 0
            ? "; скрыто ещё " + item.HiddenCandidateCount.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Builds up to two labelled parts, "pNNN: ..." for missing explicit aliases and "именованные:
    /// ..." for unresolved named ones. An empty string means nothing is missing.
    /// </summary>
    private static string FormatMissingUserDependencies(LegacyUnitModelUserDependencyItem item)
    {
        var parts = new List<string>();
        if (item.MissingDependencyAliases.Count > 0)
        {
            parts.Add("pNNN: " + string.Join(", ", item.MissingDependencyAliases));
        }

        if (item.UnresolvedNamedDependencyAliases.Count > 0)
        {
            parts.Add("именованные: " + string.Join(", ", item.UnresolvedNamedDependencyAliases));
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Russian yes/no text used for the input-available cells in both exports.
    /// </summary>
    private static string BoolName(bool value)
    {
        return value ? "да" : "нет";
    }

    /// <summary>
    /// Public, so other code can print the same labels. Any status other than Supported or
    /// Conditional, including values outside the enum's names, falls to "неподдержано".
    /// </summary>
    public static string SupportStatusName(LegacyUnitModelSupportStatus status)
    {
        return status switch
        {
            LegacyUnitModelSupportStatus.Supported => "поддержано",
            LegacyUnitModelSupportStatus.Conditional => "условно",
            _ => "неподдержано"
        };
    }

    /// <summary>
    /// A missing number becomes an empty string, never "0", in both Markdown and CSV.
    /// </summary>
    private static string FormatNullableInt(int? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// G9 with the invariant culture keeps up to nine significant digits and uses a dot as the
    /// decimal separator: 1/3 prints as "0.333333333". Null prints as an empty string.
    /// </summary>
    private static string FormatNullableDouble(double? value)
    {
        return value?.ToString("G9", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Makes text fit one Markdown table cell. A pipe becomes "\|" so it does not start a new
    /// column, and CR and LF each become a space, so "a\r\nb" turns into "a  b" with two spaces.
    /// Null becomes an empty string.
    /// </summary>
    private static string Escape(string? text)
    {
        return (text ?? string.Empty)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Writes the values comma-separated and ends the row with AppendLine, so the line ending is
    /// Environment.NewLine. Every value goes through EscapeCsv, which requires it to be non-null.
    /// </summary>
    private static void WriteCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeCsv(values[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Leaves a value bare unless it contains a comma, a double quote, CR or LF. Otherwise it wraps
    /// the value in quotes and doubles inner quotes: a, "b" becomes "a, ""b""". A null value would
    /// throw on the first Contains call.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
