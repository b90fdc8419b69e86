/*
 * Pairs a temperature with its tag status; the parameterless constructor gives -1 and Bad.
 */
using System.Collections.Concurrent;
using Galvotra.Tags;

namespace Galvotra;

public record DeviceTagValues(float Tempr, TagStatus TemprState)
{
    public DeviceTagValues(): this(-1, TagStatus.Bad)
    {
        
    }
}
