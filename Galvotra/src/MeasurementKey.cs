/*
 * Key made of device, channel, ACS and spectrum variant, compared by value over all five fields.
 */
namespace Galvotra;

public readonly record struct MeasurementKey(int DeviceId, int DeviceChannelNo, AcsType AcsType, int AcsId,
    SpectrumVariant SpectrumVariant)
{
    /// <summary>
    /// Copies the five matching fields from a samples request.
    /// </summary>
    public MeasurementKey(SamplesMeasurementRequest chanReq) :
        this(chanReq.DeviceId, chanReq.DeviceChannelNo, chanReq.AcsType, chanReq.AcsId, chanReq.SpectrumVariant) { }
}
