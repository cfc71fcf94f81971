// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds the user agents: calls and registrations fail at once, as no far end can be reached.
using System.Net;
using System.Text;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public enum SIPCallDirection { Out }

public sealed class SIPCallDescriptor
{
    // No call is placed, so nothing reads the call's details.
    public SIPCallDescriptor(string username, string password, string uri, string from, string to,
        string? routeSet, List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection,
        string contentType, string? content, IPAddress? publicIPAddress) { }

    public string? CallId { get; init; }
}

public sealed class SIPDialogue
{
    public string CallId { get; set; } = "";
    public string LocalTag { get; set; } = "";
    public string RemoteTag { get; set; } = "";
    public required SIPURI RemoteTarget { get; set; }
    public required SIPUserField LocalUserField { get; set; }
    public required SIPUserField RemoteUserField { get; set; }
    /// The last CSeq this side used.
    public int CSeq { get; set; }
    public string? RemoteSDP { get; set; }
    public string? SDP { get; set; }

    /// A request inside this dialog, addressed to the remote target with the next CSeq.
    public SIPRequest GetInDialogRequest(SIPMethodsEnum method, string? body)
    {
        CSeq++;
        var header = new SIPHeader(new SIPFromHeader(LocalUserField.Copy(), LocalTag),
            new SIPToHeader(RemoteUserField.Copy(), RemoteTag), CSeq, CallId)
        { ContentLength = body is null ? 0 : Encoding.UTF8.GetByteCount(body) };
        return new SIPRequest(method, RemoteTarget.CopyOf(), header) { Body = body };
    }
}

/// An inbound INVITE awaiting an answer. No CANCEL can arrive, and answering always fails.
public sealed class SIPServerUserAgent
{
    internal SIPServerUserAgent() { }

    public bool IsCancelled => false;
    public bool IsUASAnswered => false;

    public void Reject(SIPResponseStatusCodesEnum status, string? reasonPhrase) { }
}

public sealed class SIPUserAgent
{
    private const string NoNetwork = "This build has no SIP network.";

    // Nothing is sent, so neither the transport nor a proxy is needed afterwards.
    public SIPUserAgent(SIPTransport transport, IPEndPoint? outboundProxy) { }

#pragma warning disable CS0067 // No far end ever rings, answers, cancels, hangs up or holds.
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
    public event Action<SIPServerUserAgent>? ServerCallRingTimeout;
    public event Action<SIPDialogue?>? OnCallHungup;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;
#pragma warning restore CS0067
    /// Raised with (agent, error, final response or null when none came).
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;

    /// Never set: no call can be established without a network.
    public SIPDialogue? Dialogue { get; private set; }
    public bool IsCallActive => Dialogue is not null;
    public VoIPMediaSession? MediaSession { get; private set; }

    public SIPServerUserAgent AcceptCall(SIPRequest invite) => new();

    public Task<bool> InitiateCallAsync(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession)
    {
        MediaSession = mediaSession;
        ClientCallFailed?.Invoke(this, NoNetwork, null);
        return Task.FromResult(false);
    }

    public Task<bool> Answer(SIPServerUserAgent? invitation, VoIPMediaSession mediaSession)
    {
        MediaSession = mediaSession;
        return Task.FromResult(false);
    }

    public void PutOnHold() { }
    public void TakeOffHold() { }
    public void Cancel() { }
    public void Hangup() => Dialogue = null;
    public Task SendDtmf(byte tone) => Task.CompletedTask;

    public void Close() => Dialogue = null;
}

public sealed class SIPRegistrationUserAgent
{
    private readonly SIPURI _server;

    // Only the registrar's address is kept: it names the failure. The rest would shape requests never sent.
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server,
        int expirySeconds, int retryIntervalSeconds, int maxRetryIntervalSeconds, int maxAttempts, bool stopOnFailure) =>
        _server = SIPURI.ParseSIPURIRelaxed(server);

#pragma warning disable CS0067 // No registrar answers, so only RegistrationFailed is ever raised.
    public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;
#pragma warning restore CS0067
    /// Raised with (registrar, final response or null when none came, error).
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;

    public bool IsRegistered { get; private set; }

    /// There is no registrar to reach, so the attempt fails at once.
    public void Start() =>
        RegistrationFailed?.Invoke(_server, null, "This build has no SIP network, so the registrar cannot be reached.");

    public void Stop(bool removeBinding) => IsRegistered = false;
}
