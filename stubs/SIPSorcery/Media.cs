// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds the media session, its end points and the G.711 decoder.
using System.Net;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

public class VoIPMediaSession
{
    // No socket is opened, so SDP carries a nominal port: port 0 would mark the stream as rejected.
    private const int NominalPort = 49152;
    private const int LocalEventPayloadId = 101;
    private static readonly IReadOnlyList<AudioFormat> DefaultFormats = new AudioEncoder().SupportedFormats;

    private readonly MediaEndPoints _endpoints;
    private SDP? _remote;
    private MediaStreamStatusEnum? _audioStatus;

    public VoIPMediaSession(MediaEndPoints mediaEndPoints)
    {
        _endpoints = mediaEndPoints;
        AudioStream = new AudioStream(new SDPMediaFormat(LocalFormats()[0]));
        // Called here so a subclass can substitute its own channel; with no network nothing is sent on it.
        CreateRtpChannel();
    }

    public AudioStream AudioStream { get; }
    public bool AcceptRtpFromAny { get; set; }
#pragma warning disable CS0067 // No RTP arrives, so no frame is ever received.
    public event Action<EncodedAudioFrame>? OnAudioFrameReceived;
#pragma warning restore CS0067

    protected virtual RTPChannel CreateRtpChannel() => new(true, null, 0, null);

    // Nothing was opened, so there is nothing to close.
    public void Close(string reason) { }

    /// OK when the description has an audio section sharing a codec with this session.
    public SetDescriptionResultEnum SetRemoteDescription(SdpType type, SDP sdp)
    {
        if (sdp.AudioSections.Count == 0) return SetDescriptionResultEnum.NoRemoteMedia;
        var audio = sdp.AudioSections[0];
        var local = LocalFormats();
        // The remote order is its preference.
        var chosen = audio.FormatIds.Select(audio.Format)
            .FirstOrDefault(format => format is { } f && local.Any(l => l.Codec == f.Codec));
        if (chosen is not { } format) return SetDescriptionResultEnum.AudioIncompatible;
        AudioStream.NegotiatedFormat = new SDPMediaFormat(format);
        AudioStream.NegotiatedRtpEventPayloadID = audio.FormatIds.FirstOrDefault(audio.IsTelephoneEvent);
        _remote = sdp;
        return SetDescriptionResultEnum.OK;
    }

    public void SetMediaStreamStatus(SDPMediaTypesEnum mediaType, MediaStreamStatusEnum status) => _audioStatus = status;

    /// One audio section: the negotiated formats once a remote description is set, else all local
    /// ones. The direction is the one set, or else the answer to the remote offer.
    public SDP CreateAnswer(IPAddress? connectionAddress)
    {
        var formats = _remote is null ? LocalFormats() : [AudioStream.NegotiatedFormat.ToAudioFormat()];
        var eventId = _remote is null ? LocalEventPayloadId : AudioStream.NegotiatedRtpEventPayloadID;
        var remoteStatus = _remote?.GetMediaStreamStatus(SDPMediaTypesEnum.audio, 0);
        var section = new SDP.AudioSection
        {
            Port = NominalPort,
            Status = _audioStatus ?? (remoteStatus is { } remote
                ? MediaStreamStatusType.GetAnswerMediaStreamStatus(remote, MediaStreamStatusEnum.SendRecv)
                : MediaStreamStatusEnum.SendRecv),
        };
        foreach (var format in formats)
        {
            section.FormatIds.Add(format.FormatID);
            section.RtpMaps[format.FormatID] = $"{format.Codec}/{format.ClockRate}" + (format.Codec == AudioCodecsEnum.OPUS ? "/2" : "");
        }
        if (eventId != 0)
        {
            section.FormatIds.Add(eventId);
            section.RtpMaps[eventId] = SDP.TelephoneEvent + "/8000";
        }
        // Loopback stands in for a local address, since no socket was bound.
        var sdp = new SDP { Address = (connectionAddress ?? IPAddress.Loopback).ToString() };
        sdp.AudioSections.Add(section);
        return sdp;
    }

    private IReadOnlyList<AudioFormat> LocalFormats() =>
        _endpoints.AudioSource?.GetAudioSourceFormats() is { Count: > 0 } formats ? formats : DefaultFormats;
}

public sealed class AudioEncoder
{
    public AudioEncoder() : this(false, false) { }

    // The flags would add codecs beyond G.711; this stand-in decodes only G.711, so they add nothing.
    public AudioEncoder(bool includeLinearFormats, bool includeOpus) { }

    internal IReadOnlyList<AudioFormat> SupportedFormats { get; } = [new(AudioCodecsEnum.PCMU, 0), new(AudioCodecsEnum.PCMA, 8)];

    /// 16-bit PCM for G.711 mu-law and A-law; an empty array for any other codec.
    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => format.Codec switch
    {
        AudioCodecsEnum.PCMU => Array.ConvertAll(encodedSample, MuLawToLinear),
        AudioCodecsEnum.PCMA => Array.ConvertAll(encodedSample, ALawToLinear),
        _ => [],
    };

    // G.711 mu-law: the byte is stored inverted; 3 exponent bits shift a biased 4-bit mantissa.
    private static short MuLawToLinear(byte value)
    {
        var inverted = ~value & 0xff;
        var magnitude = (((inverted & 0x0f) << 3) + 0x84) << ((inverted >> 4) & 0x07);
        return (short)((inverted & 0x80) != 0 ? 0x84 - magnitude : magnitude - 0x84);
    }

    // G.711 A-law: even bits are inverted; segment 0 is linear, higher segments double each step.
    private static short ALawToLinear(byte value)
    {
        var toggled = value ^ 0x55;
        var segment = (toggled >> 4) & 0x07;
        var magnitude = ((toggled & 0x0f) << 4) + (segment == 0 ? 8 : 0x108);
        if (segment > 1) magnitude <<= segment - 1;
        // Unlike mu-law, a set sign bit means positive.
        return (short)((toggled & 0x80) != 0 ? magnitude : -magnitude);
    }
}
