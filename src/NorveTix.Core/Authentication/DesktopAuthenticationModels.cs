/*
 * Holds the records passed between the sign-in steps and the PKCE helper that builds a random
 * verifier and its SHA-256 challenge.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorveTix.Core.Authentication;

public sealed record DesktopAuthPkcePair(string Verifier, string Challenge);
public sealed record DesktopAuthSessionInfo(Uri ServiceBaseUri, string SessionId, string State, Uri AuthorizationUri, long ExpiresInSeconds);
public sealed record DesktopAuthCallback(string Code);

public sealed class DesktopAuthException(string message, Exception? innerException = null) : Exception(message, innerException);

public static class DesktopAuthPkce
{
    public static DesktopAuthPkcePair Create()
    {
        // Base64 of 32 random bytes is 44 characters with one '=' pad, so the trimmed verifier is
        // 43 URL-safe characters.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return new DesktopAuthPkcePair(verifier, ChallengeFor(verifier));
    }

    public static string ChallengeFor(string verifier)
    {
        if (string.IsNullOrWhiteSpace(verifier)) throw new ArgumentException("PKCE verifier is required", nameof(verifier));
        // This is the S256 method: SHA-256 over the verifier's ASCII bytes, encoded as base64url,
        // which gives 43 characters for the 32-byte hash.
        return Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>
    /// Turns standard base64 into the URL-safe alphabet, swapping '+' for '-' and '/' for '_' and
    /// dropping the '=' padding.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
