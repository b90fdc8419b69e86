namespace Galvotra;

/// <summary>
/// The state of a device driver. The drivers were written against several names for the same state; these are
/// aliases of one value each: a driver is Running (Started, Online, Operational) once it serves its device.
/// </summary>
public enum DriverState
{
    Initial = 0,
    Booting = Initial,
    Connecting,
    SettingUp,
    Connected = SettingUp,
    Configuring = SettingUp,
    ProfileLoaded = SettingUp,
    Block = SettingUp,
    Running,
    Started = Running,
    Online = Running,
    Operational = Running,
    ConfigError,
    Disposing,
}
