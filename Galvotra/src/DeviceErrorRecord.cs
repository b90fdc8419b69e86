/*
 * Extends DeviceError with a DeviceId so that an error can be tied to one device.
 */
using System;
using System.Collections.Concurrent;

// ReSharper disable PartialTypeWithSinglePart
namespace Galvotra;

public partial record DeviceErrorRecord(
    int DeviceId,

    DateTimeOffset Timestamp,

    string Text,

    bool IsCritical = false
) : DeviceError(Timestamp, Text, IsCritical)
{
    /// <summary>
    /// Stamps the error with GalvotraTime.Now when it is constructed.
    /// </summary>
    public DeviceErrorRecord(int deviceId, string text, bool isCritical = false)
        : this(deviceId, Timestamp: GalvotraTime.Now, text, isCritical)
    { }

    /// <summary>
    /// Copies the timestamp, text and criticality from an existing error.
    /// </summary>
    public DeviceErrorRecord(int deviceId, DeviceError err)
        : this(deviceId, err.Timestamp, err.Text, err.IsCritical)
    { }
}
