// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds SIPSorceryMedia.Windows: an audio end point with no device behind it.
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public sealed class WindowsAudioEndPoint : IAudioSource, IAudioSink
{
    private readonly AudioEncoder _encoder;
    private Func<AudioFormat, bool> _filter = _ => true;

    // No device is opened, so the device choices and disable flags have nothing to act on.
    public WindowsAudioEndPoint(AudioEncoder audioEncoder, int audioOutDeviceIndex, int audioInDeviceIndex,
        bool disableSource, bool disableSink) => _encoder = audioEncoder;

    // No device is opened, so pausing, resuming and closing have nothing to act on.
    public void Pause() { }
    public void Resume() { }
    public void Close() { }

    /// Limits the formats offered to those the filter accepts.
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _filter = filter;

    public List<AudioFormat> GetAudioSourceFormats() => _encoder.SupportedFormats.Where(_filter).ToList();
}
