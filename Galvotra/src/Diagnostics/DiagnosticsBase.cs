/*
 * Diagnosis and prognosis request records share a base record carrying the uid, route id, author
 * id and comment; each derived record adds one field: a date, a predicted fault state or a
 * prognosis date.
 */
namespace Galvotra.Diagnostics;

public abstract record DiagnosticsBase(int Uid, int DiagnosticRouteId, int AuthorId, string Comment) { }

public record DiagnosisRequest(int Uid, DateTimeOffset Date, int DiagnosticRouteId, int AuthorId, string Comment) : DiagnosticsBase(Uid, DiagnosticRouteId, AuthorId, Comment);

public record PrognosisForStateRequest(int Uid, FaultState PrognosisState, int DiagnosticRouteId, int AuthorId, string Comment) : DiagnosticsBase(Uid, DiagnosticRouteId, AuthorId, Comment);

public record PrognosisForDateRequest(int Uid, DateTimeOffset PrognosisDate, int DiagnosticRouteId, int AuthorId, string Comment) : DiagnosticsBase(Uid, DiagnosticRouteId, AuthorId, Comment);
