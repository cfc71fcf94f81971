using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Garbenia.Models;

namespace Garbenia.Services;

/// <summary>
/// The current licence permission: a server answer, or the cached permission while offline.
/// </summary>
public sealed record LicenseAccess(LicenseStatus Status, string Message, DateTime? OfflineLastCheck)
{
    /// <summary>True while Garbenia must remain disconnected because the licence says so.</summary>
    public bool Blocked => Status is LicenseStatus.Blocked
        or LicenseStatus.Suspended or LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Invalid;

    /// <summary>True for an answer from the server and for verified offline use.</summary>
    public bool Allowed => Status == LicenseStatus.Active;

    /// <summary>The licence service has not answered usably and no offline permission exists.</summary>
    public bool Unreachable => Status == LicenseStatus.Unknown;
}

/// <summary>
/// Licence provisioning and the licence check, against the Licence &amp; Provisioning Service.
///
/// First run: the agent types a provisioning key + password; we POST /api/provision with a machine
/// fingerprint and save the phone address, SIP credentials, webhook, recording and CRM settings
/// and the session token issued for this machine. While running: POST /api/check with the
/// licence key and session token; the service answers with a status (active, blocked,
/// suspended, expired, revoked or invalid) and every change of permission is raised as an event.
///
/// If the service cannot answer (it is down or unreachable), Garbenia keeps using the configuration
/// it already received for up to 7 days. The fingerprint is SHA-256 of machine-name|user-name.
/// </summary>
public class LicenseService : IDisposable
{
    /// <summary>Licence service base address.</summary>
    public const string ProvisioningBaseUrl = "https://settings.garbenia.example";

    // Shared so handles do not churn. A request that has not answered in 15 s times out.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// snake_case names on the wire, read without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly HttpClient _http;
    private CancellationTokenSource? _checks;
    // Prevents overlapping checks. The scheduler and a manual "Check now" both call
    // CheckOnceAsync; a check that finds another already running waits for it to finish.
    private readonly SemaphoreSlim _checkGate = new(1);
    private readonly TimeProvider _clock;
    /// <summary>
    /// Volatile so that readers on other threads see the latest permission.
    /// </summary>
    private volatile LicenseAccess _access = new(LicenseStatus.Unknown, "", null);
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // Checks run every 6 hours; offline permission lasts 7 days.
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    internal static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>Current licence permission, for the application status and diagnostics.</summary>
    public LicenseAccess Access => _access;

    internal event Action? BeforeReset;
    /// <summary>Fires with each new licence permission.</summary>
    public event EventHandler<LicenseAccess>? LicenseStatusChanged;
    /// <summary>
    /// Fires after a check (or the first-run provisioning) has written fresh licence values into
    /// the Settings.
    /// </summary>
    public event EventHandler? LicenseConfigUpdated;

    public LicenseService(SettingsService settings, LogService log, HttpClient? http = null, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _http = http ?? Http;
        _settings = settings;
        _log = log;
    }

    /// <summary>True if this computer has been provisioned with a licence key.</summary>
    public bool IsProvisioned() { var l = GetLicense(); return l is not null && !string.IsNullOrWhiteSpace(l.LicenseKey); }

    public LicenseInfo? GetLicense() => _settings.GetLicense();
    private bool SaveLicense(LicenseInfo info) => _settings.SaveLicense(info);
    /// <summary>
    /// Host must parse as a DNS name or IP address. Port must be 1–65535, transport UDP or TCP in
    /// any case, and registration expiry positive.
    /// </summary>
    private static bool Complete(SipSettings? sip)
        => sip is not null
           && !string.IsNullOrWhiteSpace(sip.Server)
           && Uri.CheckHostName(sip.Server) != UriHostNameType.Unknown
           && !string.IsNullOrWhiteSpace(sip.Username)
           && !string.IsNullOrWhiteSpace(sip.Password)
           && sip.Port is > 0 and <= 65535
           && (string.Equals(sip.Transport, "UDP", StringComparison.OrdinalIgnoreCase)
               || string.Equals(sip.Transport, "TCP", StringComparison.OrdinalIgnoreCase))
           && sip.RegistrationExpiry > 0;

    private static SipSettings PhoneSettings(SipConfig sip, string displayName) => new()
    {
        Server = sip.Server,
        Port = sip.Port,
        Transport = sip.Transport,
        Username = sip.Username,
        Password = sip.Password,
        RegistrationExpiry = sip.RegistrationExpiry,
        DisplayName = displayName,
    };

    private AppSettings? ReadPhones(ProvisionResponse reply)
    {
        var result = new AppSettings();

        if (reply.Sip is not null)
            result.Sip = PhoneSettings(reply.Sip, reply.DisplayName);

        // A missing sip_accounts field, or a mode of null or "single", means one line only: the
        // top-level SIP settings.
        if (reply.SipAccounts.ValueKind == JsonValueKind.Undefined
            || reply.AccountMode is null or "single")
        {
            return Complete(result.Sip) ? result : null;
        }

        // Any other mode, or "multi" without an array, rejects the whole reply rather than
        // guessing.
        if (reply.AccountMode != "multi" || reply.SipAccounts.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var accounts = new List<SipSettings>();
        var identities = new HashSet<int>();
        int index = 0;
        foreach (var item in reply.SipAccounts.EnumerateArray())
        {
            index++;
            SipAccountConfig? dto = null;
            try { dto = JsonSerializer.Deserialize<SipAccountConfig>(item, JsonOpts); }
            catch (JsonException) { }
            // An entry qualifies only with Id > 0, a priority, a role of "failover" or "line", and
            // a non-blank label. If deserialisation failed, dto is null and the entry is dropped.
            bool ordered = dto is { Id: > 0, Priority: not null }
                && dto.Role is "failover" or "line";
            if (ordered && !string.IsNullOrWhiteSpace(dto!.Label))
            {
                var candidate = PhoneSettings(dto, reply.DisplayName);
                // An id is claimed only by a complete entry, so a later complete entry can still
                // use the id of an earlier broken one. A second complete entry with the same id is
                // dropped.
                if (Complete(candidate) && identities.Add(dto.Id))
                {
                    accounts.Add(candidate with
                    {
                        Id = dto.Id,
                        Label = dto.Label.Trim(),
                        Priority = dto.Priority!.Value,
                        Role = dto.Role,
                    });
                    continue;
                }
            }
            _log.Warn($"Dropped invalid SIP account at position {index}.");
        }

        if (accounts.Count == 0) return null;

        // Lowest priority value first, ties broken by id. Example: (id 7, p2), (id 9, p1), (id 3,
        // p1) become 3, 9, 7.
        result.SipAccounts = accounts
            .OrderBy(a => a.Priority)
            .ThenBy(a => a.Id)
            .Take(4)
            .ToList();
        // Counts entries before the cut to four, so the warning fires only when some were
        // discarded.
        if (accounts.Count > 4)
            _log.Warn("Only the four highest-priority SIP accounts will be registered.");
        // Without complete single-line settings, mirror the first managed line.
        if (!Complete(result.Sip))
            result.Sip = result.SipAccounts[0] with { Id = 0, Label = "" };
        return result;
    }

    /// <summary>
    /// A stable fingerprint for this computer: SHA-256 of "machine-name|user-name", 32 hex chars.
    /// It is sent with every request to the service.
    /// </summary>
    public static string GetMachineId()
    {
        var raw = Environment.MachineName + "|" + Environment.UserName;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        var sb = new StringBuilder();
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        // Keeps the first 16 of the 32 hash bytes, as 32 lowercase hex characters.
        return sb.ToString()[..32];
    }

    /// <summary>First-run provisioning with the agent's provisioning key + password.</summary>
    public async Task<ProvisionResponse> ProvisionAsync(string licenseKey, string password)
    {
        var request = new ProvisionRequest
        {
            License = licenseKey.Trim(),
            Password = password,
            MachineId = GetMachineId(),
            AppVersion = GetAppVersion(),
            Os = Environment.OSVersion.VersionString,
            Hostname = Environment.MachineName,
        };

        // First provisioning has no session token, so no bearer is sent.
        var (resp, _) = await PostAsync<ProvisionRequest, ProvisionResponse>(ProvisioningBaseUrl + "/api/provision", request, null);
        if (resp is null)
            return new ProvisionResponse { Status = "error", Message = "No response from server." };
        // Only "active" saves anything; other statuses go back to the caller unchanged.
        if (resp.Status == "active")
        {
            var settings = ReadPhones(resp);
            if (settings is null)
                return new ProvisionResponse { Status = "error", Message = "Your phone settings are incomplete. Contact your administrator." };
            ApplyProvisioning(licenseKey, resp, settings);
            SetAccess(new LicenseAccess(LicenseStatus.Active, "", null));
        }
        return resp;
    }

    /// <summary>
    /// Signs in with the licence password and stores the new session token; missing or outdated
    /// phone settings are fetched again first. A denial from the service is recorded.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string password)
    {
        var license = GetLicense();
        if (license is null || string.IsNullOrEmpty(license.LicenseKey))
            return new LoginResponse { Status = "invalid", Message = "No license stored." };

        var request = new LoginRequest
        {
            License = license.LicenseKey,
            Password = password,
            MachineId = GetMachineId(),
        };

        var (resp, transient) = await PostAsync<LoginRequest, LoginResponse>(
            ProvisioningBaseUrl + "/api/login", request, null);

        // Unreachable service: sign-in succeeds only if cached offline permission is still valid.
        if (transient)
        {
            var access = SetAccess(OfflineAccess());
            return new LoginResponse
            {
                Status = access.Allowed ? "ok" : "error",
                Message = access.Message,
            };
        }
        if (resp is null)
            return new LoginResponse { Status = "error", Message = "The licence server returned an unexpected response." }; // never throws

        if (resp.Status == "ok")
        {
            // Missing or outdated phone settings are fetched again before the sign-in counts.
            if (_settings.NeedsSignIn || resp.ConfigVersion > license.ConfigVersion)
            {
                // The refresh uses the token from this login. ApplyProvisioning stores the token
                // from the provisioning reply, so the license object is not updated here.
                var refreshed = await RefreshAccountAsync(license, resp.SessionToken);
                SetAccess(refreshed);
                return new LoginResponse
                {
                    Status = refreshed.Allowed ? "ok" : "error",
                    Message = refreshed.Message,
                };
            }
            license.SessionToken = resp.SessionToken;
            var saved = SetAccess(RecordAnswer(license, LicenseStatus.Active, ""));
            // The service said ok, but a pending sign-in or a failed save still turns this into an
            // error.
            if (!saved.Allowed)
            {
                return new LoginResponse { Status = "error", Message = saved.Message };
            }
        }
        else if (ParseStatus(resp.Status) is { } offlineStatus
                 && offlineStatus is not LicenseStatus.Invalid and not LicenseStatus.Active)
        {
            // A wrong password ("invalid") changes nothing; a new denial does.
            SetAccess(RecordAnswer(license, offlineStatus, resp.Message));
        }
        return resp;
    }

    private async Task<LicenseAccess> RefreshAccountAsync(LicenseInfo previous, string sessionToken,
        CancellationToken stop = default)
    {
        var (reply, transient) = await ReprovisionAsync(previous.LicenseKey, sessionToken, stop);
        stop.ThrowIfCancellationRequested();
        if (reply?.Status == "active" && ReadPhones(reply) is { } settings)
        {
            // False means SaveProvisioning refused the write, so the agent must sign in again.
            return ApplyProvisioning(previous.LicenseKey, reply, settings, previous)
                ? new LicenseAccess(LicenseStatus.Active, "", null)
                : ChangedAccount();
        }
        // An "active" reply whose phone settings fail validation is not a denial. It falls through
        // to the non-transient Unknown result below.
        if (ParseStatus(reply?.Status) is { } denied and not LicenseStatus.Active)
            return RecordAnswer(previous, denied, reply!.Message);
        return transient
            ? OfflineAccess()
            : new LicenseAccess(LicenseStatus.Unknown,
                "Your phone settings could not be refreshed. Sign in again.", null);
    }

    /// <summary>
    /// Asks for the current account settings with the session token instead of a password.
    /// The response carries the same SIP and optional integration fields as first provisioning.
    /// </summary>
    private async Task<(ProvisionResponse? Reply, bool Transient)> ReprovisionAsync(
        string licenseKey, string sessionToken, CancellationToken stop)
    {
        var request = new ProvisionRequest
        {
            License = licenseKey,
            MachineId = GetMachineId(),
            AppVersion = GetAppVersion(),
            Os = Environment.OSVersion.VersionString,
            Hostname = Environment.MachineName,
        };
        return await PostAsync<ProvisionRequest, ProvisionResponse>(
            ProvisioningBaseUrl + "/api/provision", request, sessionToken, stop);
    }

    // ---- Periodic checks (every 6 h while Garbenia is running) ----

    public void StartPeriodicCheck()
    {
        // Stops any earlier loop first, so at most one schedule runs.
        StopPeriodicCheck();
        _checks = new CancellationTokenSource();
        _ = RunChecksAsync(_checks.Token);
    }

    public void StopPeriodicCheck()
    {
        _checks?.Cancel();
        _checks?.Dispose();
        _checks = null;
    }

    private async Task RunChecksAsync(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var delay = CheckInterval;
                if (Access.OfflineLastCheck is { } last)
                {
                    // Example: last check 6 days 22 h ago leaves 2 h, so the loop wakes in 2 h
                    // rather than 6 h. A negative remainder clamps to zero, giving an immediate
                    // check.
                    var remaining = last + OfflineGrace - Now;
                    // While offline, wake no later than the end of the 7-day grace period.
                    delay = TimeSpan.FromTicks(Math.Clamp(remaining.Ticks, 0, delay.Ticks));
                }
                // Waits on the injected clock, so a test TimeProvider controls the schedule.
                await Task.Delay(delay, _clock, stop).ConfigureAwait(false);
                // Any failure other than cancellation reports Unknown and keeps the loop running.
                try { await CheckOnceAsync(stop).ConfigureAwait(false); }
                catch (Exception ex) when (!stop.IsCancellationRequested)
                {
                    _log.Error("Licence check: " + ex.GetType().Name);
                    SetAccess(new LicenseAccess(LicenseStatus.Unknown,
                        "Garbenia could not check the licence.", null));
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>Sends POST /api/check and returns the new status to act on.</summary>
    public async Task<LicenseAccess> CheckOnceAsync(CancellationToken stop = default)
    {
        stop.ThrowIfCancellationRequested();
        // A stored offline check that is 7 days old, or that lies in the future because the clock
        // moved back, ends offline permission at once. The check below still runs and may restore
        // access.
        if (Access.OfflineLastCheck is { } last && (Now >= last + OfflineGrace || Now < last))
        {
            SetAccess(new LicenseAccess(LicenseStatus.Unknown,
                "Offline access has expired. Reconnect to the licence server.", null));
        }

        // Only one check at a time (see the comment on _checkGate). Wait for the in‑flight one to
        // finish rather than overlapping it.
        await _checkGate.WaitAsync(stop).ConfigureAwait(false);
        try
        {
            var info = GetLicense();
            // No request is sent while a sign-in is pending; there is no usable state to check.
            if (info is null || _settings.NeedsSignIn)
                return SetAccess(new LicenseAccess(LicenseStatus.Unknown,
                    "Sign in online to restore your phone settings.", null));

            var request = new CheckRequest
            {
                License = info.LicenseKey,
                SessionToken = info.SessionToken,
                MachineId = GetMachineId(),
            };

            var (resp, transient) = await PostAsync<CheckRequest, CheckResponse>(
                ProvisioningBaseUrl + "/api/check", request, info.SessionToken, stop)
                .ConfigureAwait(false);
            // An answer that arrives after cancellation is discarded, so nothing is saved.
            stop.ThrowIfCancellationRequested();

            if (transient)
                return SetAccess(OfflineAccess());

            // A missing or unrecognised status changes nothing stored and reports Unknown.
            if (ParseStatus(resp?.Status) is not { } status)
                return SetAccess(new LicenseAccess(LicenseStatus.Unknown,
                    "The licence server returned an unexpected response.", null));

            // A settings refresh happens only for an active answer with a newer config version.
            // Otherwise the answer is recorded as it stands.
            if (status == LicenseStatus.Active
                && (resp!.ConfigVersion > info.ConfigVersion))
            {
                var refreshed = await RefreshAccountAsync(info, info.SessionToken, stop)
                    .ConfigureAwait(false);
                stop.ThrowIfCancellationRequested();
                return SetAccess(refreshed);
            }

            return SetAccess(RecordAnswer(info, status, resp!.Message));
        }
        finally
        {
            _checkGate.Release();
        }
    }

    private LicenseAccess OfflineAccess()
    {
        var (cached, changed) = _settings.GetCachedAccount();
        var info = cached.License;
        // A changed machine or user name yields a different fingerprint, so settings copied from
        // another machine or account never grant offline use.
        if (info is null || changed || info.MachineId != GetMachineId()
            || string.IsNullOrWhiteSpace(info.LicenseKey))
        {
            return new LicenseAccess(LicenseStatus.Unknown,
                "Sign in online to restore your phone settings.", null); // unknown: reconnect
        }
        // A stored denial stays in force while offline; only Active cached state can grant offline
        // use.
        if (info.Status != LicenseStatus.Active)
        {
            // Only a verified server denial receives a status code other than Unknown.
            return new LicenseAccess(info.Status, DenialMessage(info.Status, info.StatusMessage), null);
        }
        var age = Now - info.LastCheckedAt;
        // When cached accounts exist, there must be 1 to 4 and all must be complete; otherwise the
        // single-line settings must be.
        var accountsValid = cached.SipAccounts is { } accounts
            ? accounts.Count is >= 1 and <= 4 && accounts.All(Complete)
            : Complete(cached.Sip);
        // A negative age means the clock is earlier than the last check. It is refused like an
        // expired grace period, so moving the clock back cannot extend offline use.
        if (age < TimeSpan.Zero || age >= OfflineGrace || !accountsValid)
        {
            return new LicenseAccess(LicenseStatus.Unknown,
                "Offline access is unavailable. Reconnect to the licence server.", null);
        }
        return new LicenseAccess(LicenseStatus.Active,
            $"Licence server unreachable, working offline (last checked {info.LastCheckedAt.ToLocalTime():d})",
            info.LastCheckedAt);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Active" is unrecognised.
    /// </summary>
    private static LicenseStatus? ParseStatus(string? status) => status switch
    {
        "active" => LicenseStatus.Active,
        "blocked" => LicenseStatus.Blocked,
        "suspended" => LicenseStatus.Suspended,
        "expired" => LicenseStatus.Expired,
        "revoked" => LicenseStatus.Revoked,
        "invalid" => LicenseStatus.Invalid,
        _ => null, // unrecognised code: treat as unreachable, never as a license change
    };

    private static string DenialMessage(LicenseStatus status, string? message)
        => string.IsNullOrWhiteSpace(message) ? "Licence " + status.ToString().ToLowerInvariant() + ". Contact your administrator." : message;

    private static LicenseAccess ChangedAccount()
        => new(LicenseStatus.Unknown, "Your phone settings changed. Sign in again.", null);

    private LicenseAccess RecordAnswer(LicenseInfo info, LicenseStatus status, string? message)
    {
        info.Status = status;
        info.StatusMessage = message;
        info.LastCheckedAt = Now;
        // The status is set on the passed object first. A pending sign-in or a failed save returns
        // the "changed" result instead of the new status.
        if (_settings.NeedsSignIn || !SaveLicense(info))
            return ChangedAccount();
        // An active answer carries no message; a denial with no text gets a generic one.
        return new LicenseAccess(status, status == LicenseStatus.Active ? "" : DenialMessage(status, message), null);
    }

    private LicenseAccess SetAccess(LicenseAccess access)
    {
        _access = access;
        LicenseStatusChanged?.Invoke(this, access);
        return access;
    }

    /// <summary>
    /// Stops the checks and deletes every file in the data directory (settings and credentials).
    /// </summary>
    public void ResetAll()
    {
        // Subscribers run before the checks stop and files are deleted. Only files are removed;
        // folders stay, and files that cannot be deleted are skipped.
        BeforeReset?.Invoke();
        StopPeriodicCheck();
        try
        {
            var dir = _settings.DataDirectory;
            if (Directory.Exists(dir))
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    try { File.Delete(file); } catch { }
        }
        catch (Exception ex) { _log.Warn("Reset cleanup error: " + ex.GetType().Name); }
    }

    private bool ApplyProvisioning(string licenseKey, ProvisionResponse resp, AppSettings s,
        LicenseInfo? previous = null)
    {
        // The settings object comes fresh from ReadPhones, so an omitted section keeps the
        // defaults of a new AppSettings.
        if (resp.Webhook is not null)
        {
            s.Webhook.EndpointUrl = resp.Webhook.EndpointUrl;
            s.Webhook.ApiKey = resp.Webhook.ApiKey;
        }
        if (resp.Recording is not null)
        {
            s.Recording.Enabled = resp.Recording.Enabled;
            s.Recording.UploadUrl = resp.Recording.UploadUrl;
            s.Recording.ApiKey = resp.Recording.ApiKey;
        }
        if (resp.Crm is not null)
        {
            s.Crm.Enabled = resp.Crm.Enabled;
            s.Crm.LookupUrl = resp.Crm.LookupUrl;
        }

        var license = new LicenseInfo
        {
            LicenseKey = licenseKey,
            MachineId = GetMachineId(),
            SessionToken = resp.SessionToken,
            LicenseHolder = resp.LicenseHolder,
            PhoneNumber = resp.PhoneNumber,
            Extension = resp.Extension,
            ConfigVersion = resp.ConfigVersion,
            CheckIntervalSeconds = resp.CheckIntervalSeconds > 0 ? resp.CheckIntervalSeconds : 120,
            HeartbeatUrl = resp.HeartbeatUrl,
            Status = LicenseStatus.Active,
            ProvisionedAt = Now,
            LastCheckedAt = Now,
        };
        if (!_settings.SaveProvisioning(s, license, previous)) return false;
        // Raised only after a successful save.
        LicenseConfigUpdated?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// POSTs JSON. An answer the service gave in its own language is still an answer, even a
    /// denying one, and is returned whole with false. Only genuine failures (an unreachable
    /// service, a timeout, or a 5xx) return null with true: those leave the stored licence
    /// state untouched.
    /// </summary>
    private async Task<(TResp? Reply, bool Transient)> PostAsync<TReq, TResp>(string url, TReq body,
        string? bearer, CancellationToken stop = default)
        where TResp : AccountResponse, new()
    {
        var json = JsonSerializer.Serialize(body, JsonOpts);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        try
        {
            if (!string.IsNullOrEmpty(bearer))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var resp = await _http.SendAsync(req, stop).ConfigureAwait(false);
            // The body is read even for error statuses because denials can arrive with any status.
            var text = await resp.Content.ReadAsStringAsync(stop).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                _log.Warn($"Account request failed (HTTP {(int)resp.StatusCode}).");
            // An expected, denying answer (with any HTTP status): the service
            // decided, and said so in its language.
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // A recognised non-active status is honoured whatever the HTTP status, so a 403
                // carrying "revoked" still counts as a denial. "active" is accepted only below,
                // and only with a success status.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("status", out var st)
                    && st.ValueKind == JsonValueKind.String
                    && ParseStatus(st.GetString()) is { } denied
                    && denied != LicenseStatus.Active)
                {
                    var msg = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString() : "";
                    // Only status and message are filled; the other reply fields keep their
                    // defaults.
                    return (new TResp { Status = st.GetString(), Message = msg ?? "" }, false);
                }
                if (resp.IsSuccessStatusCode)
                    return (JsonSerializer.Deserialize<TResp>(root, JsonOpts), false);
            }
            catch (JsonException) { /* not our JSON */ }
            var status = (int)resp.StatusCode;
            // A reply with no recognised denial and no usable success body ends here. Only a 5xx
            // counts as transient, so only a 5xx falls back to offline permission. A 4xx or an
            // unparsable 2xx returns (null, false), which callers treat as an unexpected response.
            return (null, status is >= 500 and <= 599);
        }
        catch (HttpRequestException ex)
        {
            _log.Warn($"Account connection failed: {ex.HttpRequestError}");
            if (ex.StatusCode is { } statusCode)
            {
                var status = (int)statusCode;
                return (null, status is >= 500 and <= 599);
            }
            // These errors mean the service could not be reached, so offline permission applies.
            // Any other error, such as a failed TLS handshake, returns (null, false). An
            // HttpClient timeout is thrown as a cancellation while the caller's token is not
            // cancelled, so it is also transient.
            return (null, ex.HttpRequestError is HttpRequestError.Unknown
                or HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                or HttpRequestError.ResponseEnded);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { return (null, true); }
    }

    private static string GetAppVersion()
    {
        var v = typeof(LicenseService).Assembly.GetName().Version;
        // A fixed string is sent when the assembly carries no version.
        return v is null ? "1.3.0" : v.ToString();
    }

    public void Dispose() => StopPeriodicCheck();
}
