// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
namespace SIPSorcery.Sys;

/// The ports an RTP channel may bind within; RTPChannel takes one (Garbenia passes null).
public sealed class PortRange(int start, int end)
{
    public int Start { get; } = start;
    public int End { get; } = end;
}
