/*
 * Checks the browser's redirect back to the desktop app's local listener and pulls the
 * authorization code out of it. Parse first accepts only an absolute http URI on a loopback host
 * with an explicit non-default port and the exact path "/callback". It then decodes the query and
 * requires state and session_id to match the expected values byte for byte, and code to be
 * non-blank. Any failed check throws the same DESKTOP_AUTH_CALLBACK_INVALID error.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorveTix.Core.Authentication;

public static class DesktopAuthCallbackParser
{
    public static DesktopAuthCallback Parse(Uri callbackUri, string expectedState, string expectedSessionId)
    {
        if (!callbackUri.IsAbsoluteUri || !string.Equals(callbackUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || !callbackUri.IsLoopback || callbackUri.IsDefaultPort || callbackUri.AbsolutePath != "/callback")
            throw new DesktopAuthException("DESKTOP_AUTH_CALLBACK_INVALID");
        var values = ParseQuery(callbackUri.Query);
        if (!values.TryGetValue("state", out var state) || !FixedEquals(state, expectedState) || !values.TryGetValue("session_id", out var sessionId) || !FixedEquals(sessionId, expectedSessionId) || !values.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code))
            throw new DesktopAuthException("DESKTOP_AUTH_CALLBACK_INVALID");
        return new DesktopAuthCallback(code);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Decoding follows form rules: '+' turns into a space before unescaping, so "%2B" still
        // comes out as '+'. A pair with no '=' gets an empty value, and a repeated key keeps its
        // last value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
            var value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
            result[key] = value;
        }
        return result;
    }

    private static bool FixedEquals(string left, string right)
    {
        var l = Encoding.UTF8.GetBytes(left);
        var r = Encoding.UTF8.GetBytes(right);
        // Byte arrays of different UTF-8 lengths return false straight away. Equal-length arrays
        // are compared in time that does not depend on where they differ.
        return l.Length == r.Length && CryptographicOperations.FixedTimeEquals(l, r);
    }
}
