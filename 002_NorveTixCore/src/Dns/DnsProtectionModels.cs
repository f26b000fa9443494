namespace NorveTix.Core.Dns;

public sealed record DnsProtectionRequest(
    string SessionId,
    string SocksHost,
    int SocksPort,
    string RemoteDns);

/// <summary>
/// By default a snapshot assumes both address families exist and neither name server is static.
/// </summary>
public sealed record DnsInterfaceSnapshot(
    string InterfaceId,
    string Name,
    string Ipv4NameServer,
    string Ipv6NameServer,
    bool Ipv4Static = false,
    bool Ipv6Static = false,
    bool HasIpv4 = true,
    bool HasIpv6 = true);

public sealed record DnsProtectionState(
    string SessionId,
    DateTimeOffset ActivatedAt,
    IReadOnlyList<DnsInterfaceSnapshot> Interfaces);

public sealed class DnsProtectionException : Exception
{
    public DnsProtectionFailureStage Stage { get; }

    /// <summary>
    /// Stable codes for callers to match on; any stage without its own arm, including an undefined
    /// enum value, yields "dns_protection_failed".
    /// </summary>
    public string ErrorCode => Stage switch
    {
        DnsProtectionFailureStage.RelayBind => "relay_bind_failed",
        DnsProtectionFailureStage.UpstreamProbe => "upstream_probe_failed",
        DnsProtectionFailureStage.InterfaceCapture => "interface_capture_failed",
        DnsProtectionFailureStage.StateSave => "state_save_failed",
        DnsProtectionFailureStage.DnsApply => "dns_apply_failed",
        DnsProtectionFailureStage.DnsFlush => "dns_flush_failed",
        DnsProtectionFailureStage.Restore => "restore_failed",
        _ => "dns_protection_failed"
    };
}
