/*
 * Drives one SIP call through a SIPSorcery user agent on a shared transport. OpenMedia builds the
 * audio session from MediaFactory or from the Windows devices chosen in settings, and it must run
 * before StartRecording, Hold or SetMute, which all dereference _media. Received frames refresh a
 * tick-count timestamp and, once recording is on, go to the recorder alongside sent audio.
 * WatchAudio polls that timestamp to report connected, unheld calls that have gone silent. Finish
 * releases the timer, recorder, media, agent and endpoint.
 */
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using Garbenia.Models;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;
using SIPSorcery.Media;

namespace Garbenia.Services;

// Call leg backed by a SIPSorcery user agent.
internal sealed class SipCallLeg : CallLeg
{
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private CallRecordingService? _recorder;
    private WindowsAudioEndPoint? _endpoint;
    private CallMediaSession? _media;
    private System.Threading.Timer? _watchdog;
    /// <summary>
    /// Milliseconds from Environment.TickCount64. It is accessed through Interlocked because both
    /// media callbacks and the timer thread touch it.
    /// </summary>
    private long _lastAudio;

    public SipCallLeg(string id, string number, string name, bool inbound,
        SIPTransport transport, SettingsService settings, LogService log)
        : base(id, number, name, inbound)
    {
        _settings = settings;
        _log = log;
        Account = new SipSettings();
        Transport = transport;
        Agent = new SIPUserAgent(transport, null);
        // Continuations run asynchronously, so completing this task never runs awaiting code
        // inline on the signalling thread.
        Answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Starts at -1, below any real CSeq number.
        LastIdentityCSeq = -1;
    }

    public SipSettings Account { get; init; }
    public SIPTransport Transport { get; }
    public SIPUserAgent Agent { get; }
    public SIPServerUserAgent? Invitation { get; private set; }

    // When set, replaces the device-backed media session.
    internal Func<CallMediaSession>? MediaFactory { get; init; }

    public void Ring(SIPRequest request) =>
        Invitation = Agent.AcceptCall(request);
    public TaskCompletionSource<bool> Answered { get; }
    public int LastIdentityCSeq { get; set; }
    public int ReferCount { get; set; }

    public void TouchAudio() =>
        Interlocked.Exchange(ref _lastAudio, Environment.TickCount64);

    public CallMediaSession OpenMedia()
    {
        _media = MediaFactory?.Invoke() ?? OpenDeviceMedia();
        _media.OnAudioFrameReceived += frame =>
        {
            TouchAudio();
            // The flag is false for received audio; StartRecording wires sent audio with true.
            _recorder?.Audio(false, frame.AudioFormat, frame.EncodedAudio);
        };
        return _media;
    }

    private CallMediaSession OpenDeviceMedia()
    {
        var audio = _settings.GetSettings().Audio;
        _endpoint = new WindowsAudioEndPoint(
            new AudioEncoder(false, false), audio.OutputDeviceIndex, audio.InputDeviceIndex,
            false, false);
        // Limits the endpoint's codecs to those the recorder lists as supported.
        _endpoint.RestrictFormats(CallRecordingService.Supported);
        var media = new CallMediaSession(new MediaEndPoints
        {
            AudioSource = _endpoint,
            AudioSink = _endpoint,
        });
        // RTP is accepted from any remote address, not only the negotiated one.
        media.AcceptRtpFromAny = true;
        return media;
    }

    public override void StartRecording()
    {
        var settings = _settings.GetSettings();
        if (!settings.Recording.Enabled) return;
        // A new recorder is made for each call, and only when recording is enabled in the current
        // settings.
        _recorder = new(settings.Recording, _log, null);
        _recorder.Start(Id);
        _media!.AudioSent = (format, bytes) => _recorder!.Audio(true, format, bytes);
    }

    public void WatchAudio(Action<Action> post, Action expired)
    {
        TouchAudio();
        // First check after 10 s, then every 10 s. If the last frame arrived at tick 100000, the
        // check at 135000 sees 35000 > 30000 and calls expired. It calls it again on each later
        // tick until Finish disposes the timer.
        _watchdog = new(_ =>
        {
            try
            {
                // The state check runs through post, so State and the hold flags are read in the
                // caller's context rather than on the timer thread.
                post(() =>
                {
                    if (State == LegState.Connected && !Held && !RemoteHeld &&
                        Environment.TickCount64 - Interlocked.Read(ref _lastAudio) > 30000)
                        expired();
                });
            }
            catch (Exception ex) { _log.Error("Audio timer: " + ex.GetType().Name); }
        }, null, 10000, 10000);
    }

    public override void Hold(bool value)
    {
        var media = _media!;
        if (value)
        {
            // Silence locally before claiming the call is on hold.
            media.AudioOutput.Silence(true);
            try
            {
                _endpoint?.Pause();
                Agent.PutOnHold();
            }
            catch
            {
                // Rolls back the local pause and restores silence to the mute state before
                // rethrowing the original error.
                try { _endpoint?.Resume(); } finally { media.AudioOutput.Silence(Muted); }
                throw;
            }
        }
        else
        {
            // If taking the call off hold fails, it stays held, paused and silent.
            Agent.TakeOffHold();
            try { _endpoint?.Resume(); }
            finally { media.AudioOutput.Silence(Muted); TouchAudio(); }
        }
    }

    /// <summary>
    /// Unmuting during hold keeps the output silenced.
    /// </summary>
    public override void SetMute(bool value) => _media!.AudioOutput.Silence(value || Held);

    public override void CancelInvite() => Agent.Cancel();

    public override void Hangup() => Agent.Hangup();

    // Hang up an active call, or decline an inbound invitation that has not
    // been answered or cancelled yet.
    public override void Reject()
    {
        if (Agent.IsCallActive) { Agent.Hangup(); return; }
        var invitation = Invitation;
        if (invitation is not null && !invitation.IsCancelled && !invitation.IsUASAnswered)
            invitation.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
    }

    public override void Finish()
    {
        // Anyone still awaiting Answered wakes with false if it was never resolved.
        Answered.TrySetResult(false);
        _watchdog?.Dispose();
        // A recorder failure is only logged, so closing the media and agent still happens.
        try { _recorder?.Finish(); }
        catch (Exception ex) { _log.Error("Finish recording: " + ex.GetType().Name); }
        try { _media?.Close("Call ended"); }
        finally { Agent.Close(); _endpoint?.Close(); }
    }
}
