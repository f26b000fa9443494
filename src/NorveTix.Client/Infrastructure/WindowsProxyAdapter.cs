/*
 * Reads and writes the proxy values under the current user's Internet Settings key, and notifies
 * WinINet after each write. ApplyLocalProxyAsync saves the current values as JSON in the local
 * application data folder before overwriting them. RestoreAsync writes a snapshot back and then
 * deletes that file. RecoverAsync restores from the file when an earlier run left it behind.
 * Capture feeds both CaptureAsync and the copy on disk, so both hold the same four values.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using NorveTix.Core.Windows;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Points the per-user system proxy at the local HTTP proxy. The settings found are kept on disk
/// before anything changes, so a start after a crash can put them back.
/// </summary>
internal sealed class WindowsProxyAdapter(IWindowsInternetSettingsNotifier? notifier = null) : IWindowsProxyAdapter
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// A fixed path for each user; while the file exists, the system proxy has been changed and not
    /// yet put back.
    /// </summary>
    private static readonly string SnapshotPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveTix", "proxy-snapshot.json");
    private readonly IWindowsInternetSettingsNotifier _notifier = notifier ?? new WindowsInternetSettingsNotifier();

    public Task<WindowsProxySnapshot> CaptureAsync(CancellationToken cancellationToken) => Task.FromResult(Capture());

    public async Task ApplyLocalProxyAsync(string host, int httpPort, CancellationToken cancellationToken)
    {
        // A file left by an unfinished restore holds the user's own settings, so it is kept.
        if (!File.Exists(SnapshotPath))
        {
            // The path always has a directory part, so GetDirectoryName does not return null here.
            Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath)!);
            await File.WriteAllTextAsync(SnapshotPath, JsonSerializer.Serialize(Capture()), cancellationToken).ConfigureAwait(false);
        }
        // CreateSubKey opens the key, or creates it when it is absent.
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true))
        {
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", $"{host}:{httpPort}");
            key.SetValue("ProxyOverride", "<local>");
            // With the configuration script address removed, the manual proxy set above is the
            // only proxy configuration written here; a missing value is not an error.
            key.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
        }
        _notifier.NotifyChanged();
    }

    public Task RestoreAsync(WindowsProxySnapshot snapshot, CancellationToken cancellationToken)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true))
        {
            Write(key, "ProxyEnable", snapshot.ProxyEnable);
            Write(key, "ProxyServer", snapshot.ProxyServer);
            Write(key, "ProxyOverride", snapshot.ProxyOverride);
            Write(key, "AutoConfigURL", snapshot.AutoConfigUrl);
        }
        _notifier.NotifyChanged();
        // The file is deleted only after the registry writes and the notification succeed; if
        // either throws, the file stays for the next RecoverAsync.
        File.Delete(SnapshotPath);
        return Task.CompletedTask;
    }

    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(SnapshotPath))
            return;
        var json = await File.ReadAllTextAsync(SnapshotPath, cancellationToken).ConfigureAwait(false);
        ClientDiagnosticLog.Write("proxy.recover");
        // RestoreAsync deletes the file when it succeeds, so a leftover snapshot is recovered
        // once.
        await RestoreAsync(JsonSerializer.Deserialize<WindowsProxySnapshot>(json)!, cancellationToken).ConfigureAwait(false);
    }

    private static WindowsProxySnapshot Capture()
    {
        // OpenSubKey returns null when the key is absent; every value is then captured as null,
        // which Write later turns into a deletion.
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing value, or a value that is not an int or a string as expected, is captured as
        // null.
        return new(
            key?.GetValue("ProxyEnable") as int?,
            key?.GetValue("ProxyServer") as string,
            key?.GetValue("ProxyOverride") as string,
            key?.GetValue("AutoConfigURL") as string);
    }

    /// <summary>
    /// A null value was absent when captured and is deleted.
    /// </summary>
    private static void Write(RegistryKey key, string name, object? value)
    {
        // For example, a ProxyServer captured as null is removed rather than left pointing at the
        // local proxy.
        if (value is null)
            key.DeleteValue(name, throwOnMissingValue: false);
        else
            key.SetValue(name, value);
    }
}
