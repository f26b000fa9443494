using System.Diagnostics;

namespace NorveTix.Client.Infrastructure;

internal sealed class ElevatedProcessStarter : IElevatedProcessStarter
{
    /// <summary>
    /// Through the shell with the "runas" verb, so Windows asks for elevation (UAC).
    /// </summary>
    public void Start(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = true;
        startInfo.Verb = "runas";
        Process.Start(startInfo)?.Dispose();
    }
}
