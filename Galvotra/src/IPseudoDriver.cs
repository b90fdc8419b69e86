namespace Galvotra;

/// <summary>
/// Marker of drivers that compute tags inside the hub instead of talking to a device.
/// </summary>
public interface IPseudoDriver;
