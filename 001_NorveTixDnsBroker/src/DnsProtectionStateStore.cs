using System.Text.Json;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

internal sealed class DnsProtectionStateStore(string path) : IDnsProtectionStateStore
{
    /// <summary>
    /// The client looks for leftovers at this same path.
    /// </summary>
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveTix", "dns-protection-state.json");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task SaveAsync(DnsProtectionState state, CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written aside and moved into place, so a crash never leaves a half-written state.
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(state, Json), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<DnsProtectionState?> LoadAsync(CancellationToken cancellationToken) {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<DnsProtectionState>(stream, Json, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(CancellationToken cancellationToken) {
        File.Delete(path);
        return Task.CompletedTask;
    }
}
