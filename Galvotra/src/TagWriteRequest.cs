namespace Galvotra;

/// <summary>
/// Asks the hub to write a value, given as text, into the tag with the full address
/// (as <see cref="Tags.TagKey.TryParseFullAddr(string, out Tags.TagKey)"/> reads it).
/// </summary>
public record TagWriteRequest(string TagAddr, string Value);
