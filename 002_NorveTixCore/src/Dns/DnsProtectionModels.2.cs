using System.Net;

namespace NorveTix.Core.Dns;

public enum DnsProtectionCommand { Activate, RenewLease, PauseForSwitch, UpdateUpstream, Deactivate, Recover, Shutdown, Status }
public enum DnsProtectionFailureStage { RelayBind, UpstreamProbe, InterfaceCapture, StateSave, DnsApply, DnsFlush, Restore }
/// <summary>
/// Values are the DNS wire type codes, so the enum can be cast to the ushort in a question
/// directly.
/// </summary>
public enum DnsRecordType : ushort { A = 1, Aaaa = 28 }
public enum DnsResolutionPath { RemoteDnsOverSocks, DohOverSocks, PinnedFallback, ServFail }
/// <summary>
/// Values match the DNS RCODE field; only success and server failure are produced.
/// </summary>
public enum DnsResponseCode : byte { NoError = 0, ServerFailure = 2 }

public static class DnsProtectionProtocol
{
    /// <summary>
    /// The version suffix is part of the pipe name, so both ends must change it together.
    /// </summary>
    public const string PipeName = "NorveTix.DnsProtection.v1";
    /// <summary>
    /// Messages larger than 8 KiB on the pipe are outside the protocol limit.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024;
}

public interface IDnsProtectionStateStore
{
    Task SaveAsync(DnsProtectionState state, CancellationToken cancellationToken);
    Task<DnsProtectionState?> LoadAsync(CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}

public interface IDnsInterfaceManager
{
    /// <summary>
    /// The returned snapshots are the input for both ApplyLoopbackAsync and RestoreAsync, so
    /// restore puts back exactly what was captured.
    /// </summary>
    Task<IReadOnlyList<DnsInterfaceSnapshot>> CaptureEligibleAsync(CancellationToken cancellationToken);
    Task ApplyLoopbackAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken);
    Task RestoreAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken);
    Task FlushResolverCacheAsync(CancellationToken cancellationToken);
}
