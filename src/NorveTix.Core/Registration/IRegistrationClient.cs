/*
 * Sends an email code, and registers with a verification code, password, and terms and privacy
 * versions, each against a given API base URI.
 */
namespace NorveTix.Core.Registration;

public interface IRegistrationClient
{
    Task SendEmailCodeAsync(string email, Uri apiBaseUri, CancellationToken cancellationToken);

    Task RegisterAsync(
        string email,
        string verificationCode,
        string password,
        string termsVersion,
        string privacyVersion,
        Uri apiBaseUri,
        CancellationToken cancellationToken);
}
