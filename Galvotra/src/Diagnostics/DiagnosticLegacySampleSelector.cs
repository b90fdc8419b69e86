/*
 * Chooses which measurement sample records feed a diagnostic processor by narrowing them in
 * stages. Records with empty samples are dropped first, then records are matched on AcsType. For
 * spectrum inputs they are further narrowed by spectrum mode and by the legacy low/high frequency
 * flags, and finally by measurement direction. Each stage returns a selection holding the
 * surviving records and a diagnostic comment, and the next stage works on those records. Select
 * joins the non-blank comments with "; " and orders the result newest first by Ts. Some stages
 * fall back to their input when nothing matches, while others return an empty set that carries
 * through to the end.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticLegacySampleSelector
{
	/// <summary>
	/// Convenience overload that runs the selection over the binding's SampleRecords.
	/// </summary>
	public static DiagnosticLegacySampleSelection Select(
		DiagnosticInputBinding binding,
		ProcessorInputRequirement requirement,
		LegacyProcFlags flags)
	{
		return Select(binding.SampleRecords, requirement, flags);
	}

	public static DiagnosticLegacySampleSelection Select(
		IEnumerable<MeasurementSamplesRecord> records,
		ProcessorInputRequirement requirement,
		LegacyProcFlags flags)
	{
		// Records with zero-length Samples never reach any filter; if none remain, the chain stops
		// with an empty selection and a single comment.
		var availableRecords = records
			.Where(x => x.Samples.Length > 0)
			.ToArray();

		if (availableRecords.Length == 0)
		{
			return new DiagnosticLegacySampleSelection(
				Array.Empty<MeasurementSamplesRecord>(),
				"vector selector: нет записей с samples");
		}

		var acsTypePass = FilterByAcsType(availableRecords, requirement);
		// The AcsType stage is the only one whose empty result returns immediately, so its comment
		// is then the only one reported.
		if (acsTypePass.Records.Count == 0)
		{
			return acsTypePass;
		}

		// Non-spectrum requirements skip both the mode and frequency steps, but the mode pass
		// still contributes a comment saying no spectral mode was chosen.
		var modePass = requirement.Kind == ProcessorInputKind.Spectrum
			? FilterBySpectrumMode(acsTypePass.Records, requirement.SpectrumMode, flags)
			: new DiagnosticLegacySampleSelection(acsTypePass.Records, "vector selector: сигнал без выбора спектрального режима");

		var modefilteredRecords = modePass.Records.Count > 0
			? modePass.Records
			: acsTypePass.Records;

		// An empty frequency result is not replaced here, so the direction stage can receive no
		// records.
		var frequencyPass = requirement.Kind == ProcessorInputKind.Spectrum
			? FilterByFrequencyComposition(modefilteredRecords, flags)
			: new DiagnosticLegacySampleSelection(modefilteredRecords, string.Empty);

		var directionPass = FilterByDirection(frequencyPass.Records, requirement.DirectionMask);

		var filteredRecords = directionPass.Records;

		// Stages that do not apply return string.Empty and are dropped here. Example: a spectrum
		// request with RndSpectra and no frequency or direction limits yields "vector selector:
		// AcsType=Spectrum, записей 3/5; legacy ProcFlags: выбран спектр огибающей (2/3)".
		var comment = string.Join(
			"; ",
			new[] { acsTypePass.Comment, modePass.Comment, frequencyPass.Comment, directionPass.Comment }
				.Where(x => !string.IsNullOrWhiteSpace(x)));

		// Sorting by descending Ts puts the newest record first; OrderByDescending is stable, so
		// records with equal Ts keep their filtered order.
		return new DiagnosticLegacySampleSelection(
			filteredRecords.OrderByDescending(x => x.Ts).ToArray(),
			comment);
	}

	private static DiagnosticLegacySampleSelection FilterByAcsType(
		IReadOnlyList<MeasurementSamplesRecord> records,
		ProcessorInputRequirement requirement)
	{
		// Requirement kinds other than Spectrum and Signal map to null, meaning any AcsType is
		// accepted.
		var expectedType = requirement.Kind switch
		{
			ProcessorInputKind.Spectrum => (AcsType?)AcsType.Spectrum,
			ProcessorInputKind.Signal => AcsType.Signal,
			_ => null,
		};

		if (expectedType is null)
		{
			return new DiagnosticLegacySampleSelection(records, "vector selector: тип входа не ограничен");
		}

		var typedRecords = records
			.Where(x => x.AcsType == expectedType.Value)
			.ToArray();

		if (typedRecords.Length > 0)
		{
			return new DiagnosticLegacySampleSelection(
				typedRecords,
				$"vector selector: AcsType={expectedType.Value}, записей {typedRecords.Length}/{records.Count}");
		}

		// Unlike the mode stage there is no fallback here, so an empty result ends Select early.
		return new DiagnosticLegacySampleSelection(
			Array.Empty<MeasurementSamplesRecord>(),
			$"vector selector: нет записей AcsType={expectedType.Value}");
	}

	private static DiagnosticLegacySampleSelection FilterBySpectrumMode(
		IReadOnlyList<MeasurementSamplesRecord> records,
		ProcessorSpectrumMode requestedMode,
		LegacyProcFlags flags)
	{
		// Legacy flags can override the requested mode, so the comment reports the effective mode
		// rather than the requested one.
		var effectiveMode = ResolveEffectiveSpectrumMode(requestedMode, flags);
		// Full accepts every AcsMode except PhaseSpectre, making it broader than Ordinary; any
		// other resolved mode accepts all records.
		var filtered = records
			.Where(effectiveMode switch
			{
				ProcessorSpectrumMode.Envelope => IsEnvelopeSpectrum,
				ProcessorSpectrumMode.Full => IsFullSpectrumCompatible,
				ProcessorSpectrumMode.Ordinary => IsOrdinarySpectrum,
				_ => _ => true,
			})
			.ToArray();

		if (filtered.Length > 0)
		{
			return new DiagnosticLegacySampleSelection(
				filtered,
				$"legacy ProcFlags: выбран {FormatMode(effectiveMode)} ({filtered.Length}/{records.Count})");
		}

		// When no record matches the mode, every input record is kept, so this stage never empties
		// a non-empty list.
		return new DiagnosticLegacySampleSelection(
			records,
			$"legacy ProcFlags: {FormatMode(effectiveMode)} не найден, fallback на все спектры ({records.Count})");
	}

	private static DiagnosticLegacySampleSelection FilterByFrequencyComposition(
		IReadOnlyList<MeasurementSamplesRecord> records,
		LegacyProcFlags flags)
	{
		// Only bits inside FreqMask count; no frequency bits, or exactly AllFreq, means no
		// restriction and no comment.
		var freqFlags = flags & LegacyProcFlags.FreqMask;
		if (freqFlags == 0 || freqFlags == LegacyProcFlags.AllFreq)
		{
			return new DiagnosticLegacySampleSelection(records, string.Empty);
		}

		// Once any record carries FrequencyType metadata, records without it are excluded; if none
		// carry it, the filter is skipped entirely.
		var withFrequencyType = records
			.Where(x => DiagnosticSampleMetadataStore.TryGetFrequencyType(x, out _))
			.ToArray();
		if (withFrequencyType.Length == 0)
		{
			return new DiagnosticLegacySampleSelection(
				records,
				$"legacy ProcFlags: {FormatFrequencyRequest(flags)} запрошены, но FrequencyType metadata отсутствует; фильтр НЧ/ВЧ не применялся");
		}

		// This can return empty. For example, LowFreq is requested but the records are tagged only
		// High.
		var filtered = SelectByLegacyFrequencyPriority(withFrequencyType, freqFlags, out var comment);
		if (filtered.Length == 0)
		{
			return new DiagnosticLegacySampleSelection(
				Array.Empty<MeasurementSamplesRecord>(),
				$"legacy ProcFlags: {FormatFrequencyRequest(flags)} не найдены в FrequencyType metadata; спектры не выбраны");
		}

		return new DiagnosticLegacySampleSelection(
			filtered,
			$"legacy ProcFlags: выбрана полоса {comment} ({filtered.Length}/{records.Count})");
	}

	private static DiagnosticLegacySampleSelection FilterByDirection(
		IReadOnlyList<MeasurementSamplesRecord> records,
		ProcessorDirectionMask directionMask)
	{
		if (directionMask == ProcessorDirectionMask.None ||
			directionMask == ProcessorDirectionMask.Any)
		{
			return new DiagnosticLegacySampleSelection(records, string.Empty);
		}

		// Same rule as the frequency stage: untagged records are dropped only if at least one
		// record has direction metadata.
		var withDirection = records
			.Where(x => DiagnosticSampleMetadataStore.TryGetMeasurementDirection(x, out _))
			.ToArray();
		if (withDirection.Length == 0)
		{
			return new DiagnosticLegacySampleSelection(
				records,
				$"legacy ProcFlags: направление {FormatDirectionMask(directionMask)} запрошено, но MeasurementDirection metadata отсутствует; фильтр направления не применялся");
		}

		// The direction is read again because the previous pass discarded the out value.
		var filtered = withDirection
			.Where(x =>
				DiagnosticSampleMetadataStore.TryGetMeasurementDirection(x, out var direction) &&
				DirectionMatches(direction, directionMask))
			.ToArray();
		if (filtered.Length == 0)
		{
			return new DiagnosticLegacySampleSelection(
				Array.Empty<MeasurementSamplesRecord>(),
				$"legacy ProcFlags: направление {FormatDirectionMask(directionMask)} не найдено в MeasurementDirection metadata; спектры не выбраны");
		}

		return new DiagnosticLegacySampleSelection(
			filtered,
			$"legacy ProcFlags: выбрано направление {FormatDirectionMask(directionMask)} ({filtered.Length}/{records.Count})");
	}

	private static ProcessorSpectrumMode ResolveEffectiveSpectrumMode(
		ProcessorSpectrumMode requestedMode,
		LegacyProcFlags flags)
	{
		// Legacy flags take priority over the requested mode, in the order RndSpectra,
		// FullSpectra, OrdSpectra; with no flag set, an Any request becomes Ordinary.
		if ((flags & LegacyProcFlags.RndSpectra) != 0)
		{
			return ProcessorSpectrumMode.Envelope;
		}

		if ((flags & LegacyProcFlags.FullSpectra) != 0)
		{
			return ProcessorSpectrumMode.Full;
		}

		if ((flags & LegacyProcFlags.OrdSpectra) != 0)
		{
			return ProcessorSpectrumMode.Ordinary;
		}

		return requestedMode == ProcessorSpectrumMode.Any
			? ProcessorSpectrumMode.Ordinary
			: requestedMode;
	}

	/// <summary>
	/// Four AcsMode values count as ordinary; Rounded, used for envelope spectra, is not among
	/// them.
	/// </summary>
	private static bool IsOrdinarySpectrum(MeasurementSamplesRecord record)
	{
		return record.AcsMode is AcsMode.Usual
			or AcsMode.Wave
			or AcsMode.FromFilter
			or AcsMode.FromFilterWindowingHann;
	}

	private static bool IsEnvelopeSpectrum(MeasurementSamplesRecord record)
	{
		return record.AcsMode == AcsMode.Rounded;
	}

	private static bool IsFullSpectrumCompatible(MeasurementSamplesRecord record)
	{
		return record.AcsMode != AcsMode.PhaseSpectre;
	}

	/// <summary>
	/// All three candidate lists are computed up front, and anyFrequencyRecords excludes records
	/// tagged AcsFreqType.None.
	/// </summary>
	private static MeasurementSamplesRecord[] SelectByLegacyFrequencyPriority(
			IReadOnlyList<MeasurementSamplesRecord> records,
			LegacyProcFlags freqFlags,
			out string comment)
	{
		var lowRecords = records
			.Where(x => DiagnosticSampleMetadataStore.TryGetFrequencyType(x, out var type) && type == AcsFreqType.Low)
			.ToArray();
		var highRecords = records
			.Where(x => DiagnosticSampleMetadataStore.TryGetFrequencyType(x, out var type) && type == AcsFreqType.High)
			.ToArray();
		var anyFrequencyRecords = records
			.Where(x => DiagnosticSampleMetadataStore.TryGetFrequencyType(x, out var type) && type != AcsFreqType.None)
			.ToArray();

		switch (freqFlags)
		{
			case LegacyProcFlags.LowFreq:
				comment = "НЧ";
				return lowRecords;

			case LegacyProcFlags.HighFreq:
				comment = "ВЧ";
				return highRecords;

			// LowHigh prefers Low records. Without them it takes every record whose type is not
			// None, which is not limited to High.
			case LegacyProcFlags.LowHigh:
				if (lowRecords.Length > 0)
				{
					comment = "НЧ из НЧ/ВЧ";
					return lowRecords;
				}

				comment = "ВЧ из НЧ/ВЧ fallback";
				return anyFrequencyRecords;

			// HighLow prefers High records but falls back only to Low records, so it is not
			// symmetric with LowHigh.
			case LegacyProcFlags.HighLow:
				if (highRecords.Length > 0)
				{
					comment = "ВЧ из ВЧ/НЧ";
					return highRecords;
				}

				comment = "НЧ из ВЧ/НЧ fallback";
				return lowRecords;

			// Any combination of frequency bits outside the four named values passes every record
			// through unchanged.
			default:
				comment = FormatFrequencyRequest(freqFlags);
				return records.ToArray();
		}
	}

	/// <summary>
	/// Directions other than Vert, Horz and Axial never match, so such records are always filtered
	/// out.
	/// </summary>
	private static bool DirectionMatches(Direction direction, ProcessorDirectionMask mask)
	{
		return direction switch
		{
			Direction.Vert => (mask & ProcessorDirectionMask.Vertical) != 0,
			Direction.Horz => (mask & ProcessorDirectionMask.Horizontal) != 0,
			Direction.Axial => (mask & ProcessorDirectionMask.Axial) != 0,
			_ => false,
		};
	}

	private static string FormatMode(ProcessorSpectrumMode mode)
	{
		return mode switch
		{
			ProcessorSpectrumMode.Ordinary => "обычный спектр",
			ProcessorSpectrumMode.Envelope => "спектр огибающей",
			ProcessorSpectrumMode.Full => "full spectrum",
			_ => "любой спектр",
		};
	}

	/// <summary>
	/// Bit combinations without a named case fall back to the enum's ToString text.
	/// </summary>
	private static string FormatFrequencyRequest(LegacyProcFlags flags)
	{
		var freqFlags = flags & LegacyProcFlags.FreqMask;
		return freqFlags switch
		{
			LegacyProcFlags.AllFreq => "AllFreq",
			LegacyProcFlags.LowFreq => "НЧ",
			LegacyProcFlags.HighFreq => "ВЧ",
			LegacyProcFlags.LowHigh => "НЧ/ВЧ",
			LegacyProcFlags.HighLow => "ВЧ/НЧ",
			_ => freqFlags.ToString(),
		};
	}

	/// <summary>
	/// Letters are added in V, H, A order. For example, Vertical|Axial formats as "V/A", and a mask
	/// with none of the three bits gives "none".
	/// </summary>
	private static string FormatDirectionMask(ProcessorDirectionMask mask)
	{
		var parts = new List<string>();
		if ((mask & ProcessorDirectionMask.Vertical) != 0)
		{
			parts.Add("V");
		}

		if ((mask & ProcessorDirectionMask.Horizontal) != 0)
		{
			parts.Add("H");
		}

		if ((mask & ProcessorDirectionMask.Axial) != 0)
		{
			parts.Add("A");
		}

		return parts.Count == 0 ? "none" : string.Join('/', parts);
	}
}
