// Stand-in for the SIPSorcery packages (not served here): only what Garbenia calls; no SIP network, no audio device.
// This file holds the plain text forms: URIs, user fields, Replaces values and escaping.
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPSchemesEnum { sip, tel }

/// Ordered name/value pairs, such as URI parameters (';') or URI headers ('&').
public sealed class SIPParameters
{
    private readonly char _separator;
    private readonly List<KeyValuePair<string, string?>> _items = [];

    public SIPParameters(string? text, char separator)
    {
        _separator = separator;
        if (string.IsNullOrWhiteSpace(text)) return;
        foreach (var part in text.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = part.IndexOf('=');
            _items.Add(equals < 0 ? new(part, null) : new(part[..equals].Trim(), part[(equals + 1)..].Trim()));
        }
    }

    /// Replaces an existing value of the same name (names are case-insensitive), else appends.
    public void Set(string name, string? value)
    {
        var index = _items.FindIndex(item => item.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) _items.Add(new(name, value));
        else _items[index] = new(name, value);
    }

    internal string? Get(string name) =>
        _items.FirstOrDefault(item => item.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    internal int Count => _items.Count;

    internal SIPParameters Copy()
    {
        var copy = new SIPParameters(null, _separator);
        copy._items.AddRange(_items);
        return copy;
    }

    public override string ToString() =>
        string.Join(_separator, _items.Select(item => item.Value is null ? item.Key : $"{item.Key}={item.Value}"));
}

public static class SIPEscape
{
    // Characters that may stand unescaped in a URI parameter or header value.
    private const string Unreserved = "-_.!~*'()[]/:+$";

    /// Percent-escapes (UTF-8, upper-case hex) every character that could end or split the value.
    public static string SIPURIParameterEscape(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var c = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || Unreserved.Contains(c))) builder.Append(c);
            else builder.Append('%').Append(b.ToString("X2"));
        }
        return builder.ToString();
    }
}

/// A URI written as scheme:user@host:port;params?headers.
public sealed class SIPURI
{
    private readonly SIPParameters _parameters;

    private SIPURI(SIPSchemesEnum scheme, string? user, string host, SIPParameters parameters, SIPParameters headers)
    {
        Scheme = scheme; User = user; Host = host; _parameters = parameters; Headers = headers;
    }

    public SIPSchemesEnum Scheme { get; set; }
    /// Kept as written, escapes included.
    public string? User { get; set; }
    /// The host as written, with its ":port" if any. A tel URI holds its number here.
    public string Host { get; set; }
    public SIPParameters Headers { get; set; }

    /// Accepts a URI wrapped in angle brackets, and a missing scheme (taken as sip).
    public static SIPURI ParseSIPURIRelaxed(string text)
    {
        var value = text.Trim();
        if (value.StartsWith('<') && value.EndsWith('>')) value = value[1..^1].Trim();
        var scheme = SIPSchemesEnum.sip;
        var colon = value.IndexOf(':');
        if (colon > 0 && Enum.GetNames<SIPSchemesEnum>().FirstOrDefault(name =>
                name.Equals(value[..colon], StringComparison.OrdinalIgnoreCase)) is { } prefix)
        {
            scheme = Enum.Parse<SIPSchemesEnum>(prefix);
            value = value[(colon + 1)..];
        }
        var question = value.IndexOf('?');
        var headers = question < 0 ? null : value[(question + 1)..];
        if (question >= 0) value = value[..question];
        // The first '@' ends the user part, which may itself contain ';'.
        var at = value.IndexOf('@');
        var user = at > 0 ? value[..at] : null;
        var rest = value[(at + 1)..];
        var semicolon = rest.IndexOf(';');
        var host = (semicolon < 0 ? rest : rest[..semicolon]).Trim();
        if (host.Length == 0) throw new FormatException($"No host in SIP URI '{text}'.");
        return new SIPURI(scheme, user, host, new SIPParameters(semicolon < 0 ? null : rest[(semicolon + 1)..], ';'),
            new SIPParameters(headers, '&'));
    }

    public SIPURI CopyOf() => new(Scheme, User, Host, _parameters.Copy(), Headers.Copy());

    public override string ToString()
    {
        var text = new StringBuilder().Append(Scheme).Append(':');
        if (!string.IsNullOrEmpty(User)) text.Append(User).Append('@');
        text.Append(Host);
        if (_parameters.Count > 0) text.Append(';').Append(_parameters);
        if (Headers.Count > 0) text.Append('?').Append(Headers);
        return text.ToString();
    }
}

/// A name-addr such as: "Alice" <sip:alice@example.com>;tag=1
public sealed class SIPUserField(string? name, SIPURI uri, string? parameters)
{
    private readonly string? _parameters = string.IsNullOrWhiteSpace(parameters) ? null : parameters;

    /// The display name without its surrounding quotes; backslash escapes are kept as written.
    public string? Name { get; set; } = name;
    public SIPURI URI { get; set; } = uri;

    public static SIPUserField ParseSIPUserField(string text)
    {
        var value = text.Trim();
        string? name = null;
        if (value.StartsWith('"'))
        {
            var end = ClosingQuote(value);
            if (end < 0) throw new FormatException($"Unclosed quote in SIP user field '{text}'.");
            name = value[1..end];
            value = value[(end + 1)..].TrimStart();
        }
        SIPURI uri;
        string? parameters;
        var open = value.IndexOf('<');
        if (open >= 0)
        {
            var close = value.IndexOf('>', open);
            if (close < 0) throw new FormatException($"Unclosed '<' in SIP user field '{text}'.");
            if (name is null && open > 0) name = value[..open].Trim();
            uri = SIPURI.ParseSIPURIRelaxed(value[(open + 1)..close]);
            parameters = value[(close + 1)..].Trim().TrimStart(';');
        }
        else
        {
            // Without angle brackets, anything after ';' belongs to the field, not the URI.
            var semicolon = value.IndexOf(';');
            uri = SIPURI.ParseSIPURIRelaxed(semicolon < 0 ? value : value[..semicolon]);
            parameters = semicolon < 0 ? null : value[(semicolon + 1)..];
        }
        return new SIPUserField(string.IsNullOrWhiteSpace(name) ? null : name, uri, parameters);
    }

    private static int ClosingQuote(string value)
    {
        for (var index = 1; index < value.Length; index++)
        {
            if (value[index] == '\\') index++;
            else if (value[index] == '"') return index;
        }
        return -1;
    }

    internal SIPUserField Copy() => new(Name, URI.CopyOf(), _parameters);

    public override string ToString() =>
        (string.IsNullOrEmpty(Name) ? "" : $"\"{Name}\" ") + $"<{URI}>" + (_parameters is null ? "" : ";" + _parameters);
}

/// A Replaces header value: callid;to-tag=x;from-tag=y.
public sealed class SIPReplacesParameter
{
    private SIPReplacesParameter(string callId, string toTag, string fromTag)
    {
        CallID = callId; ToTag = toTag; FromTag = fromTag;
    }

    public string CallID { get; }
    public string ToTag { get; }
    public string FromTag { get; }

    /// Null when the call-id or either tag is missing.
    public static SIPReplacesParameter? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var semicolon = text.IndexOf(';');
        if (semicolon < 0) return null;
        var callId = text[..semicolon].Trim();
        var parameters = new SIPParameters(text[(semicolon + 1)..], ';');
        var toTag = parameters.Get("to-tag");
        var fromTag = parameters.Get("from-tag");
        return callId.Length == 0 || string.IsNullOrEmpty(toTag) || string.IsNullOrEmpty(fromTag)
            ? null : new SIPReplacesParameter(callId, toTag, fromTag);
    }
}
