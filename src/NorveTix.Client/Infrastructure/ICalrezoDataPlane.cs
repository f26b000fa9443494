using NorveTix.Core.Models;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The local proxies that carry traffic through the node's tunnel.
/// </summary>
public interface ICalrezoDataPlane
{
    /// <summary>
    /// Starts the local SOCKS5 and HTTP proxies on loopback for the node the material names.
    /// </summary>
    Task<DataPlaneEndpoints> StartAsync(CalrezoConnectionMaterial material, CancellationToken cancellationToken);

    /// <summary>
    /// Keeps the listeners and their ports; new connections go to the node of the new material.
    /// </summary>
    Task SwitchAsync(CalrezoConnectionMaterial material, CancellationToken cancellationToken);

    /// <summary>
    /// Closes the listeners and every open tunnel.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);
}

public sealed record DataPlaneEndpoints(string Host, int SocksPort, int HttpPort);
