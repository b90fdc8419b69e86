/*
 * Exposes the four read-only fields that identify a tag: device, uid, address, category.
 */
namespace Galvotra.Tags;

public interface ITagKey
{
	int DeviceId { get; }
	
	int Uid { get; }
	
	string Addr { get; }
	
	TagCategory Category { get; }
}
