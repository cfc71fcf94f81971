// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds the transport, its channels and transactions: no socket is opened and nothing is sent.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

public abstract class SIPChannel;

// The flag would choose a dual-mode socket; with no socket it changes nothing.
public sealed class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode) { }
}

public sealed class SIPTCPChannel : SIPChannel
{
    public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode) { }
}

public sealed class SIPTransport
{
#pragma warning disable CS0067 // Nothing arrives without a network, so this never fires.
    /// Raised with (local end point, remote end point, request) for each request received.
    public event Func<IPEndPoint, IPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
#pragma warning restore CS0067

    // With no socket a channel has nothing to do, so none is kept.
    public void AddSIPChannel(SIPChannel channel) { }

    public Task<SocketError> SendResponseAsync(SIPResponse response) => Task.FromResult(SocketError.Success);

    public void Shutdown() { }
}

public sealed class SIPNonInviteTransaction
{
    // Nothing is sent, so neither the transport nor the request is needed afterwards.
    public SIPNonInviteTransaction(SIPTransport transport, SIPRequest request, IPEndPoint? outboundProxy) { }

#pragma warning disable CS0067 // No request leaves, so no final response ever comes back.
    /// Raised with (local end point, remote end point, transaction, final response).
    public event Func<IPEndPoint?, IPEndPoint?, SIPNonInviteTransaction, SIPResponse, Task<SocketError>>?
        NonInviteTransactionFinalResponseReceived;
#pragma warning restore CS0067

    public void SendRequest() { }

    public void SendResponse(SIPResponse response) { }
}
