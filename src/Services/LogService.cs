/*
 * Appends timestamped, level-tagged lines to daily log segments, opening a new numbered segment
 * when the current one would pass 10 MiB, and deletes dated files at least 14 days old at most
 * once per day per directory. Every write and every support-bundle export runs under one static
 * lock, so all instances are serialised together. After an I/O or access error in the primary
 * directory, the service switches to the fallback directory for the rest of its life. DEBUG lines
 * are written only while a deadline set from outside is still in the future.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Garbenia.Services;

public sealed class LogService
{
    /// <summary>
    /// 10 MiB, that is 10,485,760 bytes, the size a segment may reach but not exceed.
    /// </summary>
    private const long MaxBytes = 10 * 1024 * 1024;
    private static readonly object Gate = new();
    /// <summary>
    /// Captures the date and zero-padded sequence from names shaped phone-yyyyMMdd-nnnnn.log; only
    /// files matching it are rolled and exported.
    /// </summary>
    private static readonly Regex Segment = new(@"^phone-(\d{8})-(\d{5})\.log$", RegexOptions.CultureInvariant);
    private readonly string _fallback;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Starts as the primary directory and is replaced by the fallback after the first failed
    /// append.
    /// </summary>
    private string _directory;
    /// <summary>
    /// Day of the last prune in the current directory; null forces a prune on the next append.
    /// </summary>
    private DateOnly? _lastCleanup;
    /// <summary>
    /// Deadline as UTC ticks, read and written with Interlocked so Debug needs no lock.
    /// </summary>
    private long _diagnosticUntil;

    public LogService()
        : this(Path.Combine(SettingsService.DefaultDirectory, "logs"), Path.Combine(Path.GetTempPath(), "Garbenia", "logs"),
            () => DateTime.UtcNow) { }

    internal LogService(string primary, string fallback, Func<DateTime> utcNow)
    {
        _directory = primary;
        _fallback = fallback;
        _utcNow = utcNow;
    }

    /// <summary>
    /// Null maps to DateTime.MinValue, whose tick count is zero, so no clock reading is earlier and
    /// Debug stays silent.
    /// </summary>
    internal void SetDiagnosticDeadline(DateTime? until) =>
        Interlocked.Exchange(ref _diagnosticUntil, (until ?? DateTime.MinValue).Ticks);

    internal void Log(string message) => Write("INFO", message);
    internal void Error(string message) => Write("ERROR", message);
    internal void Warn(string message) => Write("WARN", message);

    internal void Debug(string message)
    {
        if (_utcNow().Ticks < Interlocked.Read(ref _diagnosticUntil))
            Write("DEBUG", message);
    }

    /// <summary>
    /// Keeps only ASCII digits and logs the last four; a number with four or fewer digits logs just
    /// the mask.
    /// </summary>
    internal void CallStarted(bool inbound, string number)
    {
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        var last = digits.Length > 4 ? digits[^4..] : "";
        Log($"{(inbound ? "Incoming" : "Outgoing")} call ****{last}");
    }

    internal void DtmfSent() => Log("DTMF sent");

    /// <summary>
    /// Formats with the injected clock in invariant culture, so an ERROR at 09:05:03.120 UTC starts
    /// "09:05:03.120Z [ERROR]" after the date. On a failed append it retries once in the fallback
    /// directory, and a second failure drops the line.
    /// </summary>
    private void Write(string level, string message)
    {
        lock (Gate)
        {
            var now = _utcNow();
            var bytes = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{now:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}{Environment.NewLine}"));
            try { Append(now, bytes); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _directory = _fallback;
                // Clearing the prune day makes the first append in the fallback directory prune it
                // too.
                _lastCleanup = null;
                try { Append(now, bytes); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Finds today's highest-sorting segment, which zero padding makes the highest sequence. A
    /// 10,485,700-byte segment plus a 100-byte line gives 10,485,800, above 10,485,760, so the next
    /// sequence is opened; each new day starts at 00000.
    /// </summary>
    private void Append(DateTime now, byte[] bytes)
    {
        Directory.CreateDirectory(_directory);
        var today = DateOnly.FromDateTime(now);
        if (_lastCleanup != today)
        {
            Prune(today);
            _lastCleanup = today;
        }
        var day = string.Create(CultureInfo.InvariantCulture, $"phone-{now:yyyyMMdd}-");
        var current = Directory.EnumerateFiles(_directory, day + "*.log").Select(Path.GetFileName)
            .Where(n => n is not null && Segment.IsMatch(n)).Max();
        var sequence = current is null ? 0 : int.Parse(Segment.Match(current).Groups[2].Value, CultureInfo.InvariantCulture);
        if (current is not null && new FileInfo(Path.Combine(_directory, current)).Length + bytes.Length > MaxBytes)
            sequence++;
        // FileShare.Read lets readers open the segment while it is held for appending.
        using var file = new FileStream(Path.Combine(_directory, $"{day}{sequence:D5}.log"), FileMode.Append, FileAccess.Write, FileShare.Read);
        file.Write(bytes);
    }

    /// <summary>
    /// Runs from Append once per day and from every export.
    /// </summary>
    private void Prune(DateOnly today)
    {
        foreach (var path in Directory.EnumerateFiles(_directory, "*.log"))
        {
            var name = Path.GetFileName(path);
            var match = Segment.Match(name);
            var legacy = Regex.Match(name, @"^garbenia_(\d{8})\.log$");
            // Segment and garbenia_ files dated 14 or more days before today are deleted. A file
            // dated 13 days back is kept. Names matching neither pattern fail to parse and are
            // kept.
            if (DateOnly.TryParseExact(match.Success ? match.Groups[1].Value : legacy.Groups[1].Value, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date <= today.AddDays(-14))
                File.Delete(path);
        }
    }

    public void ExportSupportBundle(string destination)
    {
        // A random suffix keeps concurrent exports to the same destination from sharing a partial
        // file.
        var partial = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The lock stops appends while segments are copied, and the archive's using scope ends
            // with this block, so the zip is complete on disk before it is moved into place.
            lock (Gate)
            {
                Directory.CreateDirectory(_directory);
                Prune(DateOnly.FromDateTime(_utcNow()));
                using var archive = ZipFile.Open(partial, ZipArchiveMode.Create);
                foreach (var path in Directory.EnumerateFiles(_directory, "phone-*.log").Order())
                {
                    var name = Path.GetFileName(path);
                    if (Segment.IsMatch(name))
                        archive.CreateEntryFromFile(path, name);
                }
            }
            if (File.Exists(destination)) File.Replace(partial, destination, null);
            else File.Move(partial, destination);
        }
        // The unique partial can be removed if the final replacement fails.
        finally { File.Delete(partial); }
    }
}
