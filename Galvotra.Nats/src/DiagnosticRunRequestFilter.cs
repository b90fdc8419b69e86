/*
 * Same fields as the history filter, but a distinct record type, so instances of the two never
 * compare equal.
 */
namespace Galvotra.Nats;

internal record DiagnosticRunRequestFilter(int Uid, int DiagnosticRouteId, DateTimeOffset From, DateTimeOffset Till);
