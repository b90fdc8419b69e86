/*
 * Checks that a channel map has a name and no repeated channel names, then passes on each rule's
 * own validation errors with its member names prefixed by the channel name.
 */
#nullable enable

using System.ComponentModel.DataAnnotations;

namespace Galvotra.Opc;

internal partial record OpcUaProfile
{
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A profile with no map yields no results.
        if (ChannelMap is null)
            yield break;

        if (ChannelMap.Count > 0 && string.IsNullOrWhiteSpace(ChannelMapId))
            yield return new ValidationResult("Пустое имя карты каналов", [nameof(ChannelMapId)]);

        var channelNames = ChannelMap
            .Select(x => x.Name)
            .ToHashSet();
        // The set collapses repeated names, so the names A, A, B give 2 against a count of 3.
        if (channelNames.Count != ChannelMap.Count)
            yield return new ValidationResult("Карта каналов содержит дубликаты", [nameof(ChannelMapId)]);

        foreach (var channel in ChannelMap)
        {
            var results = channel.Validate(validationContext);

            foreach (var res in results)
                yield return new ValidationResult(res.ErrorMessage, res.MemberNames.Select(x => $"{channel.Name}.{x}"));
        }
    }
}
