using System.IO;

namespace NorveTix.Client.Infrastructure;

internal static class DnsProtectionClientFactory
{
    /// <summary>
    /// The pipe client when the broker stands beside the client; without it DNS is left alone.
    /// </summary>
    public static IDnsProtectionClient CreateForInstalledApp()
    {
        var brokerPath = Path.Combine(AppContext.BaseDirectory, "NorveTix.DnsBroker.exe");
        if (File.Exists(brokerPath))
            return new DnsProtectionPipeClient(new DnsBrokerLauncher(new ElevatedProcessStarter(), brokerPath), new DnsOrphanStateProbe());
        ClientDiagnosticLog.Write("dns-protection.broker-missing");
        return new NoopDnsProtectionClient();
    }
}
