/*
 * A single archived channel sample, holding its timestamp, value stored as text, and an integer
 * quality code.
 */
namespace Galvotra.Trends;

public sealed class ArchiveRecord
{
    public long       Id { get; set; }
    public int        Uid { get; set; }
    public int        UnitChannelNo { get; set; }
    public DateTimeOffset       Ts       { get; set; }
    public string     Value    { get; set; }
    public int        Quality  { get; set; }
}
