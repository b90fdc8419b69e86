/*
 * Defines two immutable diagnostic records: one for a single non-finite sample, and one for a
 * measurement whose NonFiniteSamples property holds a read-only list of sample records. Each type
 * pairs a constructor that takes every property with a Deconstruct method that returns the same
 * values in the same order, so a value built positionally can be taken apart positionally. Neither
 * type computes or checks anything, so a caller reads back exactly what it passed in.
 */
using System;
using System.Collections.Generic;

namespace Galvotra.Diagnostics
{
    /// <summary>
    /// A sealed record compares all eight properties by value for equality. The init-only setters
    /// let callers copy one with a with expression that changes selected fields.
    /// </summary>
    public sealed record DiagnosticLegacyDat1NonFiniteSample
    {
        public string Stage { get; init; }
        public int SampleIndex { get; init; }
        /// <summary>
        /// FileOffset is a long but PackedDataRelativeOffset is an int, so only the absolute
        /// position can exceed int range. Nothing here checks that the two offsets agree.
        /// </summary>
        public long FileOffset { get; init; }
        public int PackedDataRelativeOffset { get; init; }
        public string Value { get; init; }
        public string RawBytesHex { get; init; }
        public string RawBitsHex { get; init; }
        public string Note { get; init; }

        /// <summary>
        /// The parameters share the property names exactly, so inside the body a bare name refers
        /// to the parameter. No argument is checked, and nulls are stored as given.
        /// </summary>
        public DiagnosticLegacyDat1NonFiniteSample(
            string Stage,
            int SampleIndex,
            long FileOffset,
            int PackedDataRelativeOffset,
            string Value,
            string RawBytesHex,
            string RawBitsHex,
            string Note)
        {
            // The this qualifier is what targets the property. Without it, each line would assign
            // the parameter to itself and leave every property at its default.
            this.Stage = Stage;
            this.SampleIndex = SampleIndex;
            this.FileOffset = FileOffset;
            this.PackedDataRelativeOffset = PackedDataRelativeOffset;
            this.Value = Value;
            this.RawBytesHex = RawBytesHex;
            this.RawBitsHex = RawBitsHex;
            this.Note = Note;
        }

        /// <summary>
        /// The out parameters come in the constructor's order, so var (stage, index, ...) = sample
        /// returns the values as they were passed. For example, the second variable receives
        /// SampleIndex.
        /// </summary>
        public void Deconstruct(
            out string Stage,
            out int SampleIndex,
            out long FileOffset,
            out int PackedDataRelativeOffset,
            out string Value,
            out string RawBytesHex,
            out string RawBitsHex,
            out string Note)
        {
            Stage = this.Stage;
            SampleIndex = this.SampleIndex;
            FileOffset = this.FileOffset;
            PackedDataRelativeOffset = this.PackedDataRelativeOffset;
            Value = this.Value;
            RawBytesHex = this.RawBytesHex;
            RawBitsHex = this.RawBitsHex;
            Note = this.Note;
        }
    }

    /// <summary>
    /// Record equality compares NonFiniteSamples with the default comparer, so two records holding
    /// equal but separate List or array instances are not equal, because those types compare by
    /// reference.
    /// </summary>
    public sealed record DiagnosticLegacyDat1MeasurementRecord
    {
        public int Index { get; init; }
        public int RouteItemId { get; init; }
        public int ChannelNo { get; init; }
        public string RouteKey { get; init; }
        public string TagAddr { get; init; }
        public string SpectrumVariant { get; init; }
        public string UnitId { get; init; }
        public int PtNo { get; init; }
        public string TypeName { get; init; }
        public string ModeName { get; init; }
        public string DirectionName { get; init; }
        public string UnitsName { get; init; }
        public string ScaleName { get; init; }
        public string DevTypeName { get; init; }
        public int Size { get; init; }
        public int UpperFreq { get; init; }
        /// <summary>
        /// This value is nullable, so a record can be built with no measurement time, and consumers
        /// must handle null.
        /// </summary>
        public DateTimeOffset? MeasurementTime { get; init; }
        public string LowHighName { get; init; }
        public long PackedDataOffset { get; init; }
        public long PackedDataLength { get; init; }
        public int SampleCount { get; init; }
        /// <summary>
        /// The three non-finite counts are stored side by side. The constructor does not derive any
        /// of them from the others or from NonFiniteSamples.Count, so they match only if the caller
        /// made them match.
        /// </summary>
        public int NonFiniteSampleCount { get; init; }
        public int RawNonFiniteSampleCount { get; init; }
        public int PostUnpackNonFiniteSampleCount { get; init; }
        /// <summary>
        /// The record keeps the list reference it was given. If the caller keeps a mutable list
        /// behind this interface and changes it, the record's contents change too.
        /// </summary>
        public IReadOnlyList<DiagnosticLegacyDat1NonFiniteSample> NonFiniteSamples { get; init; }
        public string UnpackFormat { get; init; }
        public bool Unpacked { get; init; }
        public string Problem { get; init; }

        /// <summary>
        /// This follows the same pattern as the sample record: twenty-eight parameters named like
        /// the properties, assigned one to one in declaration order with no validation.
        /// </summary>
        public DiagnosticLegacyDat1MeasurementRecord(
            int Index,
            int RouteItemId,
            int ChannelNo,
            string RouteKey,
            string TagAddr,
            string SpectrumVariant,
            string UnitId,
            int PtNo,
            string TypeName,
            string ModeName,
            string DirectionName,
            string UnitsName,
            string ScaleName,
            string DevTypeName,
            int Size,
            int UpperFreq,
            DateTimeOffset? MeasurementTime,
            string LowHighName,
            long PackedDataOffset,
            long PackedDataLength,
            int SampleCount,
            int NonFiniteSampleCount,
            int RawNonFiniteSampleCount,
            int PostUnpackNonFiniteSampleCount,
            IReadOnlyList<DiagnosticLegacyDat1NonFiniteSample> NonFiniteSamples,
            string UnpackFormat,
            bool Unpacked,
            string Problem)
        {
            this.Index = Index;
            this.RouteItemId = RouteItemId;
            this.ChannelNo = ChannelNo;
            this.RouteKey = RouteKey;
            this.TagAddr = TagAddr;
            this.SpectrumVariant = SpectrumVariant;
            this.UnitId = UnitId;
            this.PtNo = PtNo;
            this.TypeName = TypeName;
            this.ModeName = ModeName;
            this.DirectionName = DirectionName;
            this.UnitsName = UnitsName;
            this.ScaleName = ScaleName;
            this.DevTypeName = DevTypeName;
            this.Size = Size;
            this.UpperFreq = UpperFreq;
            this.MeasurementTime = MeasurementTime;
            this.LowHighName = LowHighName;
            this.PackedDataOffset = PackedDataOffset;
            this.PackedDataLength = PackedDataLength;
            this.SampleCount = SampleCount;
            this.NonFiniteSampleCount = NonFiniteSampleCount;
            this.RawNonFiniteSampleCount = RawNonFiniteSampleCount;
            this.PostUnpackNonFiniteSampleCount = PostUnpackNonFiniteSampleCount;
            this.NonFiniteSamples = NonFiniteSamples;
            this.UnpackFormat = UnpackFormat;
            this.Unpacked = Unpacked;
            this.Problem = Problem;
        }

        /// <summary>
        /// Deconstruct mirrors the constructor's parameter order, so a positional pattern must list
        /// all twenty-eight variables in that order. The fourth variable, for instance, receives
        /// RouteKey.
        /// </summary>
        public void Deconstruct(
            out int Index,
            out int RouteItemId,
            out int ChannelNo,
            out string RouteKey,
            out string TagAddr,
            out string SpectrumVariant,
            out string UnitId,
            out int PtNo,
            out string TypeName,
            out string ModeName,
            out string DirectionName,
            out string UnitsName,
            out string ScaleName,
            out string DevTypeName,
            out int Size,
            out int UpperFreq,
            out DateTimeOffset? MeasurementTime,
            out string LowHighName,
            out long PackedDataOffset,
            out long PackedDataLength,
            out int SampleCount,
            out int NonFiniteSampleCount,
            out int RawNonFiniteSampleCount,
            out int PostUnpackNonFiniteSampleCount,
            out IReadOnlyList<DiagnosticLegacyDat1NonFiniteSample> NonFiniteSamples,
            out string UnpackFormat,
            out bool Unpacked,
            out string Problem)
        {
            // Here the bare names refer to the out parameters, so the this qualifier is needed to
            // read the properties.
            Index = this.Index;
            RouteItemId = this.RouteItemId;
            ChannelNo = this.ChannelNo;
            RouteKey = this.RouteKey;
            TagAddr = this.TagAddr;
            SpectrumVariant = this.SpectrumVariant;
            UnitId = this.UnitId;
            PtNo = this.PtNo;
            TypeName = this.TypeName;
            ModeName = this.ModeName;
            DirectionName = this.DirectionName;
            UnitsName = this.UnitsName;
            ScaleName = this.ScaleName;
            DevTypeName = this.DevTypeName;
            Size = this.Size;
            UpperFreq = this.UpperFreq;
            MeasurementTime = this.MeasurementTime;
            LowHighName = this.LowHighName;
            PackedDataOffset = this.PackedDataOffset;
            PackedDataLength = this.PackedDataLength;
            SampleCount = this.SampleCount;
            NonFiniteSampleCount = this.NonFiniteSampleCount;
            RawNonFiniteSampleCount = this.RawNonFiniteSampleCount;
            PostUnpackNonFiniteSampleCount = this.PostUnpackNonFiniteSampleCount;
            NonFiniteSamples = this.NonFiniteSamples;
            UnpackFormat = this.UnpackFormat;
            Unpacked = this.Unpacked;
            Problem = this.Problem;
        }
    }
}
