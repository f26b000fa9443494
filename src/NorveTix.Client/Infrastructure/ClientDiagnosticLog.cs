using System.IO;
using NorveTix.Core.Diagnostics;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The client's log, in the user's local application data folder.
/// </summary>
internal static class ClientDiagnosticLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveTix", "client.log");

    public static void Write(string eventName, string? detail = null) => EventLogFile.Append(LogPath, eventName, detail);

    /// <summary>
    /// The type and message only, never the stack, so no path or secret from it reaches the log.
    /// </summary>
    public static string ExceptionSummary(Exception exception) =>
        $"type={exception.GetType().Name};message={exception.Message.ReplaceLineEndings(" ")}";
}
