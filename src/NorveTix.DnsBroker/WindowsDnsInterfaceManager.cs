/*
 * Finds the interfaces that are up and are neither loopback nor tunnel, and records for each
 * family whether its name servers were static and which they were. It then points those interfaces
 * at the loopback resolver and later writes the records back. Reading uses NetworkInterface and
 * the registry; every change runs netsh, and the cache flush runs ipconfig, each awaited in turn.
 * A tool that cannot start or exits non-zero throws IOException, which stops the loop and leaves
 * the interfaces handled before it already changed.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

/// <summary>
/// Reads interfaces and their static name servers, and changes them with netsh and ipconfig.
/// </summary>
internal sealed class WindowsDnsInterfaceManager : IDnsInterfaceManager
{
    public Task<IReadOnlyList<DnsInterfaceSnapshot>> CaptureEligibleAsync(CancellationToken cancellationToken) {
        var snapshots = new List<DnsInterfaceSnapshot>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var properties = adapter.GetIPProperties();
            // Only a family that has a unicast address is changed later, so an IPv4-only adapter
            // keeps its IPv6 settings.
            var families = properties.UnicastAddresses.Select(unicast => unicast.Address.AddressFamily).ToList();
            // The registry's static list and the adapter's live DNS addresses both go to
            // DnsNameServerList. A null result for a family is stored as not static, with an empty
            // list.
            var v4 = DnsNameServerList.CaptureStaticServers(ReadStaticServers(adapter.Id, "Tcpip"), properties.DnsAddresses).V4Servers;
            var v6 = DnsNameServerList.CaptureStaticServers(ReadStaticServers(adapter.Id, "Tcpip6"), properties.DnsAddresses).V6Servers;
            snapshots.Add(new DnsInterfaceSnapshot(adapter.Id, adapter.Name, v4 ?? "", v6 ?? "", v4 is not null, v6 is not null,
                families.Contains(AddressFamily.InterNetwork), families.Contains(AddressFamily.InterNetworkV6)));
        }
        return Task.FromResult<IReadOnlyList<DnsInterfaceSnapshot>>(snapshots);
    }

    public async Task ApplyLoopbackAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) {
        foreach (var snapshot in snapshots) {
            // register=none keeps the loopback address out of dynamic DNS registration, and
            // validate=no skips netsh's check of the server.
            if (snapshot.HasIpv4) await SetAsync("ipv4", snapshot.Name, "127.0.0.1", "none", cancellationToken).ConfigureAwait(false);
            if (snapshot.HasIpv6) await SetAsync("ipv6", snapshot.Name, "::1", "none", cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RestoreAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) {
        foreach (var snapshot in snapshots) {
            if (snapshot.HasIpv4) await RestoreAsync("ipv4", snapshot.Name, snapshot.Ipv4Static, snapshot.Ipv4NameServer, cancellationToken).ConfigureAwait(false);
            if (snapshot.HasIpv6) await RestoreAsync("ipv6", snapshot.Name, snapshot.Ipv6Static, snapshot.Ipv6NameServer, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task FlushResolverCacheAsync(CancellationToken cancellationToken) => RunAsync("ipconfig", "/flushdns", cancellationToken);

    private static async Task RestoreAsync(string family, string name, bool isStatic, string servers, CancellationToken cancellationToken) {
        if (!isStatic) {
            await RunAsync("netsh", $"interface {family} set dnsservers name=\"{name}\" source=dhcp", cancellationToken).ConfigureAwait(false);
            return;
        }
        var list = servers.Split(',', StringSplitOptions.RemoveEmptyEntries);
        await SetAsync(family, name, list[0], "primary", cancellationToken).ConfigureAwait(false);
        for (int index = 1; index < list.Length; index++) {
            await RunAsync("netsh", $"interface {family} add dnsservers name=\"{name}\" address={list[index]} index={index + 1} validate=no", cancellationToken).ConfigureAwait(false);
        }
    }

    private static Task SetAsync(string family, string name, string address, string register, CancellationToken cancellationToken) =>
        RunAsync("netsh", $"interface {family} set dnsservers name=\"{name}\" source=static address={address} register={register} validate=no", cancellationToken);

    /// <summary>
    /// The tool's output goes to the broker's own console.
    /// </summary>
    private static async Task RunAsync(string tool, string arguments, CancellationToken cancellationToken) {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new IOException(tool + " did not start");
        // Cancelling only ends this wait; the tool itself keeps running.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0) throw new IOException($"{tool} {arguments} exited with {process.ExitCode}");
    }

    /// <summary>
    /// The NameServer value of the interface's key under the service (Tcpip or Tcpip6); none off Windows.
    /// </summary>
    private static IEnumerable<string> ReadStaticServers(string interfaceId, string service) {
        // Because this is an iterator, the registry is read only when DnsNameServerList enumerates
        // the result, and it yields at most one value.
        if (!OperatingSystem.IsWindows()) yield break;
        // On Windows, adapter.Id is the interface GUID used in these key names.
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}\Parameters\Interfaces\{interfaceId}");
        if (DnsNameServerList.FromRegistryValue(key?.GetValue("NameServer")) is { } servers) yield return servers;
    }
}
