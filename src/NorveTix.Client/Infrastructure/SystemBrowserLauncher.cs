using System.Diagnostics;

namespace NorveTix.Client.Infrastructure;

internal sealed class SystemBrowserLauncher : ISystemBrowserLauncher
{
    /// <summary>
    /// Shell execute hands the URL to its default handler. Start may return null, and any returned
    /// handle is disposed at once, so nothing waits on the browser.
    /// </summary>
    public void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
