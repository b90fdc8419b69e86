namespace Galvotra;

/// <summary>Kind of acoustic data; stored as smallint.</summary>
public enum AcsType : short
{
    Signal,
    Spectrum,
}

/// <summary>
/// Acquisition mode of acoustic data. The VK driver and the legacy diagnostics name the same modes
/// differently: a direct spectrum is an ordinary one, an envelope spectrum a "rounded" one, a
/// signal an impulse signal.
/// </summary>
public enum AcsMode
{
    Unknown,
    Ordinary,
    DirectSpectrum = Ordinary,
    Usual = Ordinary,
    Rounded,
    Envelope = Rounded,
    Standard,
    Normal,
    Displacement,
    Wave,
    FromFilter,
    FromFilterWindowingHann,
    PhaseSpectre,
    SigImpluse,
    Signal = SigImpluse,
}

public enum AcsFreqType
{
    None,
    Low,
    High,
}

/// <summary>Spectrum variant; its value goes to the VK as the command mode.</summary>
public enum SpectrumVariant : ushort
{
    Ampl,
    Undefined,
}

/// <summary>
/// Sensor direction (channel kind), 5 bits on the VK wire. Names of the VK driver, the VK profile
/// and the diagnostics stand for the same values.
/// </summary>
public enum Direction
{
    Vert,
    Vertical = Vert,
    Hor,
    Horizontal = Hor,
    Horz = Hor,
    Horiz = Hor,
    LongDir,
    Axial = LongDir,
    Angle,
    Tachometer = Angle,
    RPM,
    IndicatorRot = RPM,
    Acoust,
    Value = Acoust,
    VertEnv,
    HorEnv,
    LongDirEnv,
}

public record SamplesMeasurementRequest(int DeviceId, int DeviceChannelNo, AcsType AcsType, int AcsId,
    SpectrumVariant SpectrumVariant = SpectrumVariant.Ampl);

public record MeasurementRequest(IReadOnlyList<SamplesMeasurementRequest> SamplesRequests);

public class MeasurementEventArgs(DeviceMeasurementResult result, ChannelMeasurementResult updatedChannel, AcousticProfile acousticProfile) : EventArgs
{
    public DeviceMeasurementResult Result { get; } = result;
    public ChannelMeasurementResult UpdatedChannel { get; } = updatedChannel;
    public AcousticProfile AcousticProfile { get; } = acousticProfile;
}
