/*
 * Immutable value describing one candidate acoustic record: its file offsets, numeric header codes
 * paired with display names, calibration coefficients, the packed data span, and a plausibility
 * verdict with its problem text.
 */
using System;

namespace Galvotra.Diagnostics;

/// <summary>
/// Being a positional record, every parameter becomes an init-only property, and two candidates
/// compare equal when all fields match.
/// </summary>
public sealed record DiagnosticLegacyDat1AcousticCandidate(
	long AcsModeOffset,
	long TailOffset,
	string UnitId,
	int PtNo,
	int Type,
	string TypeName,
	int Mode,
	string ModeName,
	int Direction,
	string DirectionName,
	int Units,
	string UnitsName,
	int Scale,
	string ScaleName,
	int DevType,
	string DevTypeName,
	int Size,
	int UpperFreq,
	float FilterFreq,
	int NumAvg,
	int Synch,
	byte GainCode,
	DateTimeOffset? MeasurementTime,
	short SerialNo,
	byte LowHigh,
	string LowHighName,
	float SumCoef,
	float MultCoef,
	long PackedDataOffset,
	long PackedDataLength,
	long PackedDataEndOffset,
	bool IsPlausible,
	string Problem);
