namespace Galvotra.Nats;

/// <summary>
/// By profile Id, or by DeviceId with Current = true for the device's current profile.
/// </summary>
internal record DeviceProfileFilter(long? Id = null, int? DeviceId = null, bool? Current = null);
