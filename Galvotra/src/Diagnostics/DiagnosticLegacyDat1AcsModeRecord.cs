using System;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// One plausible 71-byte AcsMode record recovered from a legacy Dat1 payload.
/// </summary>
/// <param name="Offset">Absolute file offset where the candidate record starts.</param>
/// <param name="EndOffset">Exclusive absolute file offset where the candidate record ends.</param>
/// <param name="UnitId">Raw 7-byte station unit identifier.</param>
/// <param name="PtNo">1-based sensor sequence number inside the station layout.</param>
/// <param name="Enabled">True when persisted sensor is enabled.</param>
/// <param name="Type">Raw sensor class id.</param>
/// <param name="TypeName">AMS500 sensor class label.</param>
/// <param name="Mode">Raw queried mode id (1 = measured field output).</param>
/// <param name="ModeName">AMS500 mode label.</param>
/// <param name="Direction">Raw physical field direction id.</param>
/// <param name="DirectionName">AMS500 field direction label.</param>
/// <param name="Units">Raw display units id.</param>
/// <param name="UnitsName">AMS500 display units label.</param>
/// <param name="Scale">Raw scale id.</param>
/// <param name="ScaleName">AMS500 scale label.</param>
/// <param name="Input">Raw physical device input id.</param>
/// <param name="InputName">PLUG label for the raw input id.</param>
/// <param name="DevType">Raw logical device type id.</param>
/// <param name="DevTypeName">AMS500 logical device type label.</param>
/// <param name="Size">Raw logical device size id.</param>
/// <param name="UpperFreq">Raw logical device upper-frequency index.</param>
/// <param name="FilterFreq">Analysis filter upper bound in Hz (0 = disabled / unconstrained).</param>
/// <param name="NumAvg">Raw minimum spectrum count before export-ready.</param>
/// <param name="Synch">Raw logical device fixed-spectral-separation selector.</param>
/// <param name="GainCode">LOWBYTE(Offset1914) gain selector (0/1/2 -> 40/63/100 dB).</param>
/// <param name="Comment">Human-readable unit comment/user tag.</param>
/// <param name="IsPlausible">True when the record passes the fail-fast plausibility gate.</param>
/// <param name="Problem">Why implausible; empty when plausible.</param>
public sealed record DiagnosticLegacyDat1AcsModeRecord(long Offset, long EndOffset, string UnitId, int PtNo, bool Enabled, int Type, string TypeName, int Mode, string ModeName, int Direction, string DirectionName, int Units, string UnitsName, int Scale, string ScaleName, int Input, string InputName, int DevType, string DevTypeName, int Size, int UpperFreq, float FilterFreq, int NumAvg, int Synch, byte GainCode, string Comment, bool IsPlausible, string Problem);
