/*
 * Reads diagnostic history for a unit and route, and makes sure the PostgreSQL tables for
 * diagnostic parameters, route bindings, runs, states and calculation traces exist. Each
 * Ensure…Schema method first asks TryUseMigratedDiesDiagnosticsSchema whether the migration is
 * recorded and its tables are present. Only if that fails does it create the tables and indexes
 * itself with IF NOT EXISTS statements, then sets a flag so later calls skip all checks.
 * GetDiagnosticHistory ensures the run/history schema, prefers run rows over legacy history rows,
 * and maps them through TryMapDiagnosticHistoryRow. The upsert helpers write to the parameter
 * tables and expect them to exist already.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using DynamicData;

using LinqToDB;
using LinqToDB.Data;

using Microsoft.Extensions.Logging;

using Npgsql;
using System.Diagnostics.CodeAnalysis;

using Galvotra.Diagnostics;

namespace Galvotra.Db;

public partial class Database
{
    /// <summary>
    /// Returns points for one unit and route whose timestamps lie in the inclusive range
    /// from..till, ordered by time; rows that fail to parse are left out rather than failing the
    /// call.
    /// </summary>
    public IReadOnlyList<DiagnosticHistoryPoint> GetDiagnosticHistory(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till)
    {
        // Stays empty if neither source returns rows, so the method then returns an empty array.
        var rows = new List<DiagnosticHistoryDbRow>();

        Run(true, () =>
        {
            // Runs inside the Run callback, ahead of both queries, so the tables they read exist
            // even on a database that has not been migrated.
            EnsureDiagnosisHistorySchema();

            // Positional values for $1..$4 in the legacy query below; their order must match the
            // placeholders.
            var parameters = new LinqToDB.Data.DataParameter[]
            {
                new() { Value = uid },
                new() { Value = diagnosticRouteId },
                new() { Value = from },
                new() { Value = till },
            };

            // Run rows take priority: if the window holds at least one run, legacy
            // diagnosis_history rows in the same window are ignored entirely, even if they cover
            // other timestamps.
            var runRows = LoadDiagnosticRuns(uid, diagnosticRouteId, from, till);
            if (runRows.Count > 0)
            {
                rows = runRows
                    .Select(x => DiagnosticHistoryDbRow.FromRun(x))
                    .ToList();
                return;
            }

            // Legacy path. The JSONB columns are cast to text so they land in string properties,
            // and CalculationTraceJson is always NULL here because diagnosis_history has no trace
            // column. BETWEEN includes both ends of the range.
            rows = MainConnection.Query<DiagnosticHistoryDbRow>(
                @"SELECT id AS ""Id"",
       uid AS ""Uid"",
       diagnosis_route_id AS ""DiagnosticRouteId"",
       ts AS ""Ts"",
       state AS ""State"",
       states::text AS ""StatesJson"",
       summary::text AS ""SummaryJson"",
       NULL::text AS ""CalculationTraceJson"",
       comment AS ""Comment"",
       created_at AS ""CreatedAt"",
       node_guid AS ""NodeGuid""
FROM diagnosis_history
WHERE uid = $1
  AND diagnosis_route_id = $2
  AND ts BETWEEN $3 AND $4
ORDER BY ts",
                parameters).ToList();
        }, readOnly: false);

        // Mapping happens after Run returns, so JSON parsing is outside the database callback;
        // null results from unreadable rows are filtered out before the cast.
        return rows
            .Select(TryMapDiagnosticHistoryRow)
            .Where(x => x is not null)
            .Cast<DiagnosticHistoryPoint>()
            .ToArray();
    }

    /// <summary>
    /// to_regclass returns NULL instead of raising an error when no relation has that name, so a
    /// missing table yields false. The lookup is qualified with the public schema, so a table with
    /// the same name in another schema does not count.
    /// </summary>
    private bool TableExists(string tableName)
    {
        return MainConnection.Query<string>(
            "SELECT to_regclass($1)::text",
            new LinqToDB.Data.DataParameter { Value = "public." + tableName })
            .FirstOrDefault() is not null;
    }

    /// <summary>
    /// Any PostgresException, for example one raised when the migrations table itself does not
    /// exist, is treated as "not applied", which sends callers to the fallback schema creation.
    /// </summary>
    private bool IsMigrationApplied(string migrationName)
    {
        try
        {
            return MainConnection.Query<string>(
                "SELECT name FROM migrations WHERE name = $1 LIMIT 1",
                new LinqToDB.Data.DataParameter { Value = migrationName })
                .FirstOrDefault() is not null;
        }
        catch (PostgresException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the migration is recorded and every listed table exists; with no
    /// table names it depends on the migration record alone.
    /// </summary>
    private bool TryUseMigratedDiesDiagnosticsSchema(params string[] requiredTables)
    {
        if (!IsMigrationApplied(DiesDiagnosticsSchemaMigrationName))
        {
            return false;
        }

        // Checks each table with its own query; all missing names are gathered so the warning
        // lists them together.
        var missingTables = requiredTables
            .Where(tableName => !TableExists(tableName))
            .ToArray();

        if (missingTables.Length == 0)
        {
            return true;
        }

        // A recorded migration with missing tables is logged and then handled like an unapplied
        // one, so the caller creates the tables itself.
        logger.LogWarning(
            "DIES diagnostics migration {MigrationName} is marked as applied, but required tables are missing: {MissingTables}. Falling back to defensive compatibility schema creation.",
            DiesDiagnosticsSchemaMigrationName,
            string.Join(", ", missingTables));

        return false;
    }

    /// <summary>
    /// Makes sure diagnosis_parameter and diagnosis_route_parameter exist, either from the
    /// migration or by creating them here.
    /// </summary>
    private void EnsureDiagnosisParameterSchema()
    {
        // Once set, the flag skips both the migration lookup and the DDL for the rest of this
        // object's life.
        if (diagnosisParameterSchemaEnsured)
        {
            return;
        }

        if (TryUseMigratedDiesDiagnosticsSchema(
            "diagnosis_parameter",
            "diagnosis_route_parameter"))
        {
            diagnosisParameterSchemaEnsured = true;
            return;
        }

        logger.LogWarning(
            "DIES diagnostic parameter schema migration {MigrationName} has not been applied yet. Using defensive compatibility schema creation.",
            DiesDiagnosticsSchemaMigrationName);

        // Must run before the binding table is created, because diagnosis_route_parameter holds a
        // foreign key to diagnosis_parameter. The id column is GENERATED BY DEFAULT, so
        // UpsertDiagnosisParameter can insert explicit ids.
        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_parameter (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                uid INTEGER REFERENCES unit(id),
                name TEXT NOT NULL,
                kind SMALLINT NOT NULL DEFAULT 0,
                fulcrum_no INTEGER,
                target_no INTEGER,
                use_count INTEGER NOT NULL DEFAULT 0,
                lo_limit DOUBLE PRECISION,
                hi_limit DOUBLE PRECISION,
                lo_limit_default DOUBLE PRECISION,
                hi_limit_default DOUBLE PRECISION,
                weight DOUBLE PRECISION NOT NULL DEFAULT 1,
                enabled BOOLEAN NOT NULL DEFAULT TRUE,
                is_not BOOLEAN NOT NULL DEFAULT FALSE,
                processor_name TEXT NOT NULL DEFAULT '',
                channel_id TEXT,
                target_entry_no INTEGER NOT NULL DEFAULT 0,
                user_created BOOLEAN NOT NULL DEFAULT FALSE,
                manual_input BOOLEAN NOT NULL DEFAULT FALSE,
                hi_limit_script TEXT,
                lo_limit_script TEXT,
                dp_set_script TEXT,
                main_dp_script TEXT,
                algorithm TEXT,
                left_bound_script TEXT,
                right_bound_script TEXT,
                gear_mesh_frequency_script TEXT,
                proc_flags BIGINT NOT NULL DEFAULT 0,
                proc_scheme SMALLINT NOT NULL DEFAULT 1,
                model INTEGER NOT NULL DEFAULT 0,
                polynomial_power INTEGER NOT NULL DEFAULT 0,
                source JSONB NOT NULL DEFAULT '{}'::jsonb,
                created_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP,
                last_updated_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP,
                deleted_at TIMESTAMPTZ
            )
            """);

        // Bindings cascade on update and delete of their route or parameter, while deleting a
        // route item only sets diagnosis_route_item_id to NULL.
        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_route_parameter (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                diagnosis_route_id INTEGER NOT NULL REFERENCES diagnosis_route(id) ON UPDATE CASCADE ON DELETE CASCADE,
                diagnosis_parameter_id INTEGER NOT NULL REFERENCES diagnosis_parameter(id) ON UPDATE CASCADE ON DELETE CASCADE,
                diagnosis_route_item_id BIGINT REFERENCES diagnosis_route_item(id) ON UPDATE CASCADE ON DELETE SET NULL,
                source_tag_addr TEXT,
                sort_order INTEGER NOT NULL DEFAULT 0,
                created_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP,
                last_updated_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP
            )
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_parameter_uid_idx
                ON diagnosis_parameter(uid, id)
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_route_parameter_route_idx
                ON diagnosis_route_parameter(diagnosis_route_id, sort_order, id)
            """);

        // COALESCE turns NULL item ids and tag addresses into 0 and '', so two bindings that
        // differ only by being NULL there count as duplicates. Without it, PostgreSQL would treat
        // NULLs as distinct and allow repeated rows.
        MainConnection.Execute(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS diagnosis_route_parameter_unique_idx
                ON diagnosis_route_parameter(
                    diagnosis_route_id,
                    diagnosis_parameter_id,
                    COALESCE(diagnosis_route_item_id, 0),
                    COALESCE(source_tag_addr, '')
                )
            """);

        // Set only after every statement has succeeded; if one throws, the next call runs the
        // whole sequence again, which the IF NOT EXISTS clauses allow.
        diagnosisParameterSchemaEnsured = true;
    }

    /// <summary>
    /// Inserts or fully overwrites the row keyed by parameter.Id. An update also sets
    /// last_updated_at to now and clears deleted_at, so upserting a soft-deleted parameter makes it
    /// live again, while created_at keeps its first value.
    /// </summary>
    private void UpsertDiagnosisParameter(int uid, DiagnosisParameterRecord parameter, string source)
    {
        var processor = parameter.Processor;
        // The source column receives a JSON document holding the source label, the current UTC
        // time, the legacy variables and the defect group, serialized with the shared
        // Json.Options.
        var sourceMetadata = JsonSerializer.Serialize(new DiagnosisParameterSourceMetadata(
            source,
            GalvotraTime.UtcNow,
            parameter.LegacyVariables,
            parameter.DefectGroup), Json.Options);

        // The $32::jsonb cast turns the serialized string into JSONB. The enum values are cast to
        // short and long to match the SMALLINT and BIGINT columns, and nullable values become
        // DBNull so the column is written as SQL NULL.
        MainConnection.Execute(
            """
            INSERT INTO diagnosis_parameter (
                id, uid, name, kind, fulcrum_no, target_no, use_count,
                lo_limit, hi_limit, lo_limit_default, hi_limit_default,
                weight, enabled, is_not, processor_name, channel_id, target_entry_no,
                user_created, manual_input, hi_limit_script, lo_limit_script, dp_set_script,
                main_dp_script, algorithm, left_bound_script, right_bound_script,
                gear_mesh_frequency_script, proc_flags, proc_scheme, model, polynomial_power, source
            )
            VALUES (
                $1, $2, $3, $4, $5, $6, $7,
                $8, $9, $10, $11,
                $12, $13, $14, $15, $16, $17,
                $18, $19, $20, $21, $22,
                $23, $24, $25, $26,
                $27, $28, $29, $30, $31, $32::jsonb
            )
            ON CONFLICT (id) DO UPDATE SET
                uid = EXCLUDED.uid,
                name = EXCLUDED.name,
                kind = EXCLUDED.kind,
                fulcrum_no = EXCLUDED.fulcrum_no,
                target_no = EXCLUDED.target_no,
                use_count = EXCLUDED.use_count,
                lo_limit = EXCLUDED.lo_limit,
                hi_limit = EXCLUDED.hi_limit,
                lo_limit_default = EXCLUDED.lo_limit_default,
                hi_limit_default = EXCLUDED.hi_limit_default,
                weight = EXCLUDED.weight,
                enabled = EXCLUDED.enabled,
                is_not = EXCLUDED.is_not,
                processor_name = EXCLUDED.processor_name,
                channel_id = EXCLUDED.channel_id,
                target_entry_no = EXCLUDED.target_entry_no,
                user_created = EXCLUDED.user_created,
                manual_input = EXCLUDED.manual_input,
                hi_limit_script = EXCLUDED.hi_limit_script,
                lo_limit_script = EXCLUDED.lo_limit_script,
                dp_set_script = EXCLUDED.dp_set_script,
                main_dp_script = EXCLUDED.main_dp_script,
                algorithm = EXCLUDED.algorithm,
                left_bound_script = EXCLUDED.left_bound_script,
                right_bound_script = EXCLUDED.right_bound_script,
                gear_mesh_frequency_script = EXCLUDED.gear_mesh_frequency_script,
                proc_flags = EXCLUDED.proc_flags,
                proc_scheme = EXCLUDED.proc_scheme,
                model = EXCLUDED.model,
                polynomial_power = EXCLUDED.polynomial_power,
                source = EXCLUDED.source,
                last_updated_at = CURRENT_TIMESTAMP,
                deleted_at = NULL
            """,
            new LinqToDB.Data.DataParameter { Value = parameter.Id },
            new LinqToDB.Data.DataParameter { Value = uid },
            new LinqToDB.Data.DataParameter { Value = parameter.Name },
            new LinqToDB.Data.DataParameter { Value = (short)parameter.Kind },
            new LinqToDB.Data.DataParameter { Value = parameter.FulcrumNo ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.TargetNo ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.UseCount },
            new LinqToDB.Data.DataParameter { Value = parameter.LoLimit ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.HiLimit ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.LoLimitDefault ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.HiLimitDefault ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = parameter.Weight },
            new LinqToDB.Data.DataParameter { Value = parameter.Enabled },
            new LinqToDB.Data.DataParameter { Value = parameter.IsNot },
            new LinqToDB.Data.DataParameter { Value = processor.Name },
            new LinqToDB.Data.DataParameter { Value = processor.ChannelId ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.TargetEntryNo },
            new LinqToDB.Data.DataParameter { Value = processor.UserCreated },
            new LinqToDB.Data.DataParameter { Value = processor.ManualInput },
            new LinqToDB.Data.DataParameter { Value = processor.HiLimitScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.LoLimitScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.DPSetScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.MainDPScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.Algorithm ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.LeftBoundScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.RightBoundScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = processor.GearMeshFrequencyScript ?? (object)DBNull.Value },
            new LinqToDB.Data.DataParameter { Value = (long)processor.ProcFlags },
            new LinqToDB.Data.DataParameter { Value = (short)processor.ProcScheme },
            new LinqToDB.Data.DataParameter { Value = processor.Model },
            new LinqToDB.Data.DataParameter { Value = processor.PolynomialPower },
            new LinqToDB.Data.DataParameter { Value = sourceMetadata });
    }

    /// <summary>
    /// Replaces the binding identified by route, parameter, route item and tag address: it deletes
    /// any matching row and then inserts a new one. This way a changed sort order takes effect, and
    /// the new row gets a freshly generated id.
    /// </summary>
    private void UpsertDiagnosisRouteParameterBinding(DiagnosisRouteParameterBinding binding)
    {
        // One array feeds both statements; the DELETE uses only $1..$4 and the INSERT uses all
        // five.
        var parameters = new LinqToDB.Data.DataParameter[]
        {
            new() { Value = binding.DiagnosticRouteId },
            new() { Value = binding.DiagnosisParameterId },
            new() { Value = binding.RouteItemId ?? (object)DBNull.Value },
            new() { Value = binding.SourceTagAddr ?? (object)DBNull.Value },
            new() { Value = binding.SortOrder },
        };

        // Matches on the same COALESCE expressions as diagnosis_route_parameter_unique_idx, so a
        // NULL item id or tag address finds the existing row. The explicit ::bigint and ::text
        // casts give PostgreSQL a type for $3 and $4 when the value sent is NULL.
        MainConnection.Execute(
            """
            DELETE FROM diagnosis_route_parameter
            WHERE diagnosis_route_id = $1
              AND diagnosis_parameter_id = $2
              AND COALESCE(diagnosis_route_item_id, 0) = COALESCE($3::bigint, 0)
              AND COALESCE(source_tag_addr, '') = COALESCE($4::text, '')
            """,
            parameters);

        // After the DELETE, this INSERT cannot clash with the unique index on the same key.
        MainConnection.Execute(
            """
            INSERT INTO diagnosis_route_parameter
                (diagnosis_route_id, diagnosis_parameter_id, diagnosis_route_item_id, source_tag_addr, sort_order)
            VALUES
                ($1, $2, $3, $4, $5)
            """,
            parameters);
    }

    /// <summary>
    /// Makes sure the legacy history table, the run table and the per-run state and trace-item
    /// tables exist, with the same migration check and flag as the parameter schema.
    /// </summary>
    private void EnsureDiagnosisHistorySchema()
    {
        if (diagnosisHistorySchemaEnsured)
        {
            return;
        }

        if (TryUseMigratedDiesDiagnosticsSchema(
            "diagnosis_history",
            "diagnosis_run",
            "diagnosis_state",
            "diagnosis_calculation_trace_item"))
        {
            diagnosisHistorySchemaEnsured = true;
            return;
        }

        logger.LogWarning(
            "DIES diagnostic run/history schema migration {MigrationName} has not been applied yet. Using defensive compatibility schema creation.",
            DiesDiagnosticsSchemaMigrationName);

        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_history (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                uid INTEGER NOT NULL REFERENCES unit(id),
                diagnosis_route_id INTEGER NOT NULL REFERENCES diagnosis_route(id),
                ts TIMESTAMPTZ NOT NULL,
                state SMALLINT NOT NULL,
                states JSONB NOT NULL DEFAULT '[]'::jsonb,
                summary JSONB,
                comment TEXT,
                node_guid UUID,
                created_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP
            )
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_history_route_ts_idx
                ON diagnosis_history(uid, diagnosis_route_id, ts)
            """);

        // diagnosis_run must exist before diagnosis_state and diagnosis_calculation_trace_item,
        // because both reference it and are deleted with it through ON DELETE CASCADE.
        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_run (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                uid INTEGER NOT NULL REFERENCES unit(id),
                diagnosis_route_id INTEGER NOT NULL REFERENCES diagnosis_route(id),
                ts TIMESTAMPTZ NOT NULL,
                state SMALLINT NOT NULL,
                summary JSONB,
                calculation_trace JSONB,
                comment TEXT,
                node_guid UUID,
                created_at TIMESTAMPTZ NOT NULL DEFAULT CURRENT_TIMESTAMP
            )
            """);

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so columns that may be
        // absent from an older diagnosis_run are added separately here.
        MainConnection.Execute(
            """
            ALTER TABLE diagnosis_run
                ADD COLUMN IF NOT EXISTS calculation_trace JSONB
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_run_route_ts_idx
                ON diagnosis_run(uid, diagnosis_route_id, ts)
            """);

        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_state (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                diagnosis_run_id BIGINT NOT NULL REFERENCES diagnosis_run(id) ON UPDATE CASCADE ON DELETE CASCADE,
                route_item_id BIGINT NOT NULL,
                diagnosis_parameter_id INTEGER,
                diagnosis_parameter_name TEXT,
                processor_name TEXT,
                tag_addr TEXT NOT NULL,
                input_kind SMALLINT NOT NULL,
                unit_channel_uid INTEGER,
                unit_channel_no INTEGER,
                value DOUBLE PRECISION,
                state SMALLINT NOT NULL,
                status SMALLINT NOT NULL,
                source_ts TIMESTAMPTZ,
                comment TEXT NOT NULL DEFAULT ''
            )
            """);

        // These three ALTER statements do the same for diagnosis_state columns that an existing
        // table may lack.
        MainConnection.Execute(
            """
            ALTER TABLE diagnosis_state
                ADD COLUMN IF NOT EXISTS diagnosis_parameter_id INTEGER
            """);

        MainConnection.Execute(
            """
            ALTER TABLE diagnosis_state
                ADD COLUMN IF NOT EXISTS diagnosis_parameter_name TEXT
            """);

        MainConnection.Execute(
            """
            ALTER TABLE diagnosis_state
                ADD COLUMN IF NOT EXISTS processor_name TEXT
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_state_run_idx
                ON diagnosis_state(diagnosis_run_id, id)
            """);

        MainConnection.Execute(
            """
            CREATE TABLE IF NOT EXISTS diagnosis_calculation_trace_item (
                id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                diagnosis_run_id BIGINT NOT NULL REFERENCES diagnosis_run(id) ON UPDATE CASCADE ON DELETE CASCADE,
                diagnosis_parameter_id INTEGER,
                diagnosis_parameter_name TEXT,
                route_item_id BIGINT,
                tag_addr TEXT,
                input_kind SMALLINT NOT NULL,
                input_status SMALLINT,
                state_status SMALLINT,
                state SMALLINT,
                has_value BOOLEAN NOT NULL,
                has_explicit_limits BOOLEAN NOT NULL,
                has_limit_scripts BOOLEAN NOT NULL,
                has_main_scripts BOOLEAN NOT NULL,
                has_bounds_scripts BOOLEAN NOT NULL,
                processor_name TEXT,
                algorithm TEXT,
                algorithm_profile TEXT,
                algorithm_fallback BOOLEAN NOT NULL,
                algorithm_unsupported BOOLEAN NOT NULL,
                comment TEXT NOT NULL DEFAULT ''
            )
            """);

        MainConnection.Execute(
            """
            CREATE INDEX IF NOT EXISTS diagnosis_calculation_trace_item_run_idx
                ON diagnosis_calculation_trace_item(diagnosis_run_id, id)
            """);

        diagnosisHistorySchemaEnsured = true;
    }

    /// <summary>
    /// Converts one raw row into a DiagnosticHistoryPoint, or returns null when any JSON field
    /// cannot be read or the conversion throws.
    /// </summary>
    private static DiagnosticHistoryPoint? TryMapDiagnosticHistoryRow(DiagnosticHistoryDbRow row)
    {
        try
        {
            // A JSON null in states becomes an empty list. A null StatesJson string makes
            // Deserialize throw, which the catch below turns into a skipped row.
            var states = JsonSerializer.Deserialize<List<DiagnosticStateRecord>>(row.StatesJson, Json.Options)
                ?? new List<DiagnosticStateRecord>();
            // Blank or whitespace-only summary and trace text map to null instead of being parsed,
            // so the legacy path, where the trace is always NULL, yields points without a trace.
            var summary = string.IsNullOrWhiteSpace(row.SummaryJson)
                ? null
                : JsonSerializer.Deserialize<DiagnosticRunSummary>(row.SummaryJson, Json.Options);
            var calculationTrace = string.IsNullOrWhiteSpace(row.CalculationTraceJson)
                ? null
                : JsonSerializer.Deserialize<DiagnosticCalculationTrace>(row.CalculationTraceJson, Json.Options);

            // The stored state number is cast straight to FaultState without a range check.
            return new DiagnosticHistoryPoint(
                row.Uid,
                row.DiagnosticRouteId,
                row.Ts,
                (FaultState)row.State,
                states,
                summary,
                row.Comment,
                calculationTrace);
        }
        catch (Exception ex)
        {
            // Logs the row id with the exception and drops only this row, so one corrupt record
            // does not hide the rest of the history.
            logger.LogWarning(ex, "Не удалось прочитать строку истории диагностики #{id}", row.Id);
            return null;
        }
    }
}
