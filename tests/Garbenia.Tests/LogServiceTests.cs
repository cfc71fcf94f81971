using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Garbenia.Tests;

public sealed class LogServiceTests : IDisposable
{
    private const long MaxBytes = 10 * 1024 * 1024;
    private readonly TempFolder _temp = new();
    private DateTime _now = new(2025, 3, 20, 9, 30, 0, DateTimeKind.Utc);

    public void Dispose() => _temp.Dispose();

    private string Segment(int sequence, DateTime? day = null) =>
        Path.Combine(_temp.File("logs"), $"phone-{day ?? _now:yyyyMMdd}-{sequence:D5}.log");

    [Fact]
    public void WritesMaskedCallLineAndExportsTheDaysSegment()
    {
        var log = _temp.Log(() => _now);
        log.Log("Registered");
        log.CallStarted(true, "+44 20 7946 0018");

        var bundle = _temp.File("support.zip");
        log.ExportSupportBundle(bundle);

        using var zip = ZipFile.OpenRead(bundle);
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("phone-20250320-00000.log", entry.FullName);
        using var reader = new StreamReader(entry.Open());
        var text = reader.ReadToEnd();
        Assert.Contains("2025-03-20 09:30:00.000Z [INFO] Registered", text);
        Assert.Contains("[INFO] Incoming call ****0018", text);
        Assert.DoesNotContain("7946", text);
    }

    [Fact]
    public void WritesDebugLinesOnlyBeforeTheDiagnosticDeadline()
    {
        var log = _temp.Log(() => _now);
        log.Debug("no deadline");
        log.SetDiagnosticDeadline(_now.AddHours(1));
        log.Debug("within deadline");
        _now = _now.AddHours(2);
        log.Debug("after deadline");
        log.Log("end");

        var text = File.ReadAllText(Segment(0));
        Assert.DoesNotContain("no deadline", text);
        Assert.Contains("[DEBUG] within deadline", text);
        Assert.DoesNotContain("after deadline", text);
    }

    [Fact]
    public void StartsTheNextSegmentWhenALineWouldPassTenMebibytes()
    {
        Directory.CreateDirectory(_temp.File("logs"));
        // The first line fills the segment to exactly 10 MiB, which is still allowed.
        var line = Encoding.UTF8.GetByteCount($"2025-03-20 09:30:00.000Z [INFO] a{Environment.NewLine}");
        File.WriteAllBytes(Segment(0), new byte[MaxBytes - line]);
        var log = _temp.Log(() => _now);

        log.Log("a");
        log.Log("b");

        Assert.Equal(MaxBytes, new FileInfo(Segment(0)).Length);
        Assert.Contains("[INFO] b", File.ReadAllText(Segment(1)));
    }

    [Fact]
    public void RemovesFilesFourteenDaysOldAndKeepsThirteen()
    {
        var logs = Directory.CreateDirectory(_temp.File("logs")).FullName;
        string[] expired = [Segment(0, _now.AddDays(-14)), Path.Combine(logs, $"garbenia_{_now.AddDays(-14):yyyyMMdd}.log")];
        string[] kept = [Segment(3, _now.AddDays(-13)), Path.Combine(logs, $"garbenia_{_now.AddDays(-13):yyyyMMdd}.log")];
        foreach (var path in expired.Concat(kept)) File.WriteAllText(path, "old");

        _temp.Log(() => _now).Log("today");

        Assert.All(expired, path => Assert.False(File.Exists(path)));
        Assert.All(kept, path => Assert.True(File.Exists(path)));
    }

    [Fact]
    public void DatesNamesAndLinesInTheGregorianCalendarWhateverTheCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            _now = _now.AddDays(-14);
            _temp.Log(() => _now).Log("old");
            _now = _now.AddDays(14);
            _temp.Log(() => _now).Log("today");
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // The segment from 14 days back was pruned, so only today's remains.
        Assert.Equal(Segment(0), Assert.Single(Directory.GetFiles(_temp.File("logs"))));
        Assert.StartsWith("2025-03-20 09:30:00.000Z [INFO] today", File.ReadAllText(Segment(0)));
    }

    [Fact]
    public void FallsBackWhenThePrimaryFolderCannotBeUsed()
    {
        // A regular file where the folder should be makes Directory.CreateDirectory throw.
        File.WriteAllText(_temp.File("logs"), "");
        var log = _temp.Log(() => _now);

        log.Log("first");
        log.Log("second");

        var text = File.ReadAllText(Path.Combine(_temp.File("fallback-logs"), "phone-20250320-00000.log"));
        Assert.Contains("[INFO] first", text);
        Assert.Contains("[INFO] second", text);
    }
}
