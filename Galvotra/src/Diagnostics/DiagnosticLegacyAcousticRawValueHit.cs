/*
 * Immutable positional record that holds a long byte offset and preformatted string fields,
 * compared by value.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyAcousticRawValueHit(
    long Offset,
    string Value,
    string MatchedExpectedValue,
    string Delta,
    string BytesHex,
    string NearbyText);
