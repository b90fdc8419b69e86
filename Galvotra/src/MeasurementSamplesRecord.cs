/*
 * A block of float samples from one device channel of a measurement, with its acquisition settings
 * and the id of the device profile used.
 */
using LinqToDB.Mapping;
using System;

namespace Galvotra
{
    public record MeasurementSamplesRecord(
        [property: Identity]
        long Id,
        long MeasurementId,
        int? UnitId,
        int? UnitChannelNo,
        int DeviceId,
        int DeviceChannelNo,
        long UsedDeviceProfileId,
        [property: NotColumn] long DeviceOrUnitKey,
        DateTimeOffset Ts,
        TimeSpan Duration,
        AcsType AcsType,
        AcsMode AcsMode,
        int AcsId,
        int UpperFreq,
        int FilterFreq,
        int AvgCount,
        string SpectrumVariant,
        [property: Column("samples")] float[] Samples): IHaveLongId
    {
        /// <summary>
        /// Enum.Parse throws when the stored SpectrumVariant text names no SpectrumVariant member.
        /// </summary>
        public MeasurementKey GetMeasurementKey() =>
            new MeasurementKey(DeviceId, DeviceChannelNo, AcsType, AcsId, Enum.Parse<SpectrumVariant>(SpectrumVariant));
    }
}
