/*
 * Reads, adds and deletes call records, opening a fresh database context for each operation and
 * disposing it when the operation completes. The internal constructor accepts another context
 * factory in place of the default one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Garbenia.Data;
using Garbenia.Models;

namespace Garbenia.Services;

public sealed class CallHistoryService
{
    private readonly Func<AppDbContext> _open;
    public CallHistoryService() : this(() => new AppDbContext()) { }
    internal CallHistoryService(Func<AppDbContext> open) { _open = open; }

    public async Task<List<CallRecord>> GetCallsAsync(int limit = 200)
    {
        await using var db = _open();
        // Newest first by start time, at most limit rows, untracked because the results are only
        // read.
        return await db.CallRecords
            .AsNoTracking()
            .OrderByDescending(c => c.StartTime)
            .Take(limit)
            .ToListAsync();
    }

    public async Task AddCallAsync(CallRecord record)
    {
        await using var db = _open();
        db.CallRecords.Add(record);
        await db.SaveChangesAsync();
    }

    public async Task ClearHistoryAsync()
    {
        await using var db = _open();
        // Deletes in the database without loading any rows, so no SaveChanges call is needed.
        await db.CallRecords.ExecuteDeleteAsync();
    }

    internal async Task PruneAsync(DateTime cutoff)
    {
        await using var db = _open();
        await db.CallRecords.Where(c => c.StartTime < cutoff).ExecuteDeleteAsync();
    }
}
