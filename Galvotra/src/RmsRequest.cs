/*
 * Carries a device id; its constructor and Deconstruct allow construction and deconstruction in
 * the style of a positional record.
 */
namespace Galvotra;

public record RmsRequest
{
    public RmsRequest(int DeviceId)
    {
        this.DeviceId = DeviceId;
    }

    public int DeviceId { get; init; }

    public void Deconstruct(out int DeviceId)
    {
        DeviceId = this.DeviceId;
    }
}
