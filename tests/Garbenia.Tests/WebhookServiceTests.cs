/*
 * Checks WebhookService against a real HttpListener on a loopback port. The endpoint is written to
 * account.json in the temp folder, which SettingsService reads. FireStatusChange returns without
 * waiting for delivery, so each test waits at the listener through AnswerNextAsync. That method
 * takes one request, reads its body and answers with the chosen status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Garbenia.Services;

namespace Garbenia.Tests;

public sealed class WebhookServiceTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly HttpListener _listener = new();
    private readonly string _endpoint;

    public WebhookServiceTests()
    {
        // Binding to port 0 lets the operating system pick a free port; the probe is stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _endpoint = $"http://127.0.0.1:{port}/hook/";
        _listener.Prefixes.Add(_endpoint);
        _listener.Start();
    }

    public void Dispose()
    {
        _listener.Close();
        _temp.Dispose();
    }

    private void SetEndpoint(string url) =>
        File.WriteAllText(_temp.File("account.json"), JsonSerializer.Serialize(new { Webhook = new { EndpointUrl = url } }));

    private async Task<(HttpListenerRequest Request, string Body)> AnswerNextAsync(HttpStatusCode status)
    {
        // WaitAsync fails the test with a timeout if no request arrives within 5 seconds.
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5));
        using var reader = new StreamReader(context.Request.InputStream);
        var body = await reader.ReadToEndAsync();
        context.Response.StatusCode = (int)status;
        context.Response.Close();
        return (context.Request, body);
    }

    [Fact]
    public async Task PostsTheStatusChangeToTheConfiguredEndpoint()
    {
        SetEndpoint(_endpoint);
        var webhooks = new WebhookService(new SettingsService(_temp.Path), _temp.Log());

        webhooks.FireStatusChange("on_call", "inbound", "+15551234567", "Alice", "call-7", "201", 42);

        var (request, body) = await AnswerNextAsync(HttpStatusCode.OK);
        Assert.Equal("POST", request.HttpMethod);
        Assert.StartsWith("application/json", request.ContentType);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("status_change", json.GetProperty("event").GetString());
        Assert.Equal("on_call", json.GetProperty("status").GetString());
        Assert.Equal("inbound", json.GetProperty("direction").GetString());
        Assert.Equal("+15551234567", json.GetProperty("remote_number").GetString());
        Assert.Equal("Alice", json.GetProperty("remote_name").GetString());
        Assert.Equal("call-7", json.GetProperty("call_id").GetString());
        Assert.Equal("201", json.GetProperty("extension").GetString());
        // The fields go out in snake_case, and duration is a JSON number, not a string.
        Assert.Equal(42, json.GetProperty("duration").GetInt32());
        var sent = DateTime.Parse(json.GetProperty("timestamp").GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind);
        // The timestamp is parsed round-trip and must fall within the 10 seconds before now.
        Assert.InRange(DateTime.UtcNow - sent.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RetriesOnceAfterAFailedAttempt()
    {
        SetEndpoint(_endpoint);
        var webhooks = new WebhookService(new SettingsService(_temp.Path), _temp.Log());

        webhooks.FireStatusChange("available");

        var first = await AnswerNextAsync(HttpStatusCode.InternalServerError);
        var clock = Stopwatch.StartNew();
        var second = await AnswerNextAsync(HttpStatusCode.OK);
        // The retry comes at least about 900 milliseconds after the 500 and carries the same body.
        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(900), TimeSpan.FromSeconds(5));
        Assert.Equal(first.Body, second.Body);
    }

    [Fact]
    public async Task SendsNothingWhileTheEndpointIsBlank()
    {
        var log = _temp.Log();
        // The diagnostic deadline is set an hour ahead before the service is built, and the test
        // later expects a "Webhook delivered" line in the logs.
        log.SetDiagnosticDeadline(DateTime.UtcNow.AddHours(1));
        var webhooks = new WebhookService(new SettingsService(_temp.Path), log);
        // A single space counts as blank, so this event is dropped.
        SetEndpoint(" ");
        webhooks.FireStatusChange("busy");
        // Settings are read per event, so this one goes to the endpoint set just before it.
        SetEndpoint(_endpoint);
        webhooks.FireStatusChange("available");

        var (_, body) = await AnswerNextAsync(HttpStatusCode.OK);
        Assert.Equal("available", JsonDocument.Parse(body).RootElement.GetProperty("status").GetString());
        // An attempt at the blank endpoint would have failed at once and logged a warning.
        var logs = _temp.File("logs");
        var text = "";
        // The log line may be written after the response, so the folder is polled every 20 ms for
        // up to 5 seconds, reading all of its files together.
        for (var wait = Stopwatch.StartNew(); !text.Contains("Webhook delivered") && wait.Elapsed < TimeSpan.FromSeconds(5); await Task.Delay(20))
            text = Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
        Assert.Contains("Webhook delivered", text);
        Assert.DoesNotContain("Webhook attempt", text);
    }
}
