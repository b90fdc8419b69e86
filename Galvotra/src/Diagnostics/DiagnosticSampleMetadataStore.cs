/*
 * Attaches an optional frequency type and measurement direction to MeasurementSamplesRecord
 * instances without changing that type. Values live in a ConditionalWeakTable keyed by object
 * reference, so each entry goes away with its record. The getters prefer a stored value and
 * otherwise fall back to reading a same-named public property by reflection, when the record type
 * declares one.
 */
using System.Runtime.CompilerServices;

namespace Galvotra.Diagnostics;

public static class DiagnosticSampleMetadataStore
{
    /// <summary>
    /// Lookups go by reference, not record equality, so a copy made with a with-expression carries
    /// no metadata.
    /// </summary>
    private static readonly ConditionalWeakTable<MeasurementSamplesRecord, DiagnosticSampleMetadataBox> Metadata = new();

    /// <summary>
    /// Null when MeasurementSamplesRecord has no public FrequencyType property, and then the
    /// reflection fallback is skipped.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? FrequencyTypeProperty =
        typeof(MeasurementSamplesRecord).GetProperty("FrequencyType");

    private static readonly System.Reflection.PropertyInfo? MeasurementDirectionProperty =
        typeof(MeasurementSamplesRecord).GetProperty("MeasurementDirection");

    public static void Set(
        MeasurementSamplesRecord record,
        AcsFreqType? frequencyType = null,
        Direction? measurementDirection = null)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Removing first lets Set overwrite an existing entry, since Add throws on a key that is
        // already present. Passing both values as null simply clears the record.
        Metadata.Remove(record);

        if (frequencyType is null && measurementDirection is null)
        {
            return;
        }

        Metadata.Add(record, new DiagnosticSampleMetadataBox(new DiagnosticSampleMetadata(
            FrequencyType: frequencyType,
            MeasurementDirection: measurementDirection)));
    }

    public static bool TryGetFrequencyType(MeasurementSamplesRecord record, out AcsFreqType frequencyType)
    {
        ArgumentNullException.ThrowIfNull(record);

        if (Metadata.TryGetValue(record, out var metadata) &&
            metadata.Value.FrequencyType is not null)
        {
            // A stored null for one field does not hide the other, and this getter then falls
            // through to reflection.
            frequencyType = metadata.Value.FrequencyType!.Value;
            return true;
        }

        var value = FrequencyTypeProperty?.GetValue(record);
        // A null property value, or a value of another type, does not match and leads to a false
        // result.
        if (value is AcsFreqType typed)
        {
            frequencyType = typed;
            return true;
        }

        frequencyType = default;
        return false;
    }

    public static bool TryGetMeasurementDirection(MeasurementSamplesRecord record, out Direction measurementDirection)
    {
        ArgumentNullException.ThrowIfNull(record);

        if (Metadata.TryGetValue(record, out var metadata) &&
            metadata.Value.MeasurementDirection is not null)
        {
            measurementDirection = metadata.Value.MeasurementDirection!.Value;
            return true;
        }

        var value = MeasurementDirectionProperty?.GetValue(record);
        if (value is Direction typed)
        {
            measurementDirection = typed;
            return true;
        }

        measurementDirection = default;
        return false;
    }

    /// <summary>
    /// Wraps the metadata in a class because the table's value type must be a reference type.
    /// </summary>
    private sealed class DiagnosticSampleMetadataBox
    {
        public DiagnosticSampleMetadataBox(DiagnosticSampleMetadata value)
        {
            Value = value;
        }

        public DiagnosticSampleMetadata Value { get; }
    }
}
