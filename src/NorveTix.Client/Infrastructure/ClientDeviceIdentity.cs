using System.IO;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// A random device id made on the first start and kept in the user's local application data, so
/// the service sees the same device across starts.
/// </summary>
internal static class ClientDeviceIdentity
{
    public static string GetOrCreate()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveTix", "device-id");
        try
        {
            if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var saved))
                return saved.ToString("N");
            var created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without a writable profile the id lasts for this run only.
            ClientDiagnosticLog.Write("device-id.unsaved", ClientDiagnosticLog.ExceptionSummary(exception));
            return Guid.NewGuid().ToString("N");
        }
    }
}
