using Galvotra.Tags;

namespace Galvotra.Pseudo;

/// <summary>
/// Host interface provided by the Driver to the Plugin to read/write tags.
/// </summary>
public interface IPseudoDriverHost
{
    int DeviceId { get; }
    MainTag TryGetMainTag(string addr, TagCategory category);
    /// <summary>
    /// The setters return void, so a caller cannot tell from the call whether a write took effect.
    /// </summary>
    void TrySetTagValue(string addr, TagCategory category, object value);
    /// <summary>
    /// A subtag is addressed by its main tag's address and category plus its own category.
    /// </summary>
    void TrySetSubtagValue(string addr, TagCategory mainCategory, TagCategory subCategory, object value);
}

public interface IPseudoPlugin
{
    void OnProfileUpdated(PseudoProfile profile);
}
