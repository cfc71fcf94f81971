/*
 * Tracks up to two call legs and the rules that move them between states, gates outgoing RTP
 * audio, and records the call mix to a WAV file. CallController holds an active leg and at most
 * one other leg, changes them only through its methods, and raises Ended once for each finished
 * leg. CallLeg subclasses supply the signalling and media actions the controller calls, such as
 * Hold, Hangup and StartRecording. CallMediaSession sends outgoing audio packets, except telephone
 * events, through OutgoingAudio, which drops them while silenced and otherwise reports sent
 * payloads for recording. CallRecordingService queues decoded samples from both sides, and a timer
 * mixes them into 8 kHz mono every 20 ms.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;
using Garbenia.Models;

namespace Garbenia.Services;

/// <summary>
/// Inbound legs start at Incoming and outbound legs at Calling. Ended is final, because Owns
/// rejects ended legs and so no controller method acts on them again.
/// </summary>
internal enum LegState { Incoming, Calling, Ringing, Answering, Connected, Ended }

internal abstract class CallLeg
{
    protected CallLeg(string id, string number, string name, bool inbound)
    {
        Id = id; Number = number; Name = name; Inbound = inbound;
        State = inbound ? LegState.Incoming : LegState.Calling;
        Created = DateTime.UtcNow;
    }

    public string Id { get; }
    public string Number { get; private set; }
    public string Name { get; private set; }
    public void SetParty(string name, string number) { Name = name; Number = number; }
    /// <summary>
    /// Display text: with an empty name and number 100 this gives "100"; with name Desk it gives
    /// "Desk (100)".
    /// </summary>
    public string Party => string.IsNullOrEmpty(Name) ? Number : $"{Name} ({Number})";
    public bool Inbound { get; }
    public LegState State { get; set; }
    public DateTime Created { get; }
    public DateTime? ConnectedAt { get; set; }
    /// <summary>
    /// Held is local hold, set only through the controller; RemoteHeld records hold by the far
    /// party and never changes Held.
    /// </summary>
    public bool Held { get; set; }
    public bool RemoteHeld { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// Stopped when the leg connects or ends; a callback that still runs afterwards is refused by
    /// DialExpired's state check.
    /// </summary>
    public System.Threading.Timer? DialTimeout { get; set; }
    public ReferSubscription? Transfer { get; set; }

    public abstract void Hold(bool value);
    public abstract void SetMute(bool value);
    public abstract void CancelInvite();
    public abstract void Hangup();
    public abstract void Reject();
    public abstract void StartRecording();
    public abstract void Finish();
}

internal sealed class CallController
{
    public event Action? Changed;
    public event Action<CallLeg, string>? Ended;
    /// <summary>
    /// Active is the leg the user works with, and Other is the one held or waiting second leg;
    /// Other is never set while Active is null.
    /// </summary>
    public CallLeg? Active { get; private set; }
    public CallLeg? Other { get; private set; }
    public bool Blocked { get; private set; }

    public void SetBlocked(bool blocked)
    {
        Blocked = blocked;
        if (!blocked) return;
        // Other is checked first: ending Active first would move Other into Active and clear
        // Other, so an incoming second leg would not be rejected.
        if (Other?.State == LegState.Incoming) End(Other, "rejected", true);
        if (Active?.State == LegState.Incoming) End(Active, "rejected", true);
    }
    /// <summary>
    /// True while Active is a consultation leg added with consult and the original call is held in
    /// Other; cleared whenever any leg ends.
    /// </summary>
    public bool Consulting { get; private set; }

    public bool Owns(CallLeg leg) => (ReferenceEquals(Active, leg) || ReferenceEquals(Other, leg)) && leg.State != LegState.Ended;
    /// <summary>
    /// A second leg is allowed only beside a connected active call that has no second leg and no
    /// transfer in progress.
    /// </summary>
    public bool CanAddSecond => Active?.State == LegState.Connected && Other == null && Active.Transfer == null;

    /// A second call may join only an already established call. Unattended INVITE transfer
    /// creates a consultation leg explicitly; an ordinary inbound second call stays observable.
    public bool Add(CallLeg leg, bool consult = false)
    {
        if (Blocked) return false;
        // The first leg becomes Active whatever its direction.
        if (Active == null) Active = leg;
        else if (CanAddSecond && (leg.Inbound || consult))
        {
            // The established call is held and moved to Other, and the consultation leg takes over
            // Active.
            if (consult)
            {
                SetHold(Active, true);
                Other = Active; Active = leg; Consulting = true;
            }
            else
            {
                Other = leg;
            }
        }
        else
        {
            // Refused: an outbound second leg without consult, or any leg when there is no
            // connected call with a free slot; Changed is not raised.
            return false;
        }
        Changed?.Invoke();
        return true;
    }

    public bool BeginAnswer(CallLeg leg)
    {
        if (Blocked || !Owns(leg) || leg.State != LegState.Incoming)
            return false;

        // Answering the waiting second call puts the current call on hold and swaps the two, so
        // the answered leg becomes Active.
        if (ReferenceEquals(Other, leg))
        {
            SetHold(Active!, true);
            (Active, Other) = (Other, Active);
        }
        leg.State = LegState.Answering;
        Changed?.Invoke();
        return true;
    }

    public void Ringing(CallLeg leg)
    {
        // Only a Calling leg moves to Ringing, so a repeated or late ringing response is ignored.
        if (!Owns(leg) || leg.State != LegState.Calling) return;
        leg.State = LegState.Ringing;
        Changed?.Invoke();
    }

    public bool Connected(CallLeg leg)
    {
        // Returns false for a leg that is already connected, so a duplicate success response does
        // not start recording again.
        if (!Owns(leg) || leg.State is not (LegState.Calling or LegState.Ringing or LegState.Answering)) return false;
        leg.DialTimeout?.Dispose();
        leg.State = LegState.Connected;
        leg.ConnectedAt = DateTime.UtcNow;
        leg.StartRecording();
        Changed?.Invoke();
        return true;
    }

    public void Swap()
    {
        // Swapping happens only outside consultation, and only when both legs are connected.
        if (Consulting || Active?.State != LegState.Connected || Other?.State != LegState.Connected) return;
        SetHold(Active!, true);
        try
        {
            SetHold(Other!, false);
        }
        catch
        {
            // If taking Other off hold fails, Active is taken off hold again so that neither call
            // stays held, and the exception propagates.
            SetHold(Active!, false);
            throw;
        }
        (Active, Other) = (Other, Active);
        Changed?.Invoke();
    }

    private static void SetHold(CallLeg leg, bool hold)
    {
        // Held is set only after Hold returns, so a throwing Hold leaves the flag at the last
        // state that succeeded.
        if (leg.Held == hold) return;
        leg.Hold(hold);
        leg.Held = hold;
    }

    public void ToggleHold()
    {
        if (Active?.State != LegState.Connected) return;
        SetHold(Active, !Active.Held);
        Changed?.Invoke();
    }

    /// Hold initiated by the far party is ordinary call state, not an automatic state transition.
    public void RemoteHold(CallLeg leg, bool held)
    {
        if (!Owns(leg)) return;
        leg.RemoteHeld = held;
        Changed?.Invoke();
    }

    public void UpdateParty(CallLeg leg, string name, string number)
    {
        // No event is raised when the name and number are unchanged.
        if (!Owns(leg) || (leg.Name == name && leg.Number == number)) return;
        leg.SetParty(name, number);
        Changed?.Invoke();
    }

    public void ToggleMute()
    {
        if (Active?.State != LegState.Connected) return;
        // Mute is applied to the media first; Muted flips only if SetMute does not throw.
        Active.SetMute(!Active.Muted);
        Active.Muted = !Active.Muted;
        Changed?.Invoke();
    }

    /// Gives up on an outbound call that never received a final response.
    public bool DialExpired(CallLeg leg)
    {
        // Only unanswered outbound states qualify, so End signals this leg through CancelInvite.
        if (!Owns(leg) || leg.State is not (LegState.Calling or LegState.Ringing)) return false;
        End(leg, "unanswered", true);
        return true;
    }

    /// A blind transfer hangs up only after the peer's implicit subscription is confirmed.
    public bool FinishBlindTransfer(CallLeg leg, bool confirmed)
    {
        if (!Owns(leg)) return false;
        // An unconfirmed result leaves the call up but still returns true while the leg is owned.
        if (confirmed) End(leg, "answered", true);
        return true;
    }

    /// <summary>
    /// SIP status 486 maps to busy, 487 to cancelled, and anything else, including null, to failed;
    /// signal is false, so no hangup, cancel or reject is sent.
    /// </summary>
    public void Failed(CallLeg leg, int? status) => End(leg, status switch
    {
        486 => "busy",
        487 => "cancelled",
        _ => "failed"
    }, false);

    public void End(CallLeg leg, string disposition, bool signal = false)
    {
        if (!Owns(leg)) return;
        // The state before ending chooses the signal: Hangup for a connected leg, CancelInvite for
        // an outbound leg not yet connected, and Reject otherwise.
        var state = leg.State;
        // Marked Ended before any callback, so re-entrant calls for this leg fail the Owns check.
        leg.State = LegState.Ended;
        leg.DialTimeout?.Dispose(); leg.Transfer?.End(false);
        // During consultation the held original's transfer subscription also ends, whichever leg
        // is ending.
        if (Consulting) Other?.Transfer?.End(false);
        try
        {
            if (signal)
            {
                if (state == LegState.Connected) leg.Hangup();
                else if (!leg.Inbound) leg.CancelInvite();
                else leg.Reject();
            }
        }
        finally
        {
            // The nested finally blocks run Finish, slot cleanup, unhold and both events even if
            // signalling or an earlier step throws.
            try { leg.Finish(); }
            finally
            {
                bool active = ReferenceEquals(Active, leg);
                // When Active ends, the other leg takes its place; Other is cleared in every case,
                // so ending the second leg leaves Active in place.
                if (active) Active = Other;
                Other = null; Consulting = false;
                // A promoted leg that was on hold is resumed; Ended and then Changed fire last,
                // after the slots are updated.
                try { if (active && Active?.Held == true) SetHold(Active, false); }
                finally { Ended?.Invoke(leg, disposition); Changed?.Invoke(); }
            }
        }
    }
}

/// A VoIP session with a master outbound-audio gate.
internal sealed class CallMediaSession : VoIPMediaSession
{
    public OutgoingAudio AudioOutput { get; } = new();

    public CallMediaSession(MediaEndPoints endpoints) : base(endpoints) { }

    // The session builds its RTP channel through this, so every packet it sends passes the gate.
    protected override RTPChannel CreateRtpChannel() => new AudioChannel(this);

    private sealed class AudioChannel : RTPChannel
    {
        private CallMediaSession? _session;

        public AudioChannel(CallMediaSession session)
            : base(true, null, 0, null)
        {
            _session = session;
        }

        public override SocketError Send(
            RTPChannelSocketsEnum socket, IPEndPoint destination, byte[] bytes)
        {
            if (socket != RTPChannelSocketsEnum.RTP)
                return base.Send(socket, destination, bytes);

            // The RTP payload type is the low seven bits of the second header byte; the top bit is
            // the marker.
            var payloadType = bytes[1] & 0x7f;
            var stream = _session!.AudioStream;
            // Telephone-event packets, using a negotiated event type that differs from the audio
            // codec, bypass the mute gate and are never recorded.
            if (stream.NegotiatedRtpEventPayloadID != 0 &&
                payloadType == stream.NegotiatedRtpEventPayloadID &&
                stream.NegotiatedFormat.ID != payloadType)
            {
                return base.Send(socket, destination, bytes);
            }

            // The send runs inside the gate's lock; the payload is recorded only after a
            // successful send, and only when its type is the negotiated codec.
            return _session.AudioOutput.Send(
                () => base.Send(socket, destination, bytes),
                () =>
                {
                    var negotiated = stream.NegotiatedFormat;
                    if (negotiated.ID == payloadType)
                    {
                        _session.AudioSent?.Invoke(negotiated.ToAudioFormat(), new RTPPacket(bytes).Payload);
                    }
                });
        }
    }

    /// <summary>
    /// Invoked inside OutgoingAudio's lock, so other sends wait while a handler runs.
    /// </summary>
    public Action<AudioFormat, byte[]>? AudioSent { get; set; }
}

/// Serializes the mute decision with the packet transmission and recording steps.
internal sealed class OutgoingAudio
{
    private readonly object _gate = new();
    private bool _silenced;

    public void Silence(bool value) { lock (_gate) _silenced = value; }

    public SocketError Send(Func<SocketError> transmit, Action record)
    {
        lock (_gate)
        {
            // Silenced packets report success to the channel, while nothing is transmitted or
            // recorded.
            if (_silenced) return SocketError.Success;
            var result = transmit();
            if (result == SocketError.Success) record();
            return result;
        }
    }
}

/// Records the decoded mix locally.
internal sealed class CallRecordingService
{
    private readonly LogService _log; private readonly object _gate = new();
    /// <summary>
    /// Decoded 8 kHz mono samples waiting to be mixed, for the own side and the far side; Audio
    /// fills them and Mix drains them under _gate.
    /// </summary>
    private readonly System.Collections.Generic.Queue<short> _local = new();
    private readonly System.Collections.Generic.Queue<short> _remote = new();
    /// <summary>
    /// One decoder for each direction, so the decoding state of the two sides stays separate.
    /// </summary>
    private readonly AudioEncoder _localDecoder = new(); private readonly AudioEncoder _remoteDecoder = new();
    private RecordingSettings _config; private string? _directory;
    private FileStream? _file; private WaveFileWriter? _writer; private System.Threading.Timer? _timer;

    public CallRecordingService(RecordingSettings config, LogService log, string? directory = null)
    { _config = config; _directory = directory; _log = log; }

    public void Start(string callId)
    {
        // When recording is disabled no writer exists, so Audio and Finish return at once.
        if (!_config.Enabled) return;
        try
        {
            var root = _directory ?? RecordingQueue.DefaultRoot;
            var destination = RecordingQueue.Destination(root, _config.UploadUrl);
            Directory.CreateDirectory(destination);
            var safeCallId = RecordingQueue.FileId(callId);
            // The sanitized call id plus a GUID keeps file names distinct for repeated starts on
            // one call; CreateNew throws rather than overwrite a file.
            var path = Path.Combine(
                destination,
                $"{safeCallId}-{Guid.NewGuid():N}.wav");
            lock (_gate)
            {
                var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                try
                {
                    // 8 kHz, 16-bit mono, the format that Decode produces for every supported
                    // codec.
                    _writer = new WaveFileWriter(file, new WaveFormat(8000, 16, 1));
                    _writer.Flush();
                    _file = file;
                }
                catch
                {
                    file.Dispose();
                    throw;
                }
                // First tick after 60 ms, then every 20 ms, and each tick writes 160 samples,
                // which is 20 ms at 8000 Hz.
                _timer = new System.Threading.Timer(_ =>
                {
                    try { lock (_gate) if (_writer is not null) Mix(160); }
                    catch (Exception ex) { _log.Error($"Recording timer: {ex.GetType().Name}"); }
                }, null, 60, 20);
            }
        }
        catch (Exception ex) { _log.Error($"Start recording: {ex.GetType().Name}"); }
    }

    public static bool Supported(AudioFormat format)
        => format.Codec is AudioCodecsEnum.PCMU or AudioCodecsEnum.PCMA or AudioCodecsEnum.G722 or AudioCodecsEnum.OPUS;

    internal static short[] Decode(AudioEncoder decoder, AudioFormat format, byte[] payload)
    {
        // Unsupported codecs yield no samples, so that side is recorded as silence.
        if (!Supported(format)) return Array.Empty<short>();
        var pcm = decoder.DecodeAudio(payload, format);
        // G.722 decodes at 16 kHz, and Opus at its 48 kHz clock with its channels interleaved.
        // Averaging each group of samples brings either to the file's 8 kHz mono, so G.722's 320
        // samples become 160.
        var group = format.Codec == AudioCodecsEnum.G722 ? 2 : format.ClockRate / 8000 * format.ChannelCount;
        // PCMU and PCMA at 8000 Hz mono give a group of 1 and pass through unchanged; Opus at
        // 48000 Hz with 2 channels gives 6 * 2 = 12.
        if (group <= 1) return pcm;
        // Integer division drops a trailing partial group.
        var mono = new short[pcm.Length / group];
        for (var index = 0; index < mono.Length; index++)
            mono[index] = (short)Enumerable.Range(index * group, group).Average(sample => pcm[sample]);
        return mono;
    }

    /// <summary>
    /// sent selects the decoder and queue: true for outgoing audio, false for the far side. A
    /// decode failure is logged and that packet is dropped.
    /// </summary>
    public void Audio(bool sent, AudioFormat format, byte[] payload)
    {
        lock (_gate)
        {
            if (_writer is null) return;
            try
            {
                var samples = Decode(sent ? _localDecoder : _remoteDecoder, format, payload);
                var queue = sent ? _local : _remote;
                foreach (var sample in samples) queue.Enqueue(sample);
            }
            catch (Exception ex) { _log.Warn($"Recording decode: {ex.GetType().Name}"); }
        }
    }

    private void Mix(int count)
    {
        var samples = new short[count];
        for (var index = 0; index < samples.Length; index++)
        {
            // An empty queue yields 0, so a side with no audio mixes as silence.
            _local.TryDequeue(out var local); _remote.TryDequeue(out var remote);
            // The sum is scaled by 0.70 to reduce clipping: 20000 plus 20000 gives 40000, which
            // becomes 28000; larger results clamp to 32767.
            samples[index] = (short)Math.Clamp((local + remote) * 0.70, short.MinValue, short.MaxValue);
        }
        _writer!.WriteSamples(samples, 0, samples.Length);
    }

    public void Finish()
    {
        lock (_gate)
        {
            // A tick already waiting for the lock finds _writer null afterwards and writes
            // nothing.
            _timer?.Dispose();
            if (_writer is null) return;
            // Drains the leftovers in chunks of at most 8000 samples, sized by the longer queue;
            // for example, 300 local and 100 remote samples give one Mix(300), with the remote
            // side padded with silence.
            try { while (_local.Count + _remote.Count > 0) Mix(Math.Min(8000, Math.Max(_local.Count, _remote.Count))); }
            finally
            {
                try { _writer.Dispose(); }
                finally
                {
                    _writer = null;
                    _file?.Dispose();
                    _file = null;
                }
            }
        }
    }
}
