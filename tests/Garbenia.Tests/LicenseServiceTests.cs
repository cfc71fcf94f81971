using System.Net;
using Garbenia.Models;
using Garbenia.Services;

namespace Garbenia.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly SettingsService _settings;

    public LicenseServiceTests() => _settings = new SettingsService(_folder.Path);

    public void Dispose() => _folder.Dispose();

    private LicenseService Service(HttpMessageHandler handler) => new(_settings, _folder.Log(), new HttpClient(handler));

    [Fact]
    public async Task ActivationThatTheServerRefusesStoresNothing()
    {
        var server = new FakeHandler(HttpStatusCode.OK, """{"status":"invalid","message":"Wrong key"}""");

        var reply = await Service(server).ProvisionAsync(" KEY-1 ", "secret");

        Assert.Equal("invalid", reply.Status);
        Assert.False(Service(server).IsProvisioned());
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal(LicenseService.ProvisioningBaseUrl + "/api/provision", request.RequestUri!.ToString());
        // The service reads snake_case names and the trimmed key.
        Assert.Contains("\"machine_id\"", body);
        Assert.Contains("\"license\": \"KEY-1\"", body);
    }

    [Fact]
    public async Task SignInWithoutAStoredLicenceIsRefused()
    {
        var reply = await Service(new FakeHandler(HttpStatusCode.OK, """{"status":"ok"}""")).LoginAsync("secret");

        Assert.Equal(("invalid", "No license stored."), (reply.Status, reply.Message));
    }

    [Fact]
    public async Task CheckWithoutAStoredLicenceReportsUnknown()
    {
        var service = Service(new FakeHandler(HttpStatusCode.OK, """{"status":"active"}"""));
        LicenseAccess? raised = null;
        service.LicenseStatusChanged += (_, access) => raised = access;

        var access = await service.CheckOnceAsync();

        Assert.Equal(LicenseStatus.Unknown, access.Status);
        Assert.Equal("Sign in online to restore your phone settings.", access.Message);
        Assert.Same(access, raised);
        Assert.Same(access, service.Access);
    }

    [Fact]
    public async Task ADenialCountsWhateverTheHttpStatus()
    {
        var server = new FakeHandler(HttpStatusCode.Forbidden, """{"status":"revoked","message":"Gone"}""");

        var reply = await Service(server).ProvisionAsync("KEY-1", "secret");

        Assert.Equal(("revoked", "Gone"), (reply.Status, reply.Message));
    }

    public static TheoryData<Func<HttpRequestMessage, HttpResponseMessage>> NoAnswers => new()
    {
        _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("""{"status":"active"}""") },
        _ => throw new HttpRequestException(HttpRequestError.ConnectionError, "refused"),
        // A 200 that is not the service's JSON is not an answer.
        _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>proxy login</html>") },
    };

    [Theory, MemberData(nameof(NoAnswers))]
    public async Task ServerFailuresAreNotAnswers(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var service = Service(new FakeHandler(answer));

        var reply = await service.ProvisionAsync("KEY-1", "secret");

        Assert.Equal(("error", "No response from server."), (reply.Status, reply.Message));
        Assert.False(service.IsProvisioned());
    }

    [Fact]
    public void ResetTellsSubscribersFirstThenErasesEveryFileAndKeepsTheFolders()
    {
        var recordings = Directory.CreateDirectory(_folder.File("recordings")).FullName;
        File.WriteAllText(_folder.File("preferences.json"), "{}");
        File.WriteAllText(Path.Combine(recordings, "call.wav"), "RIFF");
        var service = Service(new FakeHandler(HttpStatusCode.OK));
        var filesSeenFirst = -1;
        service.BeforeReset += () => filesSeenFirst = Directory.GetFiles(_folder.Path, "*", SearchOption.AllDirectories).Length;

        service.ResetAll();

        Assert.Equal(2, filesSeenFirst);
        Assert.Empty(Directory.GetFiles(_folder.Path, "*", SearchOption.AllDirectories));
        Assert.True(Directory.Exists(recordings));
    }
}
