// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
namespace SIPSorcery.Sys;

/// The ports an RTP channel may bind within; RTPChannel takes one (Garbenia passes null).
public sealed class PortRange;
