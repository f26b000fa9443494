using System.IO;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The broker keeps this state file only while protection is active, so one found at start was
/// left by a crash.
/// </summary>
internal sealed class DnsOrphanStateProbe : IDnsOrphanStateProbe
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveTix", "dns-protection-state.json");

    public bool Exists() => File.Exists(StatePath);
}
