namespace NorveTix.Client.Infrastructure;

public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Checks the Authenticode signature of the file at filePath.
    /// </summary>
    AuthenticodeVerificationResult Verify(string filePath);
}
