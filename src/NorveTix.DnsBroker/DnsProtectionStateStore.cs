/*
 * Keeps one DnsProtectionState as a JSON file at the given path. Writing and reading use the
 * protocol's shared JSON options, so both agree on names and shapes. A save replaces the whole
 * file, and a missing file loads as null.
 */
using System.Text.Json;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

internal sealed class DnsProtectionStateStore(string path) : IDnsProtectionStateStore
{
    public async Task SaveAsync(DnsProtectionState state, CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written aside and moved into place, so a crash never leaves a half-written state.
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(state, DnsProtectionProtocol.JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<DnsProtectionState?> LoadAsync(CancellationToken cancellationToken) {
        // No file means there is nothing to recover; a file with malformed content throws
        // JsonException instead.
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<DnsProtectionState>(stream, DnsProtectionProtocol.JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(CancellationToken cancellationToken) {
        File.Delete(path);
        return Task.CompletedTask;
    }
}
