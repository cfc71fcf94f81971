// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds SIP requests, responses and their headers.
namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { INVITE, OPTIONS, UPDATE, NOTIFY, REFER }

public enum SIPResponseStatusCodesEnum
{
    Ok = 200,
    UnsupportedMediaType = 415,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    NotAcceptableHere = 488,
}

public sealed class SIPFromHeader(SIPUserField fromUserField, string? fromTag)
{
    public SIPUserField FromUserField { get; set; } = fromUserField;
    public string? FromName { get => FromUserField.Name; set => FromUserField.Name = value; }
    public SIPURI FromURI { get => FromUserField.URI; set => FromUserField.URI = value; }
    public string? FromTag { get; set; } = fromTag;
}

public sealed class SIPToHeader(SIPUserField toUserField, string? toTag)
{
    public SIPUserField ToUserField { get; set; } = toUserField;
    public string? ToTag { get; set; } = toTag;
}

public sealed class SIPContactHeader(SIPURI contactURI)
{
    public SIPURI ContactURI { get; set; } = contactURI;

    /// With no socket there is no local address to advertise, so the host is a placeholder.
    public static SIPContactHeader GetDefaultSIPContactHeader(SIPSchemesEnum scheme) =>
        new(SIPURI.ParseSIPURIRelaxed($"{scheme}:0.0.0.0:0"));
}

public sealed class SIPPassertedIdentityHeader(SIPUserField userField)
{
    public SIPUserField UserField { get; set; } = userField;
}

public sealed class SIPHeader(SIPFromHeader from, SIPToHeader to, int cseq, string callId)
{
    public SIPFromHeader From { get; set; } = from;
    public SIPToHeader To { get; set; } = to;
    public int CSeq { get; set; } = cseq;
    public string CallId { get; set; } = callId;
    public string? Replaces { get; set; }
    public string? Event { get; set; }
    public string? ContentType { get; set; }
    public int ContentLength { get; set; }
    public string? ReferTo { get; set; }
    public string? ReferredBy { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = [];
    public List<SIPPassertedIdentityHeader> PassertedIdentity { get; set; } = [];
    /// Raw WWW-Authenticate / Proxy-Authenticate challenge values.
    public List<string> AuthenticationHeaders { get; set; } = [];
    /// Headers with no property of their own, each as "Name: value".
    public List<string> UnknownHeaders { get; set; } = [];

    /// The value of the first unknown header with this name (case-insensitive), or null.
    public string? GetUnknownHeaderValue(string name)
    {
        foreach (var line in UnknownHeaders)
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }

    // Deep, so a copied request can be changed without touching the original.
    internal SIPHeader Copy() => new(new SIPFromHeader(From.FromUserField.Copy(), From.FromTag),
        new SIPToHeader(To.ToUserField.Copy(), To.ToTag), CSeq, CallId)
    {
        Replaces = Replaces, Event = Event, ContentType = ContentType, ContentLength = ContentLength,
        ReferTo = ReferTo, ReferredBy = ReferredBy,
        Contact = Contact.Select(contact => new SIPContactHeader(contact.ContactURI.CopyOf())).ToList(),
        PassertedIdentity = PassertedIdentity.Select(identity => new SIPPassertedIdentityHeader(identity.UserField.Copy())).ToList(),
        AuthenticationHeaders = [.. AuthenticationHeaders], UnknownHeaders = [.. UnknownHeaders],
    };
}

public sealed class SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
{
    public SIPMethodsEnum Method { get; set; } = method;
    public SIPURI URI { get; set; } = uri;
    public SIPHeader Header { get; set; } = header;
    public string? Body { get; set; }

    public SIPRequest Copy() => new(Method, URI.CopyOf(), Header.Copy()) { Body = Body };

    /// A copy with the next CSeq. No digest is computed: with no network nothing would carry it.
    public SIPRequest DuplicateAndAuthenticate(List<string> authenticationHeaders, string username, string password)
    {
        var copy = Copy();
        copy.Header.CSeq++;
        return copy;
    }
}

public sealed class SIPResponse
{
    private SIPResponse(SIPResponseStatusCodesEnum status, SIPHeader header)
    {
        Status = status; Header = header;
    }

    public SIPResponseStatusCodesEnum Status { get; }
    public int StatusCode => (int)Status;
    public SIPHeader Header { get; set; }
    public string? Body { get; set; }

    /// Echoes the request's dialog identifiers (From, To, Call-ID, CSeq); the body starts empty.
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var source = request.Header;
        var header = new SIPHeader(new SIPFromHeader(source.From.FromUserField.Copy(), source.From.FromTag),
            new SIPToHeader(source.To.ToUserField.Copy(), source.To.ToTag), source.CSeq, source.CallId);
        return new SIPResponse(status, header);
    }
}
