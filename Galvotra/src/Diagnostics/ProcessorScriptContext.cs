/*
 * Builds the case-insensitive variable table that processor scripts evaluate against, and resolves
 * names from it. ForValue seeds the table from a sample value and a parameter record, then layers
 * legacy variables and caller extras on top. WithValue and WithVariables copy the table with
 * changes instead of mutating it. ForValue and WithVariables recompute the frequency aliases after
 * layering, so overridden speed or mesh entries flow into Fo, F0 and Fzub.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record ProcessorScriptContext(IReadOnlyDictionary<string, double> Variables)
{
	public static ProcessorScriptContext ForValue(
		double value,
		DiagnosisParameterRecord parameter,
		int? sampleCount = null,
		IReadOnlyDictionary<string, double>? extraVariables = null)
	{
		// The current value is exposed under four names. Each limit falls back from the set limit
		// to its default, then to zero.
		var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			["value"] = value,
			["x"] = value,
			["main"] = value,
			["base"] = value,
			["weight"] = parameter.Weight,
			["lo"] = parameter.LoLimit ?? parameter.LoLimitDefault ?? 0d,
			["hi"] = parameter.HiLimit ?? parameter.HiLimitDefault ?? 0d,
			["loDefault"] = parameter.LoLimitDefault ?? 0d,
			["hiDefault"] = parameter.HiLimitDefault ?? 0d,
			["targetEntryNo"] = parameter.Processor.TargetEntryNo,
			["model"] = parameter.Processor.Model,
			["polyPower"] = parameter.Processor.PolynomialPower,
			["pi"] = Math.PI,
			["e"] = Math.E
		};

		if (sampleCount is not null)
		{
			values["n"] = sampleCount.Value;
			values["sampleCount"] = sampleCount.Value;
			// For one sample lastIndex is 0. With zero samples it is clamped to 0 rather than -1.
			values["lastIndex"] = Math.Max(0, sampleCount.Value - 1);
		}

		if (parameter.LegacyVariables is not null)
		{
			foreach (var pair in parameter.LegacyVariables)
			{
				// NaN or infinite legacy values are skipped, so any base entry with the same name
				// stays in place.
				if (IsFinite(pair.Value))
				{
					values[pair.Key] = pair.Value;
				}
			}
		}

		if (extraVariables is not null)
		{
			foreach (var pair in extraVariables)
			{
				// Extras are not checked for finiteness and override any earlier entry with the
				// same key.
				values[pair.Key] = pair.Value;
			}
		}

		AddLegacyFrequencyAliases(values);

		return new ProcessorScriptContext(values);
	}

	public ProcessorScriptContext WithValue(double value)
	{
		// Only the four value names change, and the frequency aliases are kept as they are.
		return new ProcessorScriptContext(new Dictionary<string, double>(Variables, StringComparer.OrdinalIgnoreCase)
		{
			["value"] = value,
			["x"] = value,
			["main"] = value,
			["base"] = value
		});
	}

	public ProcessorScriptContext WithVariables(IReadOnlyDictionary<string, double> extraVariables)
	{
		var values = new Dictionary<string, double>(Variables, StringComparer.OrdinalIgnoreCase);
		foreach (var pair in extraVariables)
		{
			values[pair.Key] = pair.Value;
		}

		AddLegacyFrequencyAliases(values);
		return new ProcessorScriptContext(values);
	}

	private static bool IsFinite(double value)
	{
		return !double.IsNaN(value) && !double.IsInfinity(value);
	}

	private static void AddLegacyFrequencyAliases(IDictionary<string, double> variables)
	{
		// In each list the first finite name wins, and a direct rotation frequency beats rpm; for
		// example, rpm 1500 gives Fo = F0 = 25.
		if (TryGetFinite(variables, out var rotationFrequency,
			    "spinFreq", "spinFrequency", "rotationFreq", "rotationFrequency", "rotFreq", "shaftFreq"))
		{
			variables["Fo"] = rotationFrequency;
			variables["F0"] = rotationFrequency;
		}
		else if (TryGetFinite(variables, out var rpm, "rpm", "rotationRpm", "speedRpm"))
		{
			var frequency = rpm / 60d;
			variables["Fo"] = frequency;
			variables["F0"] = frequency;
		}

		if (TryGetFinite(variables, out var gearMeshFrequency,
			    "gearMeshFreq", "gearMeshFrequency", "fzub", "toothFreq", "toothFrequency", "meshFreq", "meshFrequency"))
		{
			variables["Fzub"] = gearMeshFrequency;
			variables["Fзуб"] = gearMeshFrequency;
		}
	}

	private static bool TryGetFinite(IDictionary<string, double> variables, out double value, params string[] names)
	{
		foreach (var name in names)
		{
			if (!variables.TryGetValue(name, out var candidate) || !IsFinite(candidate))
			{
				continue;
			}

			value = candidate;
			return true;
		}

		value = 0d;
		return false;
	}

	/// <summary>
	/// An unknown name throws a parse exception instead of returning a default.
	/// </summary>
	public double Resolve(string name)
	{
		if (Variables.TryGetValue(name, out var value))
		{
			return value;
		}

		throw new ProcessorScriptParseException($"unknown variable '{name}'");
	}
}
