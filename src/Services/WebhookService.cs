/*
 * Posts JSON event payloads to the configured webhook endpoint and sends a periodic heartbeat.
 * FireEvent reads the settings at call time and returns at once when no endpoint is set. Otherwise
 * it delivers on the thread pool with up to two attempts one second apart, logging the outcome
 * instead of reporting it to the caller. FireStatusChange records the latest status and extension
 * in fields that the heartbeat timer later reads, so each heartbeat repeats the last known state.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Garbenia.Models;

namespace Garbenia.Services;

public class WebhookService : IDisposable
{
    /// <summary>
    /// One static client with a 10-second timeout serves every instance and attempt.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly SettingsService _settings;
    private readonly LogService _log;
    private System.Threading.Timer? _heartbeatTimer;
    private string? _lastExtension;
    /// <summary>
    /// Reported by heartbeats until the first status change.
    /// </summary>
    private string _lastStatus = "offline";

    public WebhookService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    public void StartHeartbeat()
    {
        // Disposing any existing timer first keeps at most one heartbeat running.
        StopHeartbeat();
        // The first tick comes one minute after start, then one every minute.
        _heartbeatTimer = new System.Threading.Timer(_ =>
        {
            // An unhandled exception in a timer callback would end the process, so failures are
            // caught and logged by type name only.
            try { SendHeartbeat(); }
            catch (Exception ex) { _log.Error("Heartbeat: " + ex.GetType().Name); }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _log.Debug("Heartbeat started (60-second interval)");
    }

    public void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    private void SendHeartbeat()
    {
        var settings = _settings.GetSettings();
        if (string.IsNullOrWhiteSpace(settings.Webhook.EndpointUrl))
            return;

        FireEvent(new WebhookPayload
        {
            Event = "heartbeat",
            Status = _lastStatus,
            Extension = _lastExtension,
            Timestamp = DateTime.UtcNow.ToString("o")
        });
    }

    public void Dispose()
    {
        StopHeartbeat();
    }

    public void FireEvent(WebhookPayload payload)
    {
        var settings = _settings.GetSettings();
        var webhook = settings.Webhook;

        if (string.IsNullOrWhiteSpace(webhook.EndpointUrl))
            return;

        // Fire-and-forget: the caller gets no result and delivery errors never reach it.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var json = JsonSerializer.Serialize(payload);
                    // The request is rebuilt on each attempt because HttpClient refuses to send
                    // the same HttpRequestMessage twice.
                    var request = new HttpRequestMessage(HttpMethod.Post, webhook.EndpointUrl)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };

                    if (!string.IsNullOrWhiteSpace(webhook.ApiKey))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", webhook.ApiKey);

                    var res = await HttpClient.SendAsync(request);
                    if (res.IsSuccessStatusCode)
                    {
                        _log.Debug($"Webhook delivered: {res.StatusCode}");
                        return;
                    }
                    _log.Warn($"Webhook attempt {attempt + 1} failed: {res.StatusCode}");
                }
                catch (Exception ex)
                {
                    _log.Warn($"Webhook attempt {attempt + 1} error: {ex.GetType().Name}");
                }
                // Only the first failure waits; after the second the loop ends and the final error
                // is logged.
                if (attempt == 0) await Task.Delay(1000);
            }
            _log.Error("Webhook delivery failed after two attempts");
        });
    }

    public void FireStatusChange(string status, string? direction = null,
        string? remoteNumber = null, string? remoteName = null, string? callId = null,
        string? extension = null, int duration = 0)
    {
        _lastStatus = status;
        // A null extension keeps the cached one for heartbeats, though this payload still carries
        // null.
        if (extension is not null) _lastExtension = extension;

        FireEvent(new WebhookPayload
        {
            Event = "status_change",
            Status = status,
            Direction = direction,
            RemoteNumber = remoteNumber,
            RemoteName = remoteName,
            CallId = callId,
            Extension = extension,
            Duration = duration,
            Timestamp = DateTime.UtcNow.ToString("o")
        });
    }
}
