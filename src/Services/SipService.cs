/*
 * Runs a SIP softphone: it keeps one SIPTransport and registration user agent per configured
 * account, reconciles them against the saved settings, and picks the outgoing account by role and
 * priority. Inbound requests and outbound dials become call legs held by a shared CallController,
 * which also drives history, webhook presence and transfers. SIPSorcery callbacks arrive on
 * library threads and are marshalled through Post onto the dispatcher captured at construction, so
 * account and call state is touched on that one thread. Each registration attempt gets a
 * generation number from RegistrationState, so late callbacks from a replaced attempt are ignored
 * and retries are scheduled only for the current one.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using Garbenia.Models;

namespace Garbenia.Services;

/// <summary>Owns one call controller plus one independent user agent per enabled account registration.</summary>
public sealed class SipService : IDisposable
{
    /// <summary>
    /// Default client for the public-address lookup, used when the constructor receives none; the 5
    /// second timeout bounds each lookup.
    /// </summary>
    static readonly HttpClient AddressClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    readonly SettingsService _settings;
    readonly WebhookService _webhook;
    readonly LogService _log;
    readonly CallHistoryService _history;
    readonly HttpClient _addressClient;
    /// <summary>
    /// _enabled is set by Register and cleared by Unregister; Reconcile and RecoverNetwork read it
    /// to decide whether accounts should be registering or closed.
    /// </summary>
    bool _disposed, _enabled;
    /// <summary>
    /// The user's chosen outgoing line id: 0 means automatic failover, and null means the default
    /// first registered line. NotifyRegistration clears it once that choice is no longer available.
    /// </summary>
    int? _pickedLine;
    internal CallController Calls { get; } = new();
    internal Func<CallMediaSession>? MediaFactory { get; init; }

    public bool IsInCall => Calls.Active != null;
    public bool IsDoNotDisturb { get; set; }
    public bool Blocked => Calls.Blocked;
    public event Action<string>? Notice;
    /// <summary>
    /// Holds the dispatcher of the constructing thread; every callback marshalled by Post, and the
    /// InvokeAsync calls in Receive, run there.
    /// </summary>
    readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public SipService(SettingsService settings, WebhookService webhook, LogService log,
        CallHistoryService? history = null, HttpClient? addressClient = null)
    {
        _history = history ?? new CallHistoryService();
        _addressClient = addressClient ?? AddressClient;
        _settings = settings; _webhook = webhook; _log = log;
        // After saving history, the idle webhook fires only once no call remains. Reconcile then
        // runs for changes that were deferred because a call was using an account's transport.
        Calls.Ended += (leg, disposition) =>
        {
            var duration = SaveHistory(leg, disposition);
            if (!IsInCall) _webhook.FireStatusChange(IsRegistered ? "available" : "offline",
                leg.Inbound ? "inbound" : "outbound", leg.Number, leg.Name, leg.Id, (leg as SipCallLeg)?.Account.Username, duration);
            if (!_disposed && _accounts.Values.Any(a => a.PendingChange || a.ReopenAfterCall || !_enabled)) Reconcile();
        };
        Calls.Changed += UpdateCallPresence;
        // Builds the account entries only; nothing registers until Register sets _enabled.
        RefreshAccounts();
        SubscribeNetworkEvents();
    }

    void Post(Action action)
    {
        // Work is dropped once the dispatcher shuts down, and _disposed is checked again when the
        // work runs because Dispose may have happened after queueing. Exceptions are logged by
        // type name only.
        if (_dispatcher.HasShutdownStarted) return;
        _ = _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            try { action(); } catch (Exception e) { _log.Error("Phone callback: " + e.GetType().Name); }
        });
    }

    /// <summary>
    /// Any value other than TCP (case-insensitive), including an empty one, falls back to UDP.
    /// </summary>
    static string Protocol(SipSettings sip) => sip.Transport.Equals("TCP", StringComparison.OrdinalIgnoreCase) ? "tcp" : "udp";

    SIPTransport OpenTransport(Account account)
    {
        var transport = new SIPTransport();
        try
        {
            // Binds to every local address on an ephemeral port chosen by the system.
            var any = new IPEndPoint(IPAddress.Any, 0);
            if (Protocol(account.Settings) == "tcp")
                transport.AddSIPChannel(new SIPTCPChannel(any, false));
            else transport.AddSIPChannel(new SIPUDPChannel(any, false));

            // The handler captures this exact transport, so IncomingAsync can later tell that the
            // account's transport was replaced.
            transport.SIPTransportRequestReceived += (_, _, request) => Receive(account, transport, request);
            return transport;
        }
        catch
        {
            // Shutting down releases the bound channel before the exception reaches
            // BeginRegistration, which treats it as a lost registration.
            transport.Shutdown();
            throw;
        }
    }

    /// <summary>
    /// Dispatches on the request method. OPTIONS is answered at once. A new INVITE becomes a
    /// ringing leg. A re-INVITE only refreshes the caller identity. UPDATE is answered with a
    /// result computed on the dispatcher. NOTIFY feeds a pending transfer. Every other method is
    /// ignored, and failures are logged without a response.
    /// </summary>
    async Task Receive(Account account, SIPTransport transport, SIPRequest request)
    {
        try
        {
            if (request.Method == SIPMethodsEnum.OPTIONS)
            {
                await transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                return;
            }
            // An empty To tag marks an out-of-dialog INVITE, which is a new call; with a tag it is
            // a re-INVITE inside an existing dialog.
            if (request.Method == SIPMethodsEnum.INVITE && string.IsNullOrEmpty(request.Header.To.ToTag))
            {
                // The leg is built from a copy with Replaces cleared, so the header value travels
                // only as the replaces argument to IncomingAsync.
                var replaces = request.Header.Replaces;
                if (!string.IsNullOrWhiteSpace(replaces))
                {
                    var original = request.Copy();
                    original.Header.Replaces = null;
                    request = original;
                }
                var from = request.Header.From;
                var leg = NewLeg(account.Settings, transport, request.Header.CallId,
                    from.FromURI.User ?? "", from.FromName ?? "", true);
                leg.Ring(request);
                // Unwrap makes this await the whole IncomingAsync on the dispatcher, including any
                // automatic answer of a replacing call.
                await _dispatcher.InvokeAsync(() => IncomingAsync(account, transport, leg, replaces)).Task.Unwrap();
                return;
            }
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                Post(() => UpdateParty(DialogLeg(transport, request), request));
                return;
            }
            if (request.Method == SIPMethodsEnum.UPDATE)
            {
                // The transaction is created here, so the response computed by AnswerUpdate on the
                // dispatcher is sent back through it.
                var transaction = new SIPNonInviteTransaction(transport, request, null);
                var response = await _dispatcher.InvokeAsync(() => AnswerUpdate(transport, request));
                transaction.SendResponse(response);
                return;
            }
            if (request.Method == SIPMethodsEnum.NOTIFY)
                Post(() => TransferNotification(transport, request));
        }
        catch (Exception e) { _log.Error($"Receive {request.Method}: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Checks run in this order: a call cancelled before it reached the dispatcher is recorded as
    /// missed; a Replaces header that doesn't match the active dialog gets 481. Otherwise the call
    /// is rejected when disposed, on a stale transport, pending a settings change, on an
    /// unregistered non-zero account, blocked, in do-not-disturb, or refused by the controller.
    /// </summary>
    async Task IncomingAsync(Account account, SIPTransport transport, SipCallLeg leg, string? replaces)
    {
        if (leg.Invitation.IsCancelled)
        {
            SaveHistory(leg, "missed");
            leg.Finish();
            return; // The offer is already gone; never expose an unanswerable call.
        }
        var original = Calls.Active as SipCallLeg;
        if (!string.IsNullOrWhiteSpace(replaces) && !ReplacesActive(original, replaces))
        {
            try { leg.Invitation.Reject(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null); }
            finally { leg.Finish(); }
            return;
        }
        if (_disposed || transport != account.Transport || account.PendingChange
            || (account.Settings.Id != 0 && !account.State.Registered)
            || Blocked || IsDoNotDisturb || !Calls.Add(leg))
        {
            try
            {
                leg.Reject();
                // A rejection is recorded only while this transport is still the account's current
                // one.
                if (!_disposed && transport == account.Transport) SaveHistory(leg, "rejected");
            }
            finally { leg.Finish(); }
            return;
        }
        // A replacing call is answered automatically. Once connected, if the replaced call has
        // moved to Other, it is ended.
        if (!string.IsNullOrWhiteSpace(replaces) && await AnswerAsync(leg) && Calls.Other == original)
            Calls.End(original!, "answered", true);
    }

    /// <summary>
    /// True only when the header parses and names the active leg's dialog: the same Call-ID, its
    /// to-tag equal to our local tag, and its from-tag equal to the remote tag.
    /// </summary>
    static bool ReplacesActive(SipCallLeg? leg, string header)
    {
        var parameter = SIPReplacesParameter.Parse(header);
        var dialog = leg?.Agent.Dialogue;
        return parameter != null && dialog != null
               && dialog.CallId == parameter.CallID
               && dialog.LocalTag == parameter.ToTag && dialog.RemoteTag == parameter.FromTag;
    }

    /// <summary>
    /// Each agent event is posted to the dispatcher. On hangup the disposition is answered if the
    /// call had connected, otherwise missed for inbound and cancelled for outbound.
    /// </summary>
    SipCallLeg NewLeg(SipSettings sip, SIPTransport transport, string id, string number, string name, bool inbound)
    {
        _log.CallStarted(inbound, number);
        var leg = new SipCallLeg(id, number, name, inbound, transport, _settings, _log)
        { Account = sip, MediaFactory = MediaFactory };
        var agent = leg.Agent;
        agent.ClientCallRinging += (_, _) => Post(() => Calls.Ringing(leg));
        agent.ClientCallAnswered += (_, _) => Post(() => Connected(leg));
        agent.ClientCallFailed += (_, _, response) => Post(() =>
        {
            if (!Calls.Owns(leg)) return;
            Calls.Failed(leg, response?.StatusCode);
            Notice?.Invoke(response?.StatusCode switch { 486 => "The number is busy.", 487 => "Call cancelled.", _ => "The call could not be connected." });
        });
        agent.ServerCallCancelled += (_, _) => Post(() => Calls.End(leg, "missed", false));
        agent.ServerCallRingTimeout += _ => Post(() => Calls.End(leg, "missed", true));
        agent.OnCallHungup += _ => Post(() => Calls.End(leg, leg.ConnectedAt.HasValue ? "answered" : leg.Inbound ? "missed" : "cancelled", false));
        agent.RemotePutOnHold += () => Post(() => Calls.RemoteHold(leg, true));
        agent.RemoteTookOffHold += () => Post(() => { leg.TouchAudio(); Calls.RemoteHold(leg, false); });
        return leg;
    }

    /// <summary>
    /// When the controller refuses the connection, a leg that has already ended but still has an
    /// active agent call is hung up, so the far end is not left connected. On success, Answered
    /// resolves true for Dial, and an audio watchdog ends the call if media stops.
    /// </summary>
    bool Connected(SipCallLeg leg)
    {
        if (!Calls.Connected(leg))
        {
            if (leg.State == LegState.Ended && leg.Agent.IsCallActive) leg.Agent.Hangup();
            return false;
        }
        leg.Answered.TrySetResult(true);
        leg.WatchAudio(Post, () =>
        {
            Calls.End(leg, "answered", true);
            Notice?.Invoke("The call ended because audio stopped arriving.");
        });
        return true;
    }

    public Task<bool> MakeCallAsync(string number) => Dial(number, false);
    public Task<bool> StartAttendedTransferAsync(string number) => Dial(number, true);

    /// <summary>
    /// For a consultation call, the controller must allow a second leg, the call uses the active
    /// call's account and the number is normalised by TransferNumber. A plain call needs no active
    /// call, goes out through Outgoing and is only trimmed. The leg shows the number as typed.
    /// </summary>
    async Task<bool> Dial(string number, bool consult)
    {
        if (Blocked || (consult ? !Calls.CanAddSecond : IsInCall)) return false;
        var selected = consult && Calls.Active is SipCallLeg existing
            ? _accounts.GetValueOrDefault(existing.Account.Id) : Outgoing;
        if (selected?.Transport == null) return false;
        var sip = selected.Settings;
        var destinationNumber = consult ? TransferNumber(number) : number.Trim();
        if (destinationNumber.Length == 0) return false;
        var leg = NewLeg(sip, selected.Transport, Guid.NewGuid().ToString("N"), number, "", false);
        try
        {
            Calls.Add(leg, consult);
            var descriptor = CreateCallDescriptor(sip, destinationNumber, leg.Id, selected.PublicAddress);
            // A one-shot 60 second timer; DialExpired decides on the dispatcher whether the call
            // is still unanswered and should be ended.
            leg.DialTimeout = new Timer(_ => { try { Post(() => { if (Calls.DialExpired(leg)) Notice?.Invoke("No answer after 60 seconds."); }); } catch (Exception e) { _log.Error("Dial timer: " + e.GetType().Name); } }, null, 60000, Timeout.Infinite);
            await leg.Agent.InitiateCallAsync(descriptor, leg.OpenMedia());
            // Completes when Answered is resolved, and Connected resolves it true.
            return await leg.Answered.Task;
        }
        catch (Exception e)
        {
            _log.Error("Place call: " + e.GetType().Name);
            // ClientCallFailed may already have ended this controller-owned call.
            if (Calls.Owns(leg)) { Calls.End(leg, "failed", true); Notice?.Invoke("The call could not be connected."); }
            else leg.Agent.Close();
            return false;
        }
    }

    /// <summary>
    /// BeginAnswer gates the answer. Success also needs the invitation not cancelled and the agent
    /// call active. Otherwise the leg ends as missed if the caller cancelled during the answer, or
    /// as failed.
    /// </summary>
    internal async Task<bool> AnswerAsync(CallLeg expected)
    {
        if (Blocked || expected is not SipCallLeg leg) return false;
        try
        {
            if (!Calls.BeginAnswer(leg)) return false;
            if (await leg.Agent.Answer(leg.Invitation, leg.OpenMedia()) && leg.Invitation?.IsCancelled == false
                && leg.Agent.IsCallActive)
                return Connected(leg);
            Calls.End(leg, leg.Invitation?.IsCancelled == true ? "missed" : "failed", false);
        }
        catch (Exception e) { _log.Error("Answer: " + e.GetType().Name); Calls.End(leg, "failed", true); }
        return false;
    }

    /// <summary>
    /// Only a leg still ringing in (Incoming) can be rejected; a leg in any other state is left
    /// alone.
    /// </summary>
    internal void Reject(CallLeg leg) { if (leg?.State == LegState.Incoming) Calls.End(leg, "rejected", true); }

    /// <summary>
    /// Acts only on the active call; Dispose calls this repeatedly until IsInCall is false.
    /// </summary>
    public void Hangup() { var leg = Calls.Active; if (leg != null) Calls.End(leg, leg.ConnectedAt.HasValue ? "answered" : "cancelled", true); }

    public async Task SendDtmfAsync(byte tone)
    {
        var call = Calls.Active;
        // Tones go only to a connected SIP call; anything else is silently ignored.
        if (call is not SipCallLeg leg || call.State != LegState.Connected) return;
        await leg.Agent.SendDtmf(tone);
        _log.DtmfSent();
    }

    /// <summary>
    /// For example, user 5551234 on server S, port 5060, over UDP gives
    /// sip:5551234@S:5060;transport=udp. Relaxed parsing accepts the user text as given.
    /// </summary>
    static SIPURI Destination(SipSettings sip, string user) => SIPURI.ParseSIPURIRelaxed(
        $"sip:{user}@{sip.Server}:{sip.Port};transport={Protocol(sip)}");

    internal static SIPCallDescriptor CreateCallDescriptor(
        SipSettings sip, string number, string callId, IPAddress? publicAddress)
    {
        var destination = Destination(sip, number).ToString();
        // The From value is the quoted display name and the account's URI; the destination is used
        // as both the target URI and the To field.
        var caller = $"\"{sip.DisplayName}\" <sip:{sip.Username}@{sip.Server}>";
        return new SIPCallDescriptor(sip.Username, sip.Password, destination,
            caller, destination, null, null, null, SIPCallDirection.Out,
            "application/sdp", null, publicAddress) { CallId = callId };
    }

    // Phone numbers need an E.164 SIP user.
    static string TransferNumber(string number)
    {
        // Keeps only digits and plus signs. "(555) 123-4567" becomes "5551234567", which has 10
        // digits, so the result is "+15551234567". "1 555 123 4567" has 11 digits starting with 1
        // and also becomes "+15551234567". Other lengths are returned bare, and empty input
        // returns empty, which callers reject.
        var value = Regex.Replace(number, "[^0-9+]", "");
        if (value.StartsWith('+')) return value;
        return value.Length == 10 ? "+1" + value : value.Length == 11 && value[0] == '1' ? "+" + value : value;
    }

    int SaveHistory(CallLeg leg, string disposition)
    {
        // Whole seconds from connection, truncated, and 0 for a call that never connected.
        // StartTime uses the connection time when there is one.
        var duration = leg.ConnectedAt is { } answered ? (int)(DateTime.UtcNow - answered).TotalSeconds : 0;
        var record = new CallRecord
        {
            CallId = leg.Id,
            Direction = leg.Inbound ? "inbound" : "outbound",
            RemoteNumber = leg.Number,
            RemoteName = leg.Name,
            StartTime = leg.ConnectedAt ?? leg.Created,
            DurationSeconds = duration,
            Disposition = disposition
        };
        // Storing runs without being awaited, so the duration returns immediately for the webhook.
        _ = StoreHistoryAsync(record);
        return duration;
    }

    async Task StoreHistoryAsync(CallRecord record)
    {
        try { await _history.AddCallAsync(record); }
        catch (Exception e)
        {
            _log.Error("Saving call history failed: " + e.GetType().Name);
            // The warning box is shown through Post so that it appears on the dispatcher thread.
            Post(() => System.Windows.MessageBox.Show("Garbenia could not save this call to history. Check the available disk space.",
                "Call history", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));
        }
    }

    void UpdateCallPresence()
    {
        if (Calls.Active is { } current)
        {
            // Connected with a hold on either side maps to hold, connected to on_call, and
            // anything else to ringing. With no active call nothing is sent, and the Ended handler
            // reports idle instead.
            var action = current.State == LegState.Connected ? current.Held || current.RemoteHeld ? "hold" : "on_call" : "ringing";
            _webhook.FireStatusChange(action, current.Inbound ? "inbound" : "outbound", current.Number, current.Name, current.Id,
                (current as SipCallLeg)?.Account.Username);
        }
    }

    public void SetBlocked(bool blocked)
    {
        if (Blocked == blocked) return;
        Calls.SetBlocked(blocked);
        // Blocking unregisters every account and unblocking registers them again; an unchanged
        // value does nothing.
        if (blocked) Unregister(); else Register();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set first, so callbacks already queued through Post and the Ended handler's
        // Reconcile are skipped during teardown.
        _disposed = true;
        UnsubscribeNetworkEvents();
        while (IsInCall) Hangup();
        Unregister();
    }

    // PAI is the reliable PSTN identity. Prefer RPID only when it contains one;
    // otherwise the RFC 3325 display-name fallback applies.
    internal static (string Name, string Number)? ConnectedParty(SIPHeader header)
    {
        // The number comes from the URI user, or from the host of a tel URI that has no user. It
        // is percent-decoded and cleaned, and a number that is empty after this gives null.
        var identity = header.PassertedIdentity.FirstOrDefault()?.UserField;
        identity ??= header.GetUnknownHeaderValue("Remote-Party-ID") is { } remote ? SIPUserField.ParseSIPUserField(remote) : null;
        if (identity is null && !string.IsNullOrWhiteSpace(header.From.FromName))
            identity = header.From.FromUserField;
        if (identity?.URI is null) return null;

        var number = identity.URI.User;
        if (string.IsNullOrEmpty(number) && identity.URI.Scheme == SIPSchemesEnum.tel) number = identity.URI.Host;
        number = Displayable(Uri.UnescapeDataString(number ?? ""));
        return number.Length == 0 ? null : (Displayable(Unquote(identity.Name)), number);
    }

    static string Unquote(string? name)
    {
        // An odd run of trailing backslashes would escape nothing, so a quote is added for it to
        // escape. For example, ab\ becomes ab\" and then ab". The regex then drops each escaping
        // backslash, so a\"b becomes a"b.
        name = (name?.Trim() ?? "").Trim('"');
        if ((name.Length - name.TrimEnd('\\').Length) % 2 == 1) name += "\"";
        return Regex.Replace(name, @"\\(.)", "$1");
    }

    static string Displayable(string text)
    {
        // Removes control and Unicode format characters, then caps the text at 80 UTF-16 units. If
        // the 80th unit is a high surrogate, the text is cut at 79 so a surrogate pair is not
        // split.
        var cleaned = new string(text.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray()).Trim();
        return cleaned.Length <= 80 ? cleaned : cleaned[..(char.IsHighSurrogate(cleaned[79]) ? 79 : 80)];
    }

    void UpdateParty(SipCallLeg? leg, SIPRequest request)
    {
        // Only a request with a higher CSeq than the last applied identity can change the party,
        // so a late, older request cannot revert it. The CSeq is recorded only when an identity
        // was found.
        if (leg == null || request.Header.CSeq <= leg.LastIdentityCSeq) return;
        if (ConnectedParty(request.Header) is not (var name, var number)) return;
        leg.LastIdentityCSeq = request.Header.CSeq;
        Calls.UpdateParty(leg, name, number);
    }

    /// <summary>
    /// An unknown dialog gets 481, and a body that isn't SDP gets 415. SDP the media session
    /// rejects gets NotAcceptableHere. Otherwise our answer direction is sendonly while we hold, or
    /// sendrecv, reconciled with the remote offer. A remote offer of inactive or sendonly marks the
    /// call as held remotely. Without a body, only the party is updated.
    /// </summary>
    SIPResponse AnswerUpdate(SIPTransport transport, SIPRequest request)
    {
        var leg = DialogLeg(transport, request);
        if (leg is null)
            return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        if (!string.IsNullOrWhiteSpace(request.Body))
        {
            if (!string.Equals(request.Header.ContentType, "application/sdp", StringComparison.OrdinalIgnoreCase))
                return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.UnsupportedMediaType, null);
            var media = leg.Agent.MediaSession!;
            var remote = SDP.ParseSDPDescription(request.Body);
            if (media.SetRemoteDescription(SdpType.offer, remote) != SetDescriptionResultEnum.OK)
                return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            var streamStatus = remote.GetMediaStreamStatus(SDPMediaTypesEnum.audio, 0);
            media.SetMediaStreamStatus(SDPMediaTypesEnum.audio, MediaStreamStatusType.GetAnswerMediaStreamStatus(streamStatus,
                leg.Held ? MediaStreamStatusEnum.SendOnly : MediaStreamStatusEnum.SendRecv));
            var sdp = media.CreateAnswer(null).ToString();
            leg.Agent.Dialogue.RemoteSDP = request.Body;
            leg.Agent.Dialogue.SDP = sdp;
            response.Body = sdp;
            response.Header.ContentType = "application/sdp";
            response.Header.ContentLength = Encoding.UTF8.GetByteCount(sdp);
            Calls.RemoteHold(leg, streamStatus is MediaStreamStatusEnum.Inactive or MediaStreamStatusEnum.SendOnly);
        }
        UpdateParty(leg, request);
        return response;
    }

    /// <summary>
    /// Accounts are keyed by settings Id, and Id 0 is shown without a label throughout. _desired
    /// holds the latest list read from settings.
    /// </summary>
    readonly Dictionary<int, Account> _accounts = [];
    List<SipSettings> _desired = [];

    /// <summary>
    /// PendingChange marks an account whose settings are no longer wanted but whose teardown waits
    /// for a call on its transport. ReopenAfterCall marks a transport to recycle once its call ends
    /// after a network change.
    /// </summary>
    sealed class Account(SipSettings settings)
    {
        public SipSettings Settings { get; set; } = settings;
        public RegistrationState State { get; } = new();
        public SIPRegistrationUserAgent? Registrar;
        public SIPTransport? Transport;
        public IPAddress? PublicAddress;
        public Timer? Retry;
        public bool PendingChange, ReopenAfterCall;
    }

    /// <summary>
    /// Excludes accounts awaiting teardown and sorts by Priority, then Id.
    /// </summary>
    IEnumerable<Account> Ordered => _accounts.Values.Where(a => !a.PendingChange)
        .OrderBy(a => a.Settings.Priority).ThenBy(a => a.Settings.Id);
    IEnumerable<Account> Lines => Ordered.Where(a => a.Settings.Role == "line" && a.State.Registered);
    Account? Failover => Ordered.FirstOrDefault(a => a.Settings.Role == "failover" && a.State.Registered);
    /// <summary>
    /// A pick of 0 uses the first registered failover. Otherwise the picked line is used, then the
    /// first registered line, then the failover. For example, with lines A and B and failover F all
    /// registered and no pick, A is used; if A and B drop, F is used.
    /// </summary>
    Account? Outgoing => _pickedLine == 0 && Failover is { } selected ? selected
        : Lines.FirstOrDefault(a => a.Settings.Id == _pickedLine) ?? Lines.FirstOrDefault() ?? Failover;
    public bool IsRegistered => Outgoing != null;
    public event EventHandler<string>? RegistrationStateChanged;
    public string RegistrationDetails =>
        string.Join("\n", _accounts.Values
            .OrderBy(a => a.Settings.Priority).ThenBy(a => a.Settings.Id)
            .Select(a => a.Settings.Id == 0 ? a.State.Status : $"{a.Settings.Label} · {a.State.Status}"));
    public bool HasLines => Ordered.Any(a => a.Settings.Role == "line");
    public IReadOnlyList<DialLine> DialLines =>
        Lines.Select(a => new DialLine(a.Settings.Id, a.Settings.Label)).ToList() is var lines
            && HasLines && Failover != null ? [.. lines, new(0, "Automatic failover")] : lines;
    public int? SelectedLine => _pickedLine ?? (Lines.Any() ? Lines.First().Settings.Id
        : Failover != null ? 0 : (int?)null);
    public void SelectLine(int id)
    {
        // A selection that isn't currently available is ignored.
        if (id == 0 ? Failover == null : !Lines.Any(a => a.Settings.Id == id)) return;
        _pickedLine = id;
        NotifyRegistration();
    }

    public string RouteStatus
    {
        get
        {
            var outgoing = Outgoing?.Settings;
            // Empty when nothing is available or the outgoing account is the unlabelled Id 0
            // account.
            if (outgoing == null || outgoing.Id == 0) return "";
            var failover = Ordered.FirstOrDefault(a => a.Settings.Role == "failover");
            // When calling through a failover that isn't the first failover by priority, the
            // message names that first one as unavailable.
            return outgoing.Role == "failover" && failover is not null
                   && failover.Settings.Id != outgoing.Id
                ? $"Calling via {outgoing.Label} ({failover.Settings.Label} unavailable)"
                : $"Calling via {outgoing.Label}";
        }
    }

    void NotifyRegistration()
    {
        // A stale pick is dropped first, so SelectedLine falls back. The status is the setup
        // prompt with no accounts, the account's own status for a lone Id 0 account, or a count
        // such as "1 of 3 accounts registered".
        if (_pickedLine is { } preferred && (preferred == 0 ? Failover == null : !Lines.Any(a => a.Settings.Id == preferred)))
            _pickedLine = null;
        var status = _accounts.Count == 0 ? "Set up your phone account"
            : _accounts.Count == 1 && _accounts.ContainsKey(0) ? _accounts[0].State.Status
            : $"{_accounts.Values.Count(a => a.State.Registered)} of {_accounts.Count} accounts registered";
        RegistrationStateChanged?.Invoke(this, status);
    }

    void SubscribeNetworkEvents()
    {
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
    }

    void UnsubscribeNetworkEvents()
    {
        NetworkChange.NetworkAddressChanged -= NetworkChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
    }

    void NetworkChanged(object? sender, EventArgs args) => Post(RecoverNetwork);

    void PowerChanged(object sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume) Post(RecoverNetwork);
    }

    /// <summary>
    /// True when the active or other SIP leg uses this account's current transport; an account
    /// without a transport never has a call.
    /// </summary>
    bool HasCall(Account account) => account.Transport is not null &&
        new CallLeg?[] { Calls.Active, Calls.Other }.OfType<SipCallLeg>()
            .Any(leg => leg.Transport == account.Transport);

    static bool SameRegistration(SipSettings wanted, SipSettings current) =>
        wanted with { DisplayName = current.DisplayName, Label = current.Label, Priority = current.Priority, Role = current.Role } == current;

    void RecoverNetwork()
    {
        if (!_enabled || Blocked) return;
        // Every non-pending account re-registers as recovering. A transport carrying a call is
        // kept and marked for reopening; any other transport is closed first, so a new one is
        // opened.
        foreach (var account in Ordered.ToArray())
        {
            if (HasCall(account)) account.ReopenAfterCall = true;
            else CloseTransport(account, false);
            BeginRegistration(account, true);
        }
        NotifyRegistration();
    }

    public void Register()
    {
        if (Blocked || _disposed) return;
        // Restarts accounts already enabled. _enabled is set before RefreshAccounts, so Reconcile
        // then starts the rest.
        foreach (var account in Ordered.Where(a => a.State.Enabled).ToArray())
            BeginRegistration(account, false);
        _enabled = true;
        RefreshAccounts();
    }

    public void RefreshAccounts()
    {
        var settings = _settings.GetSettings();
        // The account list from settings wins. Otherwise the single account is used only when both
        // server and username are set; otherwise there are none.
        _desired = settings.SipAccounts ?? (!string.IsNullOrWhiteSpace(settings.Sip.Server) && !string.IsNullOrWhiteSpace(settings.Sip.Username)
            ? [settings.Sip] : []);
        Reconcile();
    }

    void Reconcile()
    {
        // Accounts with a live call are skipped, so a replaced account stays under its Id and
        // blocks its successor until the Ended handler reconciles again. Removed accounts drop
        // their binding; disabled or reopen-marked accounts just close.
        foreach (var account in _accounts.Values.ToArray())
        {
            var desired = _desired.FirstOrDefault(s => s.Id == account.Settings.Id);
            if (desired != null && SameRegistration(desired, account.Settings)) account.Settings = desired;
            // Contains uses record equality, so any change not adopted above marks the account for
            // replacement.
            account.PendingChange = !_desired.Contains(account.Settings);
            if (HasCall(account)) continue;
            if (account.PendingChange) _accounts.Remove(account.Settings.Id);
            if (account.PendingChange) CloseTransport(account, true);
            else if (account.ReopenAfterCall || !_enabled) { CloseTransport(account, false); account.ReopenAfterCall = false; }
        }
        foreach (var desired in _desired)
        {
            // New desired entries are added, and registration starts only while enabled for
            // accounts not already started or pending.
            if (!_accounts.TryGetValue(desired.Id, out var account)) _accounts.Add(desired.Id, account = new(desired));
            if (_enabled && !account.State.Enabled && !account.PendingChange) BeginRegistration(account, false);
        }
        NotifyRegistration();
    }

    void BeginRegistration(Account account, bool recovering)
    {
        var sip = account.Settings;
        // Start returns the generation that every callback below compares against. The previous
        // registrar and retry timer stop, but an existing transport is reused.
        var generation = account.State.Start(recovering);
        StopAgent(account, false);
        try
        {
            account.Transport ??= OpenTransport(account);
            var protocol = Protocol(sip);
            var server = $"sip:{sip.Server}:{sip.Port};transport={protocol}";
            var registrar = new SIPRegistrationUserAgent(account.Transport, sip.Username, sip.Password,
                server, sip.RegistrationExpiry, 60, 300, 3, true);
            account.Registrar = registrar;
            registrar.RegistrationSuccessful += (_, _) => Post(() =>
            {
                // Ignored means a stale attempt, and Renewed means a refresh, which only updates
                // the status text. Idle (no call) reports available; any other update refreshes
                // call presence. Each non-renewal success rediscovers the public address.
                var update = account.State.Success(generation, IsInCall);
                if (update == RegistrationUpdate.Ignored) return;
                NotifyRegistration();
                if (update == RegistrationUpdate.Renewed) return;
                if (update == RegistrationUpdate.Idle) _webhook.FireStatusChange("available", extension: sip.Username);
                else UpdateCallPresence();
                _ = DiscoverAddressAsync(account, generation);
            });
            registrar.RegistrationTemporaryFailure += (_, _, _) => Post(() => Lost(account, generation));
            registrar.RegistrationFailed += (_, _, _) => Post(() => Lost(account, generation));
            registrar.RegistrationRemoved += (_, _) => Post(() => Lost(account, generation));
            registrar.Start();
        }
        catch (Exception) { Lost(account, generation); }
    }

    async Task DiscoverAddressAsync(Account account, int generation)
    {
        try
        {
            var address = await _addressClient.GetStringAsync("https://api.ipify.org");
            // The address is kept only if the attempt that asked for it is still current and the
            // reply parses as an IP address; a failure leaves the old value.
            if (account.State.Current(generation) && IPAddress.TryParse(address.Trim(), out var ip))
                account.PublicAddress = ip;
        }
        catch (Exception e) { _log.Warn("Public address lookup: " + e.GetType().Name); }
    }

    void Lost(Account account, int generation)
    {
        // Null means a stale or unretried loss. The current generation is taken as a ticket, so
        // the one-shot retry re-registers only if State.Current still accepts it when the timer
        // fires.
        var delay = account.State.Lost(generation);
        if (delay == null) return;
        var ticket = account.State.Generation;
        StopAgent(account, false);
        _log.Warn($"Registration lost: Retry in {delay.Value.TotalSeconds}s.");
        NotifyRegistration();
        _webhook.FireStatusChange("offline", extension: account.Settings.Username);
        account.Retry = new Timer(_ => Post(() =>
        { if (account.State.Current(ticket)) BeginRegistration(account, true); }),
            null, delay.Value, Timeout.InfiniteTimeSpan);
    }

    public void Unregister()
    {
        _enabled = false;
        foreach (var account in _accounts.Values)
        {
            // An account with a call keeps its transport so the call continues, but its
            // registration stops and its binding is removed; all others close fully.
            if (HasCall(account)) { account.State.Stop(); StopAgent(account, true); }
            else CloseTransport(account, true);
            _webhook.FireStatusChange("offline", extension: account.Settings.Username);
        }
        NotifyRegistration();
    }

    static void StopAgent(Account account, bool removeBinding)
    {
        // Disposing the timer cancels a pending retry; removeBinding is passed to the registrar's
        // Stop.
        account.Retry?.Dispose(); account.Retry = null;
        account.Registrar?.Stop(removeBinding); account.Registrar = null;
    }

    static void CloseTransport(Account account, bool removeBinding)
    {
        var transport = account.Transport; var registrar = account.Registrar;
        // Only a transport with a registered binding to remove waits before shutdown.
        var unregister = removeBinding && transport != null && registrar?.IsRegistered == true;
        if (unregister)
        {
            var removed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before StopAgent, so the removal event can't be missed. The transport
            // then closes when the removal arrives or after 5 seconds, whichever is first.
            registrar!.RegistrationRemoved += (_, _) => removed.TrySetResult();
            CloseAfterRemoval(transport!, removed.Task);
        }
        account.State.Stop(); StopAgent(account, removeBinding);
        if (!unregister) transport?.Shutdown();
        // The transport and public address are cleared in either case, so the next registration
        // opens a fresh transport.
        account.Transport = null; account.PublicAddress = null;
    }

    static async Task CloseAfterRemoval(SIPTransport transport, Task removed)
    {
        await Task.WhenAny(removed, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        transport.Shutdown();
    }

    SipCallLeg? DialogLeg(SIPTransport transport, SIPRequest request)
        => new CallLeg?[] { Calls.Active, Calls.Other }.OfType<SipCallLeg>().FirstOrDefault(leg =>
        {
            // Matches an in-dialog request to the active or other leg by transport, Call-ID,
            // request To-tag equal to our local tag, and From-tag equal to the remote tag.
            var candidate = leg.Agent.Dialogue;
            return leg.Transport == transport && candidate != null
                   && candidate.CallId == request.Header.CallId
                   && candidate.LocalTag == request.Header.To.ToTag
                   && candidate.RemoteTag == request.Header.From.FromTag;
        });

    void TransferNotification(SIPTransport transport, SIPRequest request)
    {
        var leg = DialogLeg(transport, request);
        // Only a leg with a transfer awaiting its result gets the NOTIFY; the last argument is
        // true when this is the leg's first REFER.
        leg?.Transfer?.Notify(request.Header.Event, request.Header.ContentType, request.Body, leg.ReferCount == 1);
    }

    public async Task BlindTransferAsync(string number)
    {
        // Requires an active SIP call and room for a second leg. The REFER targets the normalised
        // number on the leg's own account server.
        if (Blocked || !Calls.CanAddSecond || Calls.Active is not SipCallLeg leg) return;
        var destination = TransferNumber(number);
        if (destination.Length == 0) { Notice?.Invoke("Enter a transfer number."); return; }
        var result = await ReferAsync(leg, Destination(leg.Account, destination));
        if (Calls.FinishBlindTransfer(leg, result) && !result)
            Notice?.Invoke("Transfer was not confirmed. Your call is still connected.");
    }

    public async Task CompleteAttendedTransferAsync()
    {
        // The held first call (Other) receives the REFER; the connected consultation (Active) is
        // the dialog to be replaced. The Replaces value uses the consultation's remote tag as
        // to-tag and its local tag as from-tag. On confirmation, the first call's party becomes
        // the consultation's.
        if (Blocked || !Calls.Consulting || Calls.Other is not SipCallLeg primary || primary.Transfer is not null
            || Calls.Active is not SipCallLeg consult || consult.Agent.Dialogue is not { } dialog) return;
        var result = false;
        try
        {
            var destination = dialog.RemoteTarget.CopyOf();
            // Headers are reset and '&' is their separator; the Replaces value is escaped because
            // it contains ';' and '='.
            destination.Headers = new SIPParameters(null, '&');
            // Only this connected dialog is eligible to be replaced.
            destination.Headers.Set("Replaces", SIPEscape.SIPURIParameterEscape(
                $"{dialog.CallId};to-tag={dialog.RemoteTag};from-tag={dialog.LocalTag}"));
            result = await ReferAsync(primary, destination, () => primary.SetParty(consult.Name, consult.Number));
        }
        catch (Exception e) { _log.Warn("Consultation transfer: " + e.GetType().Name); }
        // Preserve a controller switch or a newly answered second call that occurred
        // while this network request was outstanding.
        if (Calls.Active != consult || Calls.Other != primary || !Calls.Consulting) return;
        // On success both calls end; on failure only the consultation ends, returning the user to
        // the first caller.
        if (result) Calls.End(primary, "answered", true);
        Calls.End(consult, "answered", true);
        if (!result) Notice?.Invoke("Transfer was not confirmed. You are back with the first caller.");
    }

    public void CancelConsultation()
    {
        if (!Calls.Consulting) return;
        // Any transfer awaiting its result on the held call is ended with false before the active
        // consultation leg is hung up.
        Calls.Other?.Transfer?.End(false);
        Hangup();
    }

    internal static SIPRequest CreateReferRequest(SIPDialogue dialog, SIPURI destination)
    {
        // Referred-By is our local URI, and Contact is the default header for the request URI's
        // scheme.
        var refer = dialog.GetInDialogRequest(SIPMethodsEnum.REFER, null);
        refer.Header.ReferTo = new SIPUserField(null, destination, null).ToString();
        refer.Header.ReferredBy = $"<{dialog.LocalUserField.URI}>";
        refer.Header.Contact = [SIPContactHeader.GetDefaultSIPContactHeader(refer.URI.Scheme)];
        return refer;
    }

    async Task<bool> ReferAsync(SipCallLeg leg, SIPURI destination, Action? confirmed = null)
    {
        // Only one transfer per leg at a time. The subscription is keyed by the REFER's CSeq,
        // ReferCount rises before sending, and Transfer is cleared in finally whatever the
        // outcome. The wait is capped at 10 seconds.
        if (leg.Agent.Dialogue is not { } dialog || leg.Transfer != null) return false;
        var refer = CreateReferRequest(dialog, destination);
        var subscription = new ReferSubscription(refer.Header.CSeq, confirmed);
        leg.Transfer = subscription;
        leg.ReferCount++;
        var sip = leg.Account;
        try
        {
            Submit(refer, false);
            return await subscription.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception e) { _log.Warn("Transfer: " + e.GetType().Name); return false; }
        finally { leg.Transfer = null; }

        void Submit(SIPRequest refer, bool authenticated)
        {
            var transaction = new SIPNonInviteTransaction(leg.Transport, refer, null);
            transaction.NonInviteTransactionFinalResponseReceived +=
                (_, _, _, response) =>
                {
                    Post(() =>
                    {
                        // A response is ignored when the subscription was replaced, the leg left
                        // the controller, or a result already arrived.
                        if (leg.Transfer != subscription || !Calls.Owns(leg) || subscription.Result.IsCompleted) return;
                        // The first 401 or 407 triggers a single authenticated resend with a new
                        // CSeq. The dialog CSeq is raised so later in-dialog requests don't reuse
                        // that number, and a second challenge goes to subscription.Response like
                        // any other status.
                        if (!authenticated && (response.StatusCode is 401 or 407))
                        {
                            var authenticated = refer.DuplicateAndAuthenticate(
                                response.Header.AuthenticationHeaders, sip.Username, sip.Password);
                            subscription.CSeq = authenticated.Header.CSeq;
                            dialog.CSeq = Math.Max(dialog.CSeq, authenticated.Header.CSeq);
                            Submit(authenticated, true);
                        }
                        else subscription.Response(response.StatusCode);
                    });
                    return Task.FromResult(System.Net.Sockets.SocketError.Success);
                };
            transaction.SendRequest();
        }
    }
}
