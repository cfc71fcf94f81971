using System.IO;
using Microsoft.EntityFrameworkCore;
using Garbenia.Models;
using Garbenia.Services;

namespace Garbenia.Data;

/// <summary>
/// Call history in one SQLite file in the data folder. Options handed in (a test's own file)
/// take the place of that file.
/// </summary>
public class AppDbContext : DbContext
{
    public DbSet<CallRecord> CallRecords => Set<CallRecord>();

    public AppDbContext() { }

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (optionsBuilder.IsConfigured) return;
        // SQLite creates the file but not its folder. No pooling, so a disposed context closes
        // the file and Reset can delete it.
        Directory.CreateDirectory(SettingsService.DefaultDirectory);
        optionsBuilder.UseSqlite("Data Source=" + Path.Combine(SettingsService.DefaultDirectory, "history.db") + ";Pooling=False");
    }
}
