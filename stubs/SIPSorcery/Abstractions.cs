// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds the SIPSorceryMedia.Abstractions types: audio formats, frames and end point roles.
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA, G722, OPUS }

/// A codec under an RTP payload type. ClockRate and ChannelCount are what the SDP announces.
public readonly record struct AudioFormat(AudioCodecsEnum Codec, int FormatID, int ClockRate = 8000, int ChannelCount = 1);

public sealed class EncodedAudioFrame(AudioFormat audioFormat, byte[] encodedAudio)
{
    public AudioFormat AudioFormat { get; } = audioFormat;
    public byte[] EncodedAudio { get; } = encodedAudio;
}

public interface IAudioSource
{
    /// The formats this source can send, in order of preference.
    List<AudioFormat> GetAudioSourceFormats();
}

/// Nothing is played in this stand-in, so a sink needs no members.
public interface IAudioSink { }
