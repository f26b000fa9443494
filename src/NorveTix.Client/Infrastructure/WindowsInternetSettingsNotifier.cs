/*
 * Tells WinINet that the per-user Internet settings changed and then asks it to reload them.
 */
using System.Runtime.InteropServices;

namespace NorveTix.Client.Infrastructure;

internal sealed class WindowsInternetSettingsNotifier : IWindowsInternetSettingsNotifier
{
    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;

    public void NotifyChanged()
    {
        // Settings-changed is sent before refresh; neither Boolean result is checked.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
}
