using System.Globalization;
using System.IO;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Appends one line an event to a log in the user's local application data folder. Logging never
/// throws: a line that cannot be written is dropped.
/// </summary>
internal static class ClientDiagnosticLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveTix", "client.log");

    public static void Write(string eventName, string? detail = null)
    {
        try
        {
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:O} {eventName}{(detail is null ? "" : " " + detail)}{Environment.NewLine}");
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The type and message only, never the stack, so no path or secret from it reaches the log.
    /// </summary>
    public static string ExceptionSummary(Exception exception) =>
        $"type={exception.GetType().Name};message={exception.Message.ReplaceLineEndings(" ")}";
}
