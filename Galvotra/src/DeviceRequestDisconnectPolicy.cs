namespace Galvotra;

/// <summary>How a request treats the connection: drop it before sending, or on a failure.</summary>
public enum DeviceRequestDisconnectPolicy
{
    Default,
    None,
    Before,
    Breaking,
}
