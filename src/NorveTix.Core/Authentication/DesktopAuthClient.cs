/*
 * Runs the server side of the desktop sign-in in two steps. CreateSessionAsync posts the PKCE
 * challenge and redirect URI to each distinct HTTPS service base in turn, and the first reply that
 * parses becomes a DesktopAuthSessionInfo. That session keeps the base that answered.
 * ExchangeAsync later posts the code and verifier to that same base, with no fallback. Both steps
 * require a JSON envelope with errcode "0" and an object "data", and a failed check throws
 * DesktopAuthException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorveTix.Core.Control;
using NorveTix.Core.Models;

namespace NorveTix.Core.Authentication;

public interface IDesktopAuthClient
{
    Task<DesktopAuthSessionInfo> CreateSessionAsync(Uri redirectUri, string codeChallenge, string locale, string clientVersion, CancellationToken cancellationToken);
    Task<CalrezoSession> ExchangeAsync(DesktopAuthSessionInfo session, string authorizationCode, string codeVerifier, Uri controlApiBaseUri, CancellationToken cancellationToken);
}

public sealed class DesktopAuthClient(HttpClient httpClient, IReadOnlyList<Uri>? serviceBases = null) : IDesktopAuthClient
{
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// A null or empty list falls back to ControlClient.DefaultUpgradeApiBases.
    /// </summary>
    private readonly IReadOnlyList<Uri> _serviceBases = serviceBases is { Count: > 0 } ? serviceBases : ControlClient.DefaultUpgradeApiBases;

    public async Task<DesktopAuthSessionInfo> CreateSessionAsync(Uri redirectUri, string codeChallenge, string locale, string clientVersion, CancellationToken cancellationToken)
    {
        var failures = new List<Exception>();
        foreach (var serviceBase in _serviceBases.DistinctBy(uri => uri.AbsoluteUri.TrimEnd('/')))
        {
            try
            {
                RequireHttps(serviceBase);
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["redirect_uri"] = redirectUri.AbsoluteUri,
                    ["code_challenge"] = codeChallenge,
                    ["locale"] = locale,
                    ["client_version"] = clientVersion,
                });
                using var response = await _httpClient.PostAsync(BuildUri(serviceBase, "api/client/desktop-auth/sessions"), content, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return ParseCreatedSession(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), serviceBase);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { failures.Add(ex); }
        }
        // The plain UNAVAILABLE message appears only when no base was tried at all. Otherwise the
        // last recorded failure becomes the inner exception.
        throw new DesktopAuthException(failures.Count == 0 ? "DESKTOP_AUTH_UNAVAILABLE" : "DESKTOP_AUTH_UNAVAILABLE_AFTER_FALLBACK", failures.LastOrDefault());
    }

    public async Task<CalrezoSession> ExchangeAsync(DesktopAuthSessionInfo session, string authorizationCode, string codeVerifier, Uri controlApiBaseUri, CancellationToken cancellationToken)
    {
        // Because the server issued the session, the exchange is sent to the base stored in it.
        RequireHttps(session.ServiceBaseUri);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["session_id"] = session.SessionId,
            ["code"] = authorizationCode,
            ["code_verifier"] = codeVerifier,
        });
        using var response = await _httpClient.PostAsync(BuildUri(session.ServiceBaseUri, "api/client/desktop-auth/token"), content, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The same JSON is parsed twice: once here to take data.email, and again in
        // ControlPlaneParser.ParseLogin, which receives that email.
        var email = ReadSuccessString(json, "email");
        return ControlPlaneParser.ParseLogin(json, email, controlApiBaseUri);
    }

    private static DesktopAuthSessionInfo ParseCreatedSession(string json, Uri serviceBase)
    {
        using var document = JsonDocument.Parse(json);
        var data = RequireSuccessData(document.RootElement);
        var sessionId = RequiredString(data, "session_id");
        var state = RequiredString(data, "state");
        // authorization_url must be an absolute https URL, so an http or relative value raises
        // DESKTOP_AUTH_URL_INVALID.
        if (!Uri.TryCreate(RequiredString(data, "authorization_url"), UriKind.Absolute, out var authorizationUri) || !string.Equals(authorizationUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new DesktopAuthException("DESKTOP_AUTH_URL_INVALID");
        // expires_in must be a JSON integer from 1 to 600 seconds. 300 passes, while 0, 900 and
        // 300.5 all throw.
        if (!data.TryGetProperty("expires_in", out var expiresElement) || !expiresElement.TryGetInt64(out var expiresIn) || expiresIn is <= 0 or > 600)
            throw new DesktopAuthException("DESKTOP_AUTH_EXPIRY_INVALID");
        return new DesktopAuthSessionInfo(serviceBase, sessionId, state, authorizationUri, expiresIn);
    }

    private static string ReadSuccessString(string json, string name)
    {
        using var document = JsonDocument.Parse(json);
        return RequiredString(RequireSuccessData(document.RootElement), name);
    }

    private static JsonElement RequireSuccessData(JsonElement root)
    {
        // Comparing ToString() lets both the number 0 and the string "0" pass, but "0.0" or
        // 00-style text would fail.
        if (!root.TryGetProperty("errcode", out var code) || !string.Equals(code.ToString(), "0", StringComparison.Ordinal) || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            throw new DesktopAuthException("DESKTOP_AUTH_API_FAILURE");
        return data;
    }

    private static string RequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new DesktopAuthException("DESKTOP_AUTH_MISSING_" + name.ToUpperInvariant());
        return value.GetString()!;
    }

    private static void RequireHttps(Uri uri)
    {
        if (!uri.IsAbsoluteUri || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new DesktopAuthException("DESKTOP_AUTH_SERVICE_URL_INVALID");
    }

    private static Uri BuildUri(Uri baseUri, string path) => new(baseUri, path.TrimStart('/'));
}
