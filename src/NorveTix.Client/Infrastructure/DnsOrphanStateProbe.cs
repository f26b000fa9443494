using System.IO;
using NorveTix.Core.Dns;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The broker keeps this state file only while protection is active, so one found at start was
/// left by a crash.
/// </summary>
internal sealed class DnsOrphanStateProbe : IDnsOrphanStateProbe
{
    public bool Exists() => File.Exists(DnsProtectionProtocol.StateFilePath);
}
