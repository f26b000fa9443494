using System.Globalization;

namespace NorveTix.DnsBroker;

/// <summary>
/// Appends one line per event to a log in the common application data folder. Logging never
/// throws: a line that cannot be written is dropped.
/// </summary>
internal static class DnsBrokerLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveTix", "dns-broker.log");

    public static void Write(string eventName, string? detail) {
        try {
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:O} {eventName}{(detail is null ? "" : " " + detail)}{Environment.NewLine}");
            lock (Sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
