namespace Galvotra.Vk;

/// <summary>Source of a channel's RMS; written to the VK profile as a number.</summary>
public enum RmsSource
{
    Acceleration,
}
