using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using NorveTix.Core.Security;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The saved sign-in, in a file in the user's local application data that only this Windows user
/// can decrypt (DPAPI).
/// </summary>
internal sealed class DpapiSecretStore : ISecretStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveTix", "credentials.bin");

    public async Task SaveCredentialsAsync(string username, string password, CancellationToken cancellationToken)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Credentials(username, password));
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllBytesAsync(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser), cancellationToken).ConfigureAwait(false);
    }

    public async Task<(string Username, string Password)?> ReadCredentialsAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
            return null;
        var protectedBytes = await File.ReadAllBytesAsync(FilePath, cancellationToken).ConfigureAwait(false);
        var credentials = JsonSerializer.Deserialize<Credentials>(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser))!;
        return (credentials.Username, credentials.Password);
    }

    public Task ClearCredentialsAsync(CancellationToken cancellationToken)
    {
        File.Delete(FilePath);
        return Task.CompletedTask;
    }

    private sealed record Credentials(string Username, string Password);
}
