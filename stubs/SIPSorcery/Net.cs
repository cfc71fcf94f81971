// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds RTP and SDP: packets and session descriptions are really parsed; nothing is sent.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTPChannelSocketsEnum { RTP }

public class RTPChannel
{
    // No socket is opened; the arguments only say where one would be bound.
    public RTPChannel(bool createControlSocket, IPAddress? bindAddress, int bindPort, PortRange? portRange) { }

    /// Sends nothing, as there is no network, and reports success.
    public virtual SocketError Send(RTPChannelSocketsEnum socket, IPEndPoint destination, byte[] bytes) => SocketError.Success;
}

public sealed class RTPPacket
{
    private const int FixedHeaderLength = 12;

    /// Reads an RTP version 2 packet: fixed header, CSRC list, optional extension and padding.
    public RTPPacket(byte[] packet)
    {
        if (packet.Length < FixedHeaderLength || packet[0] >> 6 != 2)
            throw new ArgumentException("Not an RTP version 2 packet.", nameof(packet));
        var offset = FixedHeaderLength + 4 * (packet[0] & 0x0f);
        if ((packet[0] & 0x10) != 0)
        {
            if (packet.Length < offset + 4) throw new ArgumentException("RTP header extension is cut short.", nameof(packet));
            // The extension length counts 32-bit words after its own 4-byte header.
            offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
        }
        var end = packet.Length;
        if ((packet[0] & 0x20) != 0)
        {
            // The last byte counts the padding bytes, itself included.
            var padding = packet[^1];
            if (padding == 0) throw new ArgumentException("RTP padding count is zero.", nameof(packet));
            end -= padding;
        }
        if (offset > end) throw new ArgumentException("RTP packet is shorter than its header.", nameof(packet));
        Payload = packet[offset..end];
    }

    public byte[] Payload { get; }
}

public enum SDPMediaTypesEnum { audio }

public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

public enum SdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, NoRemoteMedia, AudioIncompatible }

public static class MediaStreamStatusType
{
    /// The answer direction per RFC 3264: send only if the remote receives, receive only if it
    /// sends, and in each case only if the local side wants to.
    public static MediaStreamStatusEnum GetAnswerMediaStreamStatus(MediaStreamStatusEnum remote, MediaStreamStatusEnum local) =>
        (Receives(remote) && Sends(local), Sends(remote) && Receives(local)) switch
        {
            (true, true) => MediaStreamStatusEnum.SendRecv,
            (true, false) => MediaStreamStatusEnum.SendOnly,
            (false, true) => MediaStreamStatusEnum.RecvOnly,
            _ => MediaStreamStatusEnum.Inactive,
        };

    private static bool Sends(MediaStreamStatusEnum status) => status is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;
    private static bool Receives(MediaStreamStatusEnum status) => status is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;

    internal static MediaStreamStatusEnum? Parse(string attribute) => attribute switch
    {
        "sendrecv" => MediaStreamStatusEnum.SendRecv,
        "sendonly" => MediaStreamStatusEnum.SendOnly,
        "recvonly" => MediaStreamStatusEnum.RecvOnly,
        "inactive" => MediaStreamStatusEnum.Inactive,
        _ => null,
    };

    internal static string Attribute(MediaStreamStatusEnum status) => status.ToString().ToLowerInvariant();
}

/// One payload format of a negotiated stream.
public sealed class SDPMediaFormat
{
    private readonly AudioFormat _format;

    internal SDPMediaFormat(AudioFormat format) => _format = format;

    public int ID => _format.FormatID;

    public AudioFormat ToAudioFormat() => _format;
}

public sealed class AudioStream
{
    internal AudioStream(SDPMediaFormat format) => NegotiatedFormat = format;

    public SDPMediaFormat NegotiatedFormat { get; internal set; }
    /// 0 until the remote side offers telephone-event.
    public int NegotiatedRtpEventPayloadID { get; internal set; }
}

/// A session description, reduced to its audio sections.
public sealed class SDP
{
    internal const string TelephoneEvent = "telephone-event";
    private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);

    internal string Address { get; set; } = IPAddress.Loopback.ToString();
    internal List<AudioSection> AudioSections { get; } = [];

    /// The m=audio sections, each with its formats, rtpmaps and direction; other media are skipped.
    public static SDP ParseSDPDescription(string body)
    {
        var sdp = new SDP();
        MediaStreamStatusEnum? sessionStatus = null;
        AudioSection? section = null;
        var inMedia = false;
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length < 2 || line[1] != '=') continue;
            var value = line[2..];
            switch (line[0])
            {
                case 'm':
                    inMedia = true;
                    var fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    section = null;
                    if (fields.Length < 3 || fields[0] != "audio") break;
                    section = new AudioSection();
                    foreach (var id in fields.Skip(3)) if (int.TryParse(id, out var format)) section.FormatIds.Add(format);
                    sdp.AudioSections.Add(section);
                    break;
                case 'a':
                    if (MediaStreamStatusType.Parse(value) is { } status)
                    {
                        if (!inMedia) sessionStatus = status;
                        else if (section is not null) section.Status = status;
                    }
                    else if (section is not null && value.StartsWith("rtpmap:", StringComparison.OrdinalIgnoreCase))
                    {
                        var map = value[7..].Split(' ', 2, StringSplitOptions.TrimEntries);
                        if (map.Length == 2 && int.TryParse(map[0], out var id)) section.RtpMaps[id] = map[1];
                    }
                    break;
            }
        }
        // A session-level direction is the default for sections without their own.
        foreach (var audio in sdp.AudioSections) audio.Status ??= sessionStatus ?? MediaStreamStatusEnum.SendRecv;
        return sdp;
    }

    public MediaStreamStatusEnum GetMediaStreamStatus(SDPMediaTypesEnum mediaType, int index) =>
        AudioSections[index].Status ?? MediaStreamStatusEnum.SendRecv;

    public override string ToString()
    {
        var family = IPAddress.TryParse(Address, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
        var text = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {_sessionId} 0 IN {family} {Address}\r\n")
            .Append("s=-\r\n")
            .Append($"c=IN {family} {Address}\r\n")
            .Append("t=0 0\r\n");
        foreach (var audio in AudioSections)
        {
            text.Append($"m=audio {audio.Port} {audio.Protocol} {string.Join(' ', audio.FormatIds)}\r\n");
            foreach (var id in audio.FormatIds)
                if (audio.RtpMaps.TryGetValue(id, out var map)) text.Append($"a=rtpmap:{id} {map}\r\n");
            text.Append($"a={MediaStreamStatusType.Attribute(audio.Status ?? MediaStreamStatusEnum.SendRecv)}\r\n");
        }
        return text.ToString();
    }

    internal sealed class AudioSection
    {
        public int Port;
        public string Protocol = "RTP/AVP";
        public List<int> FormatIds { get; } = [];
        /// Payload type to "name/clock[/channels]".
        public Dictionary<int, string> RtpMaps { get; } = [];
        public MediaStreamStatusEnum? Status;

        /// The codec of a payload type, from its rtpmap or the static assignments.
        public AudioFormat? Format(int id)
        {
            var map = RtpMaps.GetValueOrDefault(id) ?? id switch { 0 => "PCMU/8000", 8 => "PCMA/8000", 9 => "G722/8000", _ => null };
            if (map is null) return null;
            var parts = map.Split('/');
            if (!Enum.TryParse<AudioCodecsEnum>(parts[0], true, out var codec) || !Enum.IsDefined(codec)) return null;
            return new AudioFormat(codec, id, parts.Length > 1 && int.TryParse(parts[1], out var clock) ? clock : 8000,
                parts.Length > 2 && int.TryParse(parts[2], out var channels) ? channels : 1);
        }

        public bool IsTelephoneEvent(int id) =>
            RtpMaps.GetValueOrDefault(id)?.StartsWith(TelephoneEvent + "/", StringComparison.OrdinalIgnoreCase) == true;
    }
}
