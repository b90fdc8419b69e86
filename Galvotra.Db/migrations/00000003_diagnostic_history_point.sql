-- Diagnostic history points as Database.SaveDiagnosticHistoryPoint writes them (beside their diagnosis_run rows).
CREATE TABLE diagnostic_history_point (
  id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY, uid INTEGER NOT NULL REFERENCES unit(id),
  diagnostic_route_id INTEGER NOT NULL REFERENCES diagnosis_route(id), measurement_id BIGINT, ts TIMESTAMPTZ NOT NULL,
  started_at TIMESTAMPTZ, completed_at TIMESTAMPTZ, status INTEGER NOT NULL, deterioration DOUBLE PRECISION,
  alarm BOOLEAN, source_points_json JSONB, states_json JSONB NOT NULL, summary_json JSONB, calculation_trace_json JSONB,
  error_message TEXT
);
