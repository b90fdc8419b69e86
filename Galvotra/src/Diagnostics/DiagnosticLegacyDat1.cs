/*
 * Sealed records hold three kinds of data: a diagnostic parameter with its offsets and scripts, a
 * single text hit, and a marker window that groups text hits with a marker offset and context
 * bounds.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Record equality compares every field, so identical parameters at different offsets are unequal.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigDiagnosticParameter(
    long Offset,
    long EndOffset,
    int Id,
    string Guid,
    string Name,
    int TargetEntryNo,
    bool UserCreated,
    bool ManualInput,
    string HiLimitScript,
    string LoLimitScript,
    string DPSetScript,
    string MainDPScript,
    string Algorithm,
    string LeftBoundScript,
    string RightBoundScript,
    string GearMeshFrequencyScript,
    long ProcFlags,
    int ProcScheme,
    int Model,
    int PolynomialPower,
    string ChannelId,
    int? FulcrumNo,
    bool IsPlausible,
    string Problem);

public sealed record DiagnosticLegacyDat1ConfigTextHit(
    long Offset,
    int Length,
    string Text,
    string Kind);

/// <summary>
/// Equality compares NearbyStrings by list reference, not by content.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigMarkerWindow(
    string MarkerName,
    long MarkerOffset,
    long ContextStartOffset,
    long ContextEndOffset,
    IReadOnlyList<DiagnosticLegacyDat1ConfigTextHit> NearbyStrings);
