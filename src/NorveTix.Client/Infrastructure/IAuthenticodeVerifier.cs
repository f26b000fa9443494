namespace NorveTix.Client.Infrastructure;

public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Checks the Authenticode signature of the file at filePath.
    /// </summary>
    AuthenticodeVerificationResult Verify(string filePath);
}

/// <summary>
/// IsTrusted is the WinVerifyTrust verdict; SignerSubject is the signing certificate's subject,
/// which the caller matches against the expected publisher.
/// </summary>
public sealed record AuthenticodeVerificationResult(bool IsTrusted, string? SignerSubject, string? Error);
