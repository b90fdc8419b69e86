/*
 * Writes tags and archive rows through Database and reads them back. A main tag and its subtags
 * keep their value and status, and archive reads filter by the record ids and the time range, with
 * an optional limit.
 */
using DynamicData;
using Galvotra.Db;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

public sealed class DatabaseTagTests(TestDb testDb) : IClassFixture<TestDb>, IDisposable
{
    private readonly Database db = testDb.Open();

    public void Dispose() => db.Dispose();

    [Fact]
    public void ATagValueAndItsStatusReadBack()
    {
        var tag = new MainTag(7, 0, "AI 1", TagCategory.Val, "ai", TagValueType.Float, true) { Value = 2.5f };
        tag.SetStatus(TagStatus.Uncertain);
        // The main tag and all of its subtags are written, with config written before data.
        Tag[] all = [tag, .. tag.Subtags.Items];
        db.AddOrUpdateTagConfig(all);
        db.UpdateTagData(all);

        var stored = db.GetAllTags();
        Assert.Equal(2.5f, stored[tag.Key].Value);
        var status = tag.Subtags.Items.Single(s => s.Category == TagCategory.Status);
        Assert.Equal(status.Value, stored[status.Key].Value);
        // The Uncertain status leaves a non-zero value in the status subtag.
        Assert.NotEqual(0L, stored[status.Key].Value);
    }

    [Fact]
    public void AnArchiveRowReadsBackInItsTimeRange()
    {
        var ts = DateTimeOffset.UtcNow.AddMinutes(-1);
        // Both rows share a timestamp but differ in the third field; only the row with 1 matches
        // the reads below.
        db.SendToArchive([new ArchiveRecord(0, 3, 1, ts, "4.5", 0), new ArchiveRecord(0, 3, 2, ts, "9", 0)]);
        var rows = db.GetArchive(3, 1, ts.AddSeconds(-1), ts.AddSeconds(1));
        var row = Assert.Single(rows);
        Assert.Equal("4.5", row.Value);
        Assert.Empty(db.GetArchive(3, 1, ts.AddSeconds(1), ts.AddSeconds(2)));
        // A limit keeps the newest rows of the range.
        db.SendToArchive([new ArchiveRecord(0, 3, 1, ts.AddMilliseconds(500), "5", 0)]);
        // With limit 1, the row written 500 ms later is the one returned.
        Assert.Equal("5", Assert.Single(db.GetArchive(3, 1, ts.AddSeconds(-1), ts.AddSeconds(1), limit: 1)).Value);
    }
}
