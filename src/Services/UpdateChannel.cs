/*
 * Checks a fixed HTTPS manifest for a newer release and, on request, downloads, verifies and
 * launches its installer. CheckAsync validates the manifest and returns the release only when its
 * version is above the current one. InstallAsync takes that release and streams the installer
 * through DownloadAsync into a uniquely named file in the updates directory. It then compares the
 * file's SHA-256 with the manifest, checks the signer subject and starts it. An installer that is
 * not launched is deleted at once, while launched ones are left for CleanOldDownloads to remove
 * after a day; EnabledByPolicy separately reads a machine policy value.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Garbenia.Services;

/// <summary>
/// Shape of the manifest JSON; with the web serializer defaults the other properties match
/// camelCase names case-insensitively, while MinimumSupported is read from the "min_supported" key.
/// </summary>
internal sealed record UpdateRelease(string Version, string Url, string Sha256, [property: System.Text.Json.Serialization.JsonPropertyName("min_supported")] string MinimumSupported, string Notes);

sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
}

sealed class UpdateChannel
{
    internal const string ManifestUrl = "https://www.garbenia.example/updates/latest.json";
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes, the largest installer accepted either by declared length
    /// or by bytes actually written.
    /// </summary>
    const long MaximumInstallerBytes = 512L * 1024 * 1024;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared default client: redirects are not followed, so a 3xx answer fails as a non-success
    /// status, and at most 128 KiB is buffered, which bounds the manifest size.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 128 * 1024
    };
    readonly HttpClient _http;
    readonly string _directory;
    readonly Func<string, string?> _trustedSubject;
    readonly Action<string> _launch;

    /// <summary>
    /// Each dependency can be supplied; null falls back to the shared client, an "updates" folder
    /// under the settings directory, InstallerSignature.TrustedSubject, and a shell launch that
    /// throws IOException if no process is returned.
    /// </summary>
    internal UpdateChannel(HttpClient? http = null, string? directory = null,
        Func<string, string?>? trustedSubject = null, Action<string>? launch = null)
    {
        _http = http ?? Client;
        _directory = directory ?? Path.Combine(SettingsService.DefaultDirectory, "updates");
        _trustedSubject = trustedSubject ?? InstallerSignature.TrustedSubject;
        _launch = launch ?? (path =>
        {
            var psi = new ProcessStartInfo(path) { UseShellExecute = true };
            using (Process.Start(psi) ?? throw new IOException("Windows could not start the installer.")) { }
        });
    }

    internal static bool EnabledByPolicy()
    {
        // The default 0 is returned when the value is absent, while a missing key yields null.
        var policy = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Garbenia", "DisableUpdates", 0);
        // Only a non-zero integer disables updates: a missing key, a string or 0 all leave them
        // enabled.
        return policy is not int disabled || disabled == 0;
    }

    internal static Version? ParseVersion(string? value)
    {
        if (!Version.TryParse(value, out var version) || version.Build < 0) return null;
        return new Version(version.Major, version.Minor, version.Build,
            Math.Max(0, version.Revision));
    }

    internal async Task<UpdateRelease?> CheckAsync(Version current, CancellationToken stop)
    {
        var release = JsonSerializer.Deserialize<UpdateRelease>(
            await _http.GetByteArrayAsync(ManifestUrl, stop), Json);
        // The whole manifest is rejected if either version is unparsable, the minimum exceeds the
        // latest, notes are missing, the URL is not absolute HTTPS or carries user info, or the
        // hash is not exactly 64 hex digits.
        if (release is null || ParseVersion(release.Version) is not { } latest ||
            ParseVersion(release.MinimumSupported) is not { } minimum ||
            minimum > latest || release.Notes is null ||
            !Uri.TryCreate(release.Url, UriKind.Absolute, out var installer) ||
            installer.Scheme != Uri.UriSchemeHttps || installer.UserInfo.Length != 0 ||
            release.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid update manifest.");
        // An equal or older version yields null, which is not an error.
        return latest > current ? release : null;
    }

    internal async Task<bool> InstallAsync(
        UpdateRelease release, Func<bool> mayLaunch, CancellationToken stop)
    {
        // mayLaunch is asked before any download and again after verification, so a false answer
        // at either point returns false without starting anything.
        if (!mayLaunch()) return false;
        Directory.CreateDirectory(_directory);
        // A fresh GUID name keeps each download separate; the prefix and .exe suffix match the
        // pattern CleanOldDownloads removes.
        var path = Path.Combine(_directory, "Garbenia-update-" + Guid.NewGuid().ToString("N") + ".exe");
        var launched = false;
        try
        {
            await DownloadAsync(release.Url, path, stop);
            // The file stays open with read-only sharing until this block ends, after the launch,
            // so no one can write to it between hashing and starting it.
            using var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(locked, stop));
            // Convert.ToHexString yields upper case, so the comparison ignores case to accept a
            // lower-case manifest hash.
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateVerificationException("The installer SHA-256 does not match the update listing.");
            // The signature check runs on the thread pool; the token only stops it from starting,
            // and a null subject means verification failed.
            var subject = await Task.Run(() => _trustedSubject(path), stop);
            if (subject is null) throw new UpdateVerificationException("Windows could not verify the installer signature.");
            if (!string.Equals(subject, InstallerSignature.ExpectedPublisherSubject, StringComparison.OrdinalIgnoreCase))
                throw new UpdateVerificationException("The installer was signed by an unexpected publisher.");
            stop.ThrowIfCancellationRequested();
            if (!mayLaunch()) return false;
            _launch(path);
            launched = true;
            return true;
        }
        finally
        {
            // Runs on every path that did not launch, including exceptions, cancellation and a
            // late false from mayLaunch, so the downloaded file is removed.
            if (!launched) File.Delete(path);
        }
    }

    async Task DownloadAsync(string url, string path, CancellationToken stop)
    {
        // HttpClient.Timeout does not cover reading the body after ResponseHeadersRead, so this
        // linked source limits the whole download to ten minutes while still honouring the
        // caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // A declared length over the limit stops before any file is created; an absent length is
        // null and is left to the running check below.
        if (response.Content.Headers.ContentLength > MaximumInstallerBytes)
            throw new InvalidDataException();
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 81920, true);
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // Checked before each write, so the file never grows past the limit even when the
            // server sends no length or a wrong one.
            if (output.Position + read > MaximumInstallerBytes)
                throw new InvalidDataException();
            await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
        }
    }

    internal void CleanOldDownloads()
    {
        if (!Directory.Exists(_directory)) return;
        foreach (var file in Directory.EnumerateFiles(_directory, "Garbenia-update-*.exe"))
        {
            // Only files last written at least a day ago are removed; one that cannot be deleted
            // raises IOException and is left for a later pass.
            if (File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow.AddDays(-1)) continue;
            try { File.Delete(file); }
            catch (IOException) { }
        }
    }
}
