/*
 * Byte-sized codes naming each kind of request sent to the controller.
 */
namespace Galvotra.Vk
{
    public enum CommandCode : byte
    {
        Signal = 1,
        Rms = 2,
        Spectrum = 3,
        ConfigRead = 4,
        ConfigChange = 5,
        Disconnect = 7,
        ReadAnalog = 8,
        Mode = 9       
    }
}
