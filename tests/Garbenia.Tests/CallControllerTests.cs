using System.Net.Sockets;
using Garbenia.Services;
using SIPSorcery.Media;
using SIPSorcery.SIP;

namespace Garbenia.Tests;

/// <summary>
/// Drives CallController with real SipCallLegs over the SIPSorcery stand-in; the media factory
/// keeps them off the audio devices.
/// </summary>
public sealed class CallControllerTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly SettingsService _settings;
    private readonly CallController _calls = new();
    private readonly List<(CallLeg Leg, string Disposition)> _ended = [];

    public CallControllerTests()
    {
        _settings = new SettingsService(_folder.Path);
        _calls.Ended += (leg, disposition) => _ended.Add((leg, disposition));
    }

    public void Dispose() => _folder.Dispose();

    private SipCallLeg Leg(string number, bool inbound) =>
        new(Guid.NewGuid().ToString("N"), number, "", inbound, new SIPTransport(), _settings, _folder.Log())
        {
            MediaFactory = () => new CallMediaSession(new MediaEndPoints()),
        };

    /// <summary>What SipService does once the far end has answered or been answered.</summary>
    private SipCallLeg Connect(SipCallLeg leg)
    {
        leg.OpenMedia();
        if (leg.Inbound) Assert.True(_calls.BeginAnswer(leg));
        Assert.True(_calls.Connected(leg));
        return leg;
    }

    [Fact]
    public void ASecondCallWaitsIsAnsweredBySwappingAndTheFirstResumesWhenItEnds()
    {
        var first = Leg("100", inbound: true);
        _calls.Add(first);
        Connect(first);

        var second = Leg("200", inbound: true);
        Assert.True(_calls.Add(second));
        Assert.Same(first, _calls.Active);
        Assert.Same(second, _calls.Other);
        Assert.Equal(LegState.Incoming, second.State);

        Connect(second);
        Assert.Same(second, _calls.Active);
        Assert.True(first.Held);

        _calls.End(second, "answered", signal: true);
        Assert.Same(first, _calls.Active);
        Assert.Null(_calls.Other);
        Assert.False(first.Held);
        Assert.Equal((second, "answered"), Assert.Single(_ended));
        Assert.False(_calls.Owns(second));
    }

    [Fact]
    public void BlockingRejectsRingingCallsAndRefusesNewOnes()
    {
        var connected = Leg("100", inbound: true);
        _calls.Add(connected);
        Connect(connected);
        var ringing = Leg("200", inbound: true);
        _calls.Add(ringing);

        _calls.SetBlocked(true);

        Assert.Equal((ringing, "rejected"), Assert.Single(_ended));
        Assert.Same(connected, _calls.Active);
        Assert.False(_calls.Add(Leg("300", inbound: true)));
    }

    [Fact]
    public void AnOutboundSecondCallIsOnlyAConsultation()
    {
        var first = Leg("100", inbound: false);
        _calls.Add(first);
        Connect(first);

        Assert.False(_calls.Add(Leg("200", inbound: false)));

        var consult = Leg("300", inbound: false);
        Assert.True(_calls.Add(consult, consult: true));
        Assert.True(_calls.Consulting);
        Assert.Same(consult, _calls.Active);
        Assert.True(first.Held);
    }

    [Fact]
    public void OutgoingAudioDropsPacketsWhileSilencedAndRecordsOnlyWhatWasSent()
    {
        var audio = new OutgoingAudio();
        var (sent, recorded) = (0, 0);

        audio.Silence(true);
        Assert.Equal(SocketError.Success, audio.Send(() => { sent++; return SocketError.Success; }, () => recorded++));
        Assert.Equal((0, 0), (sent, recorded));

        audio.Silence(false);
        audio.Send(() => { sent++; return SocketError.Success; }, () => recorded++);
        Assert.Equal(SocketError.HostUnreachable, audio.Send(() => { sent++; return SocketError.HostUnreachable; }, () => recorded++));
        Assert.Equal((2, 1), (sent, recorded));
    }
}
