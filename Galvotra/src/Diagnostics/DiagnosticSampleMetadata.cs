/*
 * Holds an optional frequency type and measurement direction, both defaulting to null.
 */
using System.Diagnostics;

namespace Galvotra.Diagnostics;

/// <summary>
/// The debugger shows the record's ToString() output.
/// </summary>
[DebuggerDisplay($"{nameof(ToString)}()")]
public sealed record DiagnosticSampleMetadata(AcsFreqType? FrequencyType = null, Direction? MeasurementDirection = null);
