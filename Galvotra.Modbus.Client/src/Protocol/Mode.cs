namespace Galvotra.Modbus.Protocol;

/// <summary>How the master reaches the device: Modbus TCP, RTU frames over TCP, or RTU on a serial port.</summary>
public enum Mode
{
    tcp,
    rtu_over_tcp,
    rtu,
}
