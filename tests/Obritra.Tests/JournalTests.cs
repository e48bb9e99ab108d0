/*
 * Checks OperationJournalBuffer, which applies journal pages to a capped list of rows and reports
 * each change it makes, and the JournalFormatting helpers for durations and the log folder. Entry
 * and Page build minimal records in which only the id, text, status, next cursor and instance vary
 * between tests.
 */
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class JournalTests
{
    private static JournalEntry Entry(ulong id, string text = "ran", string status = "succeeded") =>
        new(id, id, DateTimeOffset.UnixEpoch, "command", "agent", "Agent", status, "ws", text, 1250, 0, "", 0);

    private static JournalPage Page(ulong next, params JournalEntry[] entries) =>
        new("i-1", entries, next, false, false, 0, 0, "", 0, "");

    [Fact]
    public void PagesAppendReplaceAndTrimInOrder()
    {
        var buffer = new OperationJournalBuffer(capacity: 2);
        var (changes, _) = buffer.Apply(Page(2, Entry(1), Entry(2)));
        Assert.Equal([JournalChangeKind.Append, JournalChangeKind.Append], changes.Select(change => change.Kind));

        (changes, _) = buffer.Apply(Page(3, Entry(2), Entry(1, "ran\r\nagain", "failed"), Entry(3)));
        // Entry 2 comes back unchanged and yields no change; entry 1, with new text and status, is
        // a Replace at its index 0; entry 3 appends, and with capacity 2 one RemoveFirst then
        // drops the oldest row, leaving rows 2 and 3.
        Assert.Equal([JournalChangeKind.Replace, JournalChangeKind.Append, JournalChangeKind.RemoveFirst], changes.Select(change => change.Kind));
        Assert.Equal((0, 1), (changes[0].Index, changes[2].Count));
        Assert.Equal([2UL, 3UL], buffer.Rows.Select(row => row.Id));
        // The cursor follows the page's next value, here 3.
        Assert.Equal(3UL, buffer.Cursor);

        (changes, _) = buffer.Apply(Page(1, Entry(3, new string('x', 600))));
        // A 600-character text is cut to 512, and a page whose next is 1 leaves the cursor at 3,
        // so the cursor does not move back.
        Assert.Equal(512, buffer.Rows[1].Text.Length);
        Assert.Equal(3UL, buffer.Cursor);
    }

    [Fact]
    public void AnotherInstanceRestartsFromCursorZero()
    {
        var buffer = new OperationJournalBuffer();
        buffer.Apply(Page(5, Entry(1)));
        // A page from another instance, i-2, applies none of its entries, asks for more and resets
        // the cursor to 0; Clear then reports a Clear change and leaves no rows.
        var (changes, more) = buffer.Apply(Page(9, Entry(7)) with { Instance = "i-2" });
        Assert.Empty(changes);
        Assert.True(more);
        Assert.Equal(0UL, buffer.Cursor);
        Assert.Equal(JournalChangeKind.Clear, buffer.Clear().Kind);
        Assert.Empty(buffer.Rows);
    }

    [Theory]
    [InlineData(850, "en", "850 ms")]
    [InlineData(1250, "en", "1.2 s")]
    [InlineData(1250, "ru", "1,2 с")]
    [InlineData(125_000, "en", "2 min 5 s")]
    [InlineData(3_720_000, "ru", "1 ч 2 мин")]
    public void DurationsReadInTheJournalLanguage(long milliseconds, string language, string expected)
    {
        // Under a second reads in ms; 1250 ms shows one decimal with the language's separator, 1.2
        // or 1,2; longer values show two units, 125000 ms as 2 min 5 s.
        Assert.Equal(expected, JournalFormatting.Duration(milliseconds, language));
    }

    [Fact]
    public void OnlyTheAgentLogFolderIsTrusted()
    {
        // Only the Logs folder under Local\Obritra\Agent and folders inside it pass; a path
        // climbing out with "..", a sibling sharing the name prefix, a relative path and null all
        // fail.
        var local = Path.Combine(Path.GetTempPath(), "Local");
        var logs = Path.Combine(local, "Obritra", "Agent", "Logs");
        Assert.True(JournalFormatting.IsTrustedLogDirectory(logs, local));
        Assert.True(JournalFormatting.IsTrustedLogDirectory(Path.Combine(logs, "2026"), local));
        Assert.False(JournalFormatting.IsTrustedLogDirectory(Path.Combine(logs, "..", "..", "Desktop"), local));
        Assert.False(JournalFormatting.IsTrustedLogDirectory(logs + "-other", local));
        Assert.False(JournalFormatting.IsTrustedLogDirectory(Path.Combine("Obritra", "Agent", "Logs"), local));
        Assert.False(JournalFormatting.IsTrustedLogDirectory(null, local));
    }
}
