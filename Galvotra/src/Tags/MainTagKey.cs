/*
 * Identifies a tag by device, unit and address, without its category.
 */
namespace Galvotra.Tags;

public readonly record struct MainTagKey(int DeviceId, int Uid, string Addr)
{
	public MainTagKey(Tag tag) : this(tag.DeviceId, tag.Uid, tag.Addr) { }
}
