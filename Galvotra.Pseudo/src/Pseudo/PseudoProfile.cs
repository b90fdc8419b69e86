/*
 * Describes a pseudo device profile as a map id plus a list of channel mapping rules, and exposes
 * lookups over them. Each computed view is stored in its backing field on first access and reused
 * after that. Inputs and Outputs split the channels by the direction PseudoMapAddr.Parse reads
 * from each DeviceAddr. Validate checks the map id, duplicate names and tag addresses, each rule's
 * own validation and whether every DeviceAddr parses. It gathers all problems rather than stopping
 * at the first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;

namespace Galvotra.Pseudo;

public record PseudoProfile(string ChannelMapId, IReadOnlyList<DeviceChannelMappingRule>? ChannelMap)
    : IDeviceProfileWithChannelMap
{
    [JsonIgnore]
    public int ChannelsCount => ChannelMap?.Count ?? 0;

    [JsonIgnore]
    public string ShortInfo => $"каналов: {ChannelsCount}";

    /// <summary>
    /// The maps and lists below are built on first use, so a profile with duplicates or a bad dir
    /// deserializes and Validate can report it.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByName =>
        field ??= ChannelMap?.ToDictionary(x => x.Name) ?? new Dictionary<string, DeviceChannelMappingRule>();

    /// <summary>
    /// As with ChannelByName, ToDictionary throws on a repeated key, here TagAddr. Run Validate
    /// before reading these lookups.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, DeviceChannelMappingRule> ChannelByTagAddr =>
        field ??= ChannelMap?.ToDictionary(x => x.TagAddr) ?? new Dictionary<string, DeviceChannelMappingRule>();

    /// <summary>
    /// Parse throws on an unknown dir value, so first access fails for a map that Validate would
    /// reject. A channel with no dir segment counts as an output.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<DeviceChannelMappingRule> Inputs =>
        field ??= (ChannelMap ?? [])
        .Where(x => PseudoMapAddr.Parse(x.DeviceAddr).Dir == PseudoDir.In)
        .ToArray();

    [JsonIgnore]
    public IReadOnlyList<DeviceChannelMappingRule> Outputs =>
        field ??= (ChannelMap ?? [])
        .Where(x => PseudoMapAddr.Parse(x.DeviceAddr).Dir == PseudoDir.Out)
        .ToArray();

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        var results = new List<ValidationResult>();
        IReadOnlyList<DeviceChannelMappingRule> channelMap = ChannelMap ?? [];

        // A null or empty map needs no id.
        if (channelMap.Count > 0 && string.IsNullOrWhiteSpace(ChannelMapId))
            results.Add(new ValidationResult("Пустое имя карты каналов", [nameof(ChannelMapId)]));
        // Names and tag addresses are compared case-sensitively, and the error is reported against
        // ChannelMapId, not a channel.
        if (channelMap.Select(x => x.Name).ToHashSet().Count != channelMap.Count
            || channelMap.Select(x => x.TagAddr).ToHashSet().Count != channelMap.Count)
            results.Add(new ValidationResult("Карта каналов содержит дубликаты", [nameof(ChannelMapId)]));

        foreach (var channel in channelMap)
        {
            foreach (var vr in channel.Validate(validationContext))
            {
                // Member names from a rule are prefixed with the channel's Name. For example,
                // member "TagAddr" on channel "ch1" becomes "ch1.TagAddr".
                results.Add(new ValidationResult(
                    vr.ErrorMessage,
                    vr.MemberNames.Select(x => $"{channel.Name}.{x}")
                ));
            }

            try
            {
                // Called only for its exception; the parsed value is discarded.
                _ = PseudoMapAddr.Parse(channel.DeviceAddr);
            }
            catch (Exception ex)
            {
                results.Add(new ValidationResult(
                    $"Некорректный DeviceAddr: {ex.Message}",
                    [$"{channel.Name}.DeviceAddr"]));
            }
        }

        // An empty list means no problems were found.
        return results;
    }
}
