/*
 * Starts a process from a caller-built ProcessStartInfo and returns no process handle.
 */
using System.Diagnostics;

namespace NorveTix.Client.Infrastructure;

internal interface IElevatedProcessStarter
{
    void Start(ProcessStartInfo startInfo);
}
