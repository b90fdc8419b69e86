/*
 * Describes an ICP device as a channel map ID plus a list of channel mapping rules, and checks
 * that description through IValidatableObject. The name and tag-address lookups are built once,
 * when the record is constructed, from whatever list it receives, so they exist even for a map
 * that Validate rejects. Validate reads ChannelMap directly and yields each problem as it finds
 * it, continuing past earlier errors.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Galvotra.Tags;

namespace Galvotra.Icp
{
    public record IcpProfile(string ChannelMapId, IReadOnlyList<DeviceChannelMappingRule> ChannelMap)
        : IDeviceProfileWithChannelMap, IValidatableObject
    {
        /// <summary>
        /// Built once at construction; the first of duplicate names is kept, Validate reports them.
        /// </summary>
        private readonly IReadOnlyDictionary<string, DeviceChannelMappingRule> channelByName =
            ChannelMap?.DistinctBy(x => x.Name).ToDictionary(x => x.Name) ?? [];
        /// <summary>
        /// Same for TagAddr: the first channel of a repeated address is kept.
        /// </summary>
        private readonly IReadOnlyDictionary<string, DeviceChannelMappingRule> channelByTagAddr =
            ChannelMap?.DistinctBy(x => x.TagAddr).ToDictionary(x => x.TagAddr) ?? [];

        /// <summary>
        /// Derived values are excluded from JSON; a null map counts as zero channels.
        /// </summary>
        [JsonIgnore]
        public int ChannelsCount => ChannelMap?.Count ?? 0;

        [JsonIgnore]
        public string ShortInfo => $"каналов: {ChannelsCount}";

        [JsonIgnore]
        public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByName => channelByName;

        [JsonIgnore]
        public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByTagAddr => channelByTagAddr;

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // A null map produces this single error, and the block below then skips every other
            // check.
            if (ChannelMap == null || ChannelMap.Count == 0)
            {
                yield return new ValidationResult("ICP-устройство нуждается в карте каналов", [nameof(ChannelMap)]);
            }
            if (ChannelMap != null)
            {
                if (string.IsNullOrWhiteSpace(ChannelMapId))
                {
                    yield return new ValidationResult("Пустое имя карты каналов", [nameof(ChannelMapId)]);
                }
                // Duplicates are detected by comparing the set size with the list size; for names
                // A, B and A the set holds 2 against a count of 3.
                if (ChannelMap.Select(x => x.Name).ToHashSet().Count != ChannelMap.Count)
                {
                    yield return new ValidationResult("Карта каналов содержит дубликаты имён", [nameof(ChannelMapId)]);
                }
                foreach (DeviceChannelMappingRule channel in ChannelMap)
                {
                    foreach (ValidationResult vr in channel.Validate(validationContext))
                    {
                        // Each nested member name gets the channel name as a prefix, so TagAddr in
                        // channel Ch1 becomes Ch1.TagAddr.
                        yield return new ValidationResult(vr.ErrorMessage, vr.MemberNames.Select(x => channel.Name + '.' + x));
                    }
                    // Only whether the address parses matters here; the parsed value is discarded.
                    if (!IcpNodeAddrParser.TryParse(channel.DeviceAddr, out _))
                    {
                        yield return new ValidationResult($"Некорректный ICP адрес '{channel.DeviceAddr}'", [nameof(ChannelMap)]);
                    }
                }
            }
        }
    }
}
