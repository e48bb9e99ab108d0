using System.Text.Json.Serialization;
namespace Obritra.Windows.Core;

/// <summary>
/// One canonical operation-journal row. The model only parses the published wire
/// vocabulary: unknown kinds, sources, statuses, and fields remain forward-compatibly
/// readable instead of being allowed to corrupt the stream.
/// </summary>
public sealed record JournalEntry(
    [property: JsonPropertyName("id")] ulong Id,
    [property: JsonPropertyName("seq")] ulong Seq,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("source_label")] string SourceLabel,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("workspace")] string Workspace,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("duration_ms")] long? DurationMilliseconds,
    [property: JsonPropertyName("exit_code")] int? ExitCode,
    [property: JsonPropertyName("error_code")] string ErrorCode,
    [property: JsonPropertyName("count")] int Count)
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any other status text, including null, maps to Unknown
    /// instead of failing.
    /// </summary>
    public JournalStatus ParsedStatus => Status switch
    {
        "running" => JournalStatus.Running,
        "succeeded" => JournalStatus.Succeeded,
        "failed" => JournalStatus.Failed,
        "denied" => JournalStatus.Denied,
        _ => JournalStatus.Unknown,
    };
}

/// <summary>
/// One poll response. NextCursor is where the next poll resumes, and Reset lets the buffer accept
/// that cursor even when it moves backwards.
/// </summary>
public sealed record JournalPage(
    [property: JsonPropertyName("instance")] string Instance,
    [property: JsonPropertyName("entries")] IReadOnlyList<JournalEntry> Entries,
    [property: JsonPropertyName("next_cursor")] ulong NextCursor,
    [property: JsonPropertyName("more")] bool More,
    [property: JsonPropertyName("reset")] bool Reset,
    [property: JsonPropertyName("skipped")] ulong Skipped,
    [property: JsonPropertyName("dropped")] ulong Dropped,
    [property: JsonPropertyName("log_directory")] string LogDirectory,
    [property: JsonPropertyName("file_dropped")] ulong FileDropped,
    [property: JsonPropertyName("file_error")] string FileError);

/// <summary>
/// Index and Count refer to the buffer's rows when the change was made. Append and Replace carry
/// one row, RemoveFirst drops Count rows from the front without an Entry, and Clear carries zeros.
/// </summary>
public readonly record struct JournalChange(
    JournalChangeKind Kind,
    int Index,
    int Count,
    JournalEntry? Entry);

/// <summary>
/// The Journal.Read payload: entries after Cursor, at most Limit of them, with texts in Language.
/// </summary>
public sealed record JournalReadRequest(
    [property: JsonPropertyName("cursor")] ulong Cursor,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("language")] string Language);
