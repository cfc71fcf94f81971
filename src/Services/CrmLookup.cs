/*
 * Builds an HTTPS URI by inserting an escaped phone number into a template, returning null when
 * either input is blank or a check fails.
 */
using System;

namespace Garbenia.Services;

internal static class CrmLookup
{
    public static Uri? Build(string? template, string number)
    {
        if (string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(number) ||
            !Uri.TryCreate(template, UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps || baseUri.UserInfo.Length > 0)
            return null;
        string encoded = Uri.EscapeDataString(number);
        bool hasPlaceholder = template.Contains("{phone}", StringComparison.Ordinal);
        string candidate = hasPlaceholder ? template.Replace("{phone}", encoded, StringComparison.Ordinal) : template + encoded;
        // The result must keep the template's scheme, empty user info, host and port.
        return Uri.TryCreate(candidate, UriKind.Absolute, out var resolved)
            && resolved.Scheme == Uri.UriSchemeHttps
            && resolved.UserInfo.Length == 0
            && resolved.Port == baseUri.Port
            && resolved.IdnHost.Equals(baseUri.IdnHost, StringComparison.OrdinalIgnoreCase) ? resolved : null;
    }
}
