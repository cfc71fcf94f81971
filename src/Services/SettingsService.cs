/*
 * Persists the app's settings in two JSON files under one data directory: account.json holds the
 * SIP, webhook, CRM, recording and license data, and preferences.json holds audio, general and
 * speed-dial choices. Each public or internal operation runs inside Locked, which takes a
 * cross-process mutex and migrates older settings.json and license.json files before doing its
 * work. GetSettings merges both files into one AppSettings. License writes use a compare-and-swap
 * on the stored license, with a fresh Revision Guid stamped on every successful save, so a caller
 * holding a stale copy gets false instead of overwriting newer data.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Garbenia.Models;

namespace Garbenia.Services;

public class SettingsService
{
    internal static readonly string DefaultDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garbenia");
    /// <summary>
    /// Writes pass a no-op callback because the damage signal only matters when reading.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = ProtectedAccount.StorageOptions(() => { });
    private static readonly JsonSerializerOptions LegacyLicenseOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly string _mutexName;
    private readonly string _accountFile;
    private readonly string _choicesFile;
    internal string DataDirectory { get; }
    public SettingsService() : this(DefaultDirectory) { }

    internal SettingsService(string directory)
    {
        DataDirectory = Path.GetFullPath(directory);
        _accountFile = Path.Combine(DataDirectory, "account.json");
        _choicesFile = Path.Combine(DataDirectory, "preferences.json");
        // The full path is upper-cased before hashing, so paths that differ only in letter case
        // share one mutex; the Local\ prefix keeps the mutex within the current Windows session.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            DataDirectory.ToUpperInvariant()));
        _mutexName = "Local\\Garbenia.Settings." + Convert.ToHexString(hash);
    }

    private T Locked<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, _mutexName);
        // An abandoned mutex is still acquired by this wait, so the exception is swallowed and the
        // work goes ahead.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            // Migration runs under the lock before every action, so no reader sees the legacy
            // files half-converted.
            MigrateLegacy();
            return action();
        }
        finally { mutex.ReleaseMutex(); }
    }

    private static T? Read<T>(string path, JsonSerializerOptions? options = null)
        where T : class
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        // A missing file yields null, but a file holding JSON null throws rather than passing for
        // absent.
        return JsonSerializer.Deserialize<T>(stream, options)
               ?? throw new JsonException("Empty settings file.");
    }

    private void MigrateLegacy()
    {
        var legacy = Path.Combine(DataDirectory, "settings.json");
        var legacyLicense = Path.Combine(DataDirectory, "license.json");
        // Either legacy file alone triggers migration; with only license.json present, the
        // defaults from new AppSettings fill the account.
        if (!File.Exists(legacy) && !File.Exists(legacyLicense)) return;
        var old = Read<AppSettings>(legacy) ?? new AppSettings();
        // Files already in the new layout are never overwritten, only created.
        if (!File.Exists(_choicesFile))
            AtomicJson.Write(_choicesFile, new UserChoices
            {
                Audio = old.Audio,
                General = old.General,
                SpeedDials = old.SpeedDials,
            });
        if (!File.Exists(_accountFile))
            AtomicJson.Write(_accountFile, new ProtectedAccount
            {
                Sip = old.Sip,
                Webhook = old.Webhook,
                Crm = old.Crm,
                Recording = old.Recording,
                License = Read<LicenseInfo>(legacyLicense, LegacyLicenseOptions),
            }, WriteOptions);
        // Deletion comes after both writes, so a failure before this point leaves the legacy files
        // in place to migrate again on the next call.
        File.Delete(legacy);
        File.Delete(legacyLicense);
    }

    private (ProtectedAccount Account, bool NeedsSignIn) ReadAccount()
    {
        var damaged = false;
        // The callback sets damaged during deserialization, and ReadAccount reports that as
        // NeedsSignIn.
        var options = ProtectedAccount.StorageOptions(() => damaged = true);
        return (Read<ProtectedAccount>(_accountFile, options) ?? new(), damaged);
    }

    internal (ProtectedAccount Account, bool NeedsSignIn) GetCachedAccount() =>
        Locked(ReadAccount);
    /// <summary>
    /// Each of these members takes the lock separately, so two calls in a row may see different
    /// file contents.
    /// </summary>
    internal bool NeedsSignIn => Locked(() => ReadAccount().NeedsSignIn);
    internal LicenseInfo? GetLicense() => Locked(() => ReadAccount().Account.License);
    internal bool SaveLicense(LicenseInfo license) =>
        Locked(() =>
        {
            var (account, damaged) = ReadAccount();
            if (damaged)
                throw new InvalidDataException("Sign in again to restore your phone settings.");
            var current = account.License;
            // The incoming license must match the stored one on all four fields. If there is no
            // stored license or any field differs, nothing is written.
            if (current is null || current.ProvisionedAt != license.ProvisionedAt ||
                current.Revision != license.Revision ||
                current.ConfigVersion != license.ConfigVersion ||
                current.LicenseKey != license.LicenseKey) return false;
            // The caller's object is changed here, and anyone still holding the old Revision will
            // fail the next comparison.
            license.Revision = Guid.NewGuid();
            account.License = license;
            AtomicJson.Write(_accountFile, account, WriteOptions);
            return true;
        });
    internal bool SaveProvisioning(AppSettings managed, LicenseInfo license,
        LicenseInfo? previous = null) =>
        Locked(() =>
        {
            // With no previous license the account is overwritten unconditionally. With one, only
            // key, ProvisionedAt and Revision are compared, not ConfigVersion.
            if (previous is not null)
            {
                var current = ReadAccount().Account.License;
                if (current is null || current.LicenseKey != previous.LicenseKey ||
                    current.ProvisionedAt != previous.ProvisionedAt ||
                    current.Revision != previous.Revision) return false;
            }
            license.Revision = Guid.NewGuid();
            AtomicJson.Write(_accountFile, new ProtectedAccount
            {
                Sip = managed.Sip,
                SipAccounts = managed.SipAccounts,
                Webhook = managed.Webhook,
                Recording = managed.Recording,
                Crm = managed.Crm,
                License = license,
            }, WriteOptions);
            return true;
        });
    public AppSettings GetSettings() =>
        Locked(() =>
        {
            var account = ReadAccount().Account;
            var choices = Read<UserChoices>(_choicesFile) ?? new();
            return new AppSettings
            {
                Sip = account.Sip,
                SipAccounts = account.SipAccounts,
                Webhook = account.Webhook,
                Recording = account.Recording,
                Crm = account.Crm,
                Audio = choices.Audio,
                General = choices.General,
                SpeedDials = choices.SpeedDials,
            };
        });
    /// <summary>
    /// This is a read-modify-write under the lock. Preferences are written with default serializer
    /// options, unlike the account file.
    /// </summary>
    internal void UpdateChoices(Action<UserChoices> update)
    {
        Locked(() =>
        {
            var choices = Read<UserChoices>(_choicesFile) ?? new();
            update(choices);
            AtomicJson.Write(_choicesFile, choices);
            // The true value only satisfies the generic Locked signature.
            return true;
        });
    }
}
