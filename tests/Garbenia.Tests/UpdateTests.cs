/*
 * Drives UpdateViewModel and UpdateChannel through a check and an install against a FakeHandler
 * that serves a JSON manifest and a random installer. The handler reads the _manifest field when
 * each request arrives, so a test may replace it before calling CheckAsync. The publisher check
 * goes through a function that returns _subject, launches are recorded in _launched, and closing
 * the app sets _closed. Each test can therefore see whether the installer was downloaded,
 * verified, run and followed by shutdown.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Garbenia.Services;
using Garbenia.ViewModels;

namespace Garbenia.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string InstallerUrl = "https://www.garbenia.example/setup.exe";
    private readonly TempFolder _temp = new();
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);
    private readonly List<string> _launched = [];
    private readonly FakeHandler _handler;
    private object _manifest;
    /// <summary>
    /// This is the subject the signature check reports; null stands for a signature that could not
    /// be read.
    /// </summary>
    private string? _subject = InstallerSignature.ExpectedPublisherSubject;
    private bool _inCall;
    private bool _closed;

    public UpdateTests()
    {
        _manifest = Manifest();
        // Any URL other than the manifest or the installer gets a 404.
        _handler = new FakeHandler(request => request.RequestUri!.ToString() switch
        {
            UpdateChannel.ManifestUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(_manifest)) },
            InstallerUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(_installer) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
    }

    public void Dispose() => _temp.Dispose();

    private string Updates => _temp.File("updates");

    private object Manifest(string url = InstallerUrl, string? sha256 = null, string minSupported = "1.0.0") => new Dictionary<string, string>
    {
        ["version"] = "1.4.0",
        ["url"] = url,
        ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(_installer)).ToLowerInvariant(),
        ["min_supported"] = minSupported,
        ["notes"] = "Fixes.",
    };

    private UpdateViewModel Updater(Func<string, string?>? trustedSubject = null)
    {
        var channel = new UpdateChannel(new HttpClient(_handler), Updates, trustedSubject ?? (_ => _subject), _launched.Add);
        // The running version is 1.2.0, below the offered 1.4.0, and _inCall is read again each
        // time the view model asks.
        return new UpdateViewModel(channel, new Version(1, 2, 0, 0), () => _inCall, () => true, _temp.Log(), () => _closed = true, CancellationToken.None);
    }

    private bool InstallerRequested => _handler.Requests.Any(sent => sent.Request.RequestUri!.ToString() == InstallerUrl);

    [Fact]
    public async Task OffersANewerReleaseAndLaunchesTheVerifiedInstaller()
    {
        var updater = Updater();

        await updater.CheckAsync();
        Assert.True(updater.Visible);
        Assert.Contains("1.4.0", updater.Message);
        // The default min_supported of 1.0.0 is below 1.2.0, so no warning appears.
        Assert.DoesNotContain("no longer supported", updater.Message);

        await updater.InstallAsync();
        var path = Assert.Single(_launched);
        Assert.Equal(_installer, File.ReadAllBytes(path));
        Assert.True(_closed);
    }

    /// <summary>
    /// Plain http, a URL with user info, and a minimum above the offered 1.4.0 each make the whole
    /// manifest be ignored.
    /// </summary>
    [Theory]
    [InlineData("http://www.garbenia.example/setup.exe", "1.0.0")]
    [InlineData("https://user@www.garbenia.example/setup.exe", "1.0.0")]
    [InlineData(InstallerUrl, "1.5.0")]
    public async Task OffersNothingFromAnInvalidManifest(string url, string minSupported)
    {
        _manifest = Manifest(url, minSupported: minSupported);
        var updater = Updater();

        await updater.CheckAsync();

        Assert.False(updater.Visible);
        Assert.Equal("", updater.Message);
    }

    [Fact]
    public async Task WarnsWhenTheRunningVersionIsNoLongerSupported()
    {
        // 1.3.0 is above the running 1.2.0 but not above 1.4.0, so the update is still offered,
        // with a warning.
        _manifest = Manifest(minSupported: "1.3.0");
        var updater = Updater();

        await updater.CheckAsync();

        Assert.True(updater.Visible);
        Assert.Contains("no longer supported", updater.Message);
    }

    [Theory]
    [InlineData(true, InstallerSignature.ExpectedPublisherSubject, "SHA-256 does not match")]
    [InlineData(false, null, "could not verify the installer signature")]
    [InlineData(false, "CN=Someone Else", "unexpected publisher")]
    public async Task RefusesAnInstallerThatFailsVerification(bool wrongHash, string? subject, string reason)
    {
        // Sixty-four zeros is well-formed hex that does not match the real hash.
        if (wrongHash) _manifest = Manifest(sha256: new string('0', 64));
        _subject = subject;
        var updater = Updater();
        await updater.CheckAsync();

        await updater.InstallAsync();

        Assert.True(InstallerRequested);
        Assert.Empty(_launched);
        Assert.False(_closed);
        Assert.Contains(reason, updater.Message);
        Assert.Contains("not opened", updater.Message);
        // The rejected download is removed from the updates folder.
        Assert.Empty(Directory.GetFiles(Updates));
    }

    [Fact]
    public async Task HoldsTheInstallBackWhileACallIsInProgress()
    {
        var updater = Updater();
        await updater.CheckAsync();

        _inCall = true;
        // While a call is in progress the offer is hidden and InstallAsync downloads nothing.
        Assert.False(updater.Visible);
        await updater.InstallAsync();
        Assert.False(InstallerRequested);

        // A call that starts while the download is being checked still stops the launch.
        _inCall = false;
        // The trust function runs during verification, so setting _inCall there tests the in-call
        // check made after verification.
        updater = Updater(_ => { _inCall = true; return _subject; });
        await updater.CheckAsync();
        await updater.InstallAsync();

        Assert.True(InstallerRequested);
        Assert.Empty(_launched);
        Assert.False(_closed);
        Assert.Empty(Directory.GetFiles(Updates));
    }
}
