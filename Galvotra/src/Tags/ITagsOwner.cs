/*
 * Exposes tags as a DynamicData observable cache keyed by TagKey, for change subscriptions.
 */
namespace Galvotra.Tags;

public interface ITagsOwner
{
	DynamicData.IObservableCache<Tag, TagKey> Tags { get; }
}
