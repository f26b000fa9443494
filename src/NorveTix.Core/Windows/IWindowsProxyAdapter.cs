/*
 * Handles the Windows proxy setting: capture it as a snapshot, point it at a local HTTP proxy,
 * restore a snapshot, or recover.
 */
namespace NorveTix.Core.Windows;

public interface IWindowsProxyAdapter
{
    Task<WindowsProxySnapshot> CaptureAsync(CancellationToken cancellationToken);

    Task ApplyLocalProxyAsync(string host, int httpPort, CancellationToken cancellationToken);

    Task RestoreAsync(WindowsProxySnapshot snapshot, CancellationToken cancellationToken);

    Task RecoverAsync(CancellationToken cancellationToken);
}
