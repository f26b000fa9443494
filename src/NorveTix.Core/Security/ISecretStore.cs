/*
 * Saves, reads and clears one stored username and password pair; reading returns a nullable pair.
 */
namespace NorveTix.Core.Security;

public interface ISecretStore
{
    Task SaveCredentialsAsync(string username, string password, CancellationToken cancellationToken);

    Task<(string Username, string Password)?> ReadCredentialsAsync(CancellationToken cancellationToken);

    Task ClearCredentialsAsync(CancellationToken cancellationToken);
}
