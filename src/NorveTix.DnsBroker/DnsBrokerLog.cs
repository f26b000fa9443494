using NorveTix.Core.Diagnostics;

namespace NorveTix.DnsBroker;

/// <summary>
/// The broker's log, in the common application data folder.
/// </summary>
internal static class DnsBrokerLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveTix", "dns-broker.log");

    public static void Write(string eventName, string? detail) => EventLogFile.Append(LogPath, eventName, detail);
}
