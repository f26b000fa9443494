using System.Globalization;

namespace NorveTix.Core.Diagnostics;

/// <summary>
/// Appends one timestamped line an event to a log file. Logging never throws: a line that cannot
/// be written is dropped.
/// </summary>
public static class EventLogFile
{
    private static readonly object Sync = new();

    public static void Append(string path, string eventName, string? detail)
    {
        try
        {
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:O} {eventName}{(detail is null ? "" : " " + detail)}{Environment.NewLine}");
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
