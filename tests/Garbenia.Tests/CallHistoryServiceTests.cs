using Garbenia.Data;
using Garbenia.Models;
using Garbenia.Services;
using Microsoft.EntityFrameworkCore;

namespace Garbenia.Tests;

public sealed class CallHistoryServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly CallHistoryService _history;

    public CallHistoryServiceTests()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=" + _folder.File("history.db")).Options;
        // The project's own migration builds the table, as App does at start-up.
        using (var db = new AppDbContext(options)) db.Database.Migrate();
        _history = new CallHistoryService(() => new AppDbContext(options));
    }

    public void Dispose() => _folder.Dispose();

    private static CallRecord Call(string number, DateTime start) => new()
    {
        CallId = Guid.NewGuid().ToString("N"), Direction = "inbound", RemoteNumber = number,
        RemoteName = "", StartTime = start, DurationSeconds = 5, Disposition = "answered",
    };

    [Fact]
    public async Task CallsAreListedNewestFirstThenCleared()
    {
        await _history.AddCallAsync(Call("100", new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc)));
        await _history.AddCallAsync(Call("200", new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc)));

        Assert.Equal(["200", "100"], (await _history.GetCallsAsync()).Select(c => c.RemoteNumber));

        await _history.ClearHistoryAsync();
        Assert.Empty(await _history.GetCallsAsync());
    }

    [Fact]
    public async Task PruneKeepsTheCutoffAndTheListHonoursItsLimit()
    {
        var cutoff = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        await _history.AddCallAsync(Call("old", cutoff.AddSeconds(-1)));
        await _history.AddCallAsync(Call("edge", cutoff));
        await _history.AddCallAsync(Call("new", cutoff.AddDays(1)));

        await _history.PruneAsync(cutoff);

        Assert.Equal(["new", "edge"], (await _history.GetCallsAsync()).Select(c => c.RemoteNumber));
        Assert.Equal(["new"], (await _history.GetCallsAsync(1)).Select(c => c.RemoteNumber));
    }
}
