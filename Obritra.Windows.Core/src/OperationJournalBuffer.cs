/*
 * Keeps a bounded, ordered copy of journal rows fed by polled pages. Apply merges each page by
 * matching rows by Id to replace or append them, trims the oldest rows beyond Capacity and
 * advances Cursor. It returns the ordered changes a view must replay to stay in step with Rows. A
 * new producer instance resets the cursor and asks for another poll before any entries are taken.
 */
namespace Obritra.Windows.Core;

/// <summary>
/// Bounded, poll-cursor state for the local operation journal. It deliberately stays free
/// of UI types: the view renders these changes while growth, revision,
/// and instance-reset behaviour stay deterministic.
/// </summary>
public sealed class OperationJournalBuffer
{
    public const int DefaultCapacity = 1_000;
    public const int MaximumTextLength = 512;

    /// <summary>
    /// Maps each row's Id to its position in rows; trimming shifts positions, so it is rebuilt
    /// then.
    /// </summary>
    private readonly List<JournalEntry> rows = [];
    private readonly Dictionary<ulong, int> indexById = [];
    private string? instance;

    public OperationJournalBuffer(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
    }

    public int Capacity { get; }
    public ulong Cursor { get; private set; }
    public IReadOnlyList<JournalEntry> Rows => rows;
    public ulong SkippedTotal { get; private set; }
    public ulong Dropped { get; private set; }
    public ulong FileDropped { get; private set; }
    public string? FileError { get; private set; }
    public string? LogDirectory { get; private set; }

    public (IReadOnlyList<JournalChange> Changes, bool More) Apply(JournalPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        List<JournalChange> changes = new();
        // An empty Instance, or the first page seen, never counts as a restart.
        if (!string.IsNullOrEmpty(page.Instance)
            && instance is not null
            && page.Instance != instance)
        {
            // The producer restarted; old cursors have no meaning in the new process.
            instance = page.Instance;
            indexById.Clear();
            Cursor = 0UL;
            return (changes, More: true);
        }

        instance ??= page.Instance;
        // After a reset, earlier rows are no longer found by Id, so a repeated Id is appended as a
        // new row.
        if (page.Reset)
            indexById.Clear();

        // Skipped counts add up across pages, while the dropped counters and file error take each
        // page's latest values.
        SkippedTotal += page.Skipped;
        Dropped = page.Dropped;
        FileDropped = page.FileDropped;
        FileError = string.IsNullOrWhiteSpace(page.FileError) ? null : page.FileError;
        if (!string.IsNullOrWhiteSpace(page.LogDirectory))
            LogDirectory = page.LogDirectory;

        foreach (var incoming in page.Entries ?? [])
        {
            // Id is the matching key, so rows without one are ignored.
            if (incoming is null || incoming.Id == 0) continue;
            var entry = Normalize(incoming);
            if (indexById.TryGetValue(entry.Id, out var index))
            {
                // Record equality compares the normalized fields, so an unchanged resend yields no
                // Replace change.
                if (rows[index] == entry) continue;
                rows[index] = entry;
                changes.Add(new JournalChange(JournalChangeKind.Replace, index, 1, entry));
            }
            else
            {
                indexById[entry.Id] = rows.Count;
                rows.Add(entry);
                changes.Add(new JournalChange(JournalChangeKind.Append, rows.Count - 1, 1, entry));
            }
        }

        // With capacity 1000 and 1003 rows, the three oldest go and a RemoveFirst change of count
        // 3 follows the Append changes, whose indexes predate the trim, so changes must be
        // replayed in order.
        var overflow = rows.Count - Capacity;
        if (overflow > 0)
        {
            rows.RemoveRange(0, overflow);
            RebuildIndex();
            changes.Add(new JournalChange(JournalChangeKind.RemoveFirst, 0, overflow, null));
        }

        // Cursor only moves forward, except on a reset page, which may lower it.
        if (page.NextCursor > Cursor || page.Reset)
            Cursor = page.NextCursor;
        return (changes, page.More);
    }

    public JournalChange Clear()
    {
        // Cursor is kept, so the next poll continues after rows already seen.
        rows.Clear();
        indexById.Clear();
        SkippedTotal = 0;
        return new JournalChange(JournalChangeKind.Clear, 0, 0, null);
    }

    private void RebuildIndex()
    {
        indexById.Clear();
        for (var i = 0; i < rows.Count; i++)
            indexById[rows[i].Id] = i;
    }

    private static JournalEntry Normalize(JournalEntry entry)
    {
        // Line breaks become spaces, and a 600-character text is cut to 511 plus an ellipsis, 512
        // in all.
        var text = (entry.Text ?? string.Empty).ReplaceLineEndings(" ");
        if (text.Length > MaximumTextLength)
            text = text[..511] + "…";
        return entry with
        {
            Text = text,
            Count = Math.Max(1, entry.Count),
        };
    }
}
