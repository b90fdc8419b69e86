namespace Galvotra;

/// <summary>
/// Immutable list of accepted <see cref="MeasurementRequest" />s  (i.e. after <see cref="IDevice.VerifyMeasurements" />).
///
/// The errors indicate what <see cref="MeasurementRequest" />s from <see cref="IncomingRequest" /> were not accepted by the device.
///
/// Contains additional info about the request allocated by the device.
///
/// Used by <see cref="IDevice.PerformMeasurements" />.
/// </summary>
/// <param name="IncomingRequest">original MeasurementRequest</param>
/// <param name="MeasurementId">measurement assigned by device.</param>
/// <param name="Errors">List of errors caught by the device</param>
public record DeviceMeasurementRequest(MeasurementRequest IncomingRequest, long MeasurementId, List<string> Errors)
{
    /// <summary>
    /// Gives each request its own new, empty error list, so rejections added later to one request
    /// never appear in another.
    /// </summary>
    public DeviceMeasurementRequest(MeasurementRequest request, long MeasurementId) : this(request, MeasurementId, new()) { }
}
