namespace Garbenia.Models;

/// <summary>
/// One row of call history, written when a call ends.
/// </summary>
public class CallRecord
{
    public int Id { get; set; }
    public string CallId { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string RemoteNumber { get; set; } = string.Empty;
    public string RemoteName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    // Stored as UTC; SQLite reads it back as Unspecified. Getter-only, so EF leaves it unmapped.
    public DateTime LocalStartTime => DateTime.SpecifyKind(StartTime, DateTimeKind.Utc).ToLocalTime();
    public int DurationSeconds { get; set; }
    public string Disposition { get; set; } = string.Empty;
}
