/*
 * Defines the shared contract between a client and a broker for DNS protection. Requests and
 * responses travel as JSON lines over a named pipe. Per-interface DNS snapshots are kept in a
 * state file so they can be restored later. Failure stages map to stable error codes. Two
 * interfaces cover persisting that state and changing or restoring interface DNS settings.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorveTix.Core.Dns;

public sealed record DnsProtectionRequest(
    string SessionId,
    string SocksHost,
    int SocksPort,
    string RemoteDns);

/// <summary>
/// Construction that omits the trailing flags gets a snapshot with no static servers and both
/// address families present.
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

/// <summary>
/// This is the record persisted through IDnsProtectionStateStore; it lists the interfaces whose DNS
/// settings were captured.
/// </summary>
public sealed record DnsProtectionState(
    string SessionId,
    DateTimeOffset ActivatedAt,
    IReadOnlyList<DnsInterfaceSnapshot> Interfaces);

/// <summary>
/// One pipe message from the client: the command, the session it acts on, and the request for the
/// commands that take one.
/// </summary>
public sealed record DnsProtectionPipeRequest(
    [property: JsonConverter(typeof(JsonStringEnumConverter<DnsProtectionCommand>))] DnsProtectionCommand Command,
    string? SessionId = null,
    DnsProtectionRequest? Request = null);

public sealed record DnsProtectionCommandResponse(bool Success, bool Active, string? ErrorCode, string? Message);

public sealed record DnsResolutionResult(DnsResolutionPath Path, byte[] Payload);

public sealed class DnsProtectionException(DnsProtectionFailureStage stage, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public DnsProtectionFailureStage Stage { get; } = stage;

    /// <summary>
    /// Each stage maps to a fixed code; the default arm only catches values outside the enum, such
    /// as an integer cast to the stage type.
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

public enum DnsProtectionCommand { Activate, RenewLease, PauseForSwitch, UpdateUpstream, Deactivate, Recover, Shutdown, Status }
public enum DnsProtectionFailureStage { RelayBind, UpstreamProbe, InterfaceCapture, StateSave, DnsApply, DnsFlush, Restore }
public enum DnsRecordType : ushort { A = 1, Aaaa = 28 }
public enum DnsResolutionPath { RemoteDnsOverSocks, DohOverSocks, PinnedFallback, ServFail }
public enum DnsResponseCode : byte { NoError = 0, ServerFailure = 2 }

public static class DnsProtectionProtocol
{
    public const string PipeName = "NorveTix.DnsProtection.v1";
    /// <summary>
    /// 8 * 1024 = 8192 bytes per message line, not counting the newline.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024;

    /// <summary>
    /// The broker keeps this file while protection is active; the client looks for it at start.
    /// </summary>
    public static readonly string StateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorveTix", "dns-protection-state.json");

    /// <summary>
    /// Both ends of the pipe, and the state file, use these settings.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The first line of a pipe message, or null when it is longer than MaxMessageBytes; the end
    /// of the stream also ends the line.
    /// </summary>
    public static async Task<byte[]?> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The extra byte separates a line of exactly 8192 bytes, whose newline still fits at index
        // 8192, from an over-long one, which fills all 8193 bytes without a newline.
        var buffer = new byte[MaxMessageBytes + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            // If the stream ends before any byte arrives, the method returns an empty array, not
            // null.
            if (read == 0) break;
            // Only the bytes from this read are searched, since earlier ones were already checked;
            // anything after the newline in the same read is dropped.
            var newline = Array.IndexOf(buffer, (byte)'\n', length, read);
            if (newline >= 0) return buffer[..newline];
            length += read;
        }
        // For example, 100 bytes then end of stream returns those 100 bytes; 8193 bytes without a
        // newline returns null.
        return length < buffer.Length ? buffer[..length] : null;
    }
}

public interface IDnsProtectionStateStore
{
    Task SaveAsync(DnsProtectionState state, CancellationToken cancellationToken);
    Task<DnsProtectionState?> LoadAsync(CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Snapshots from CaptureEligibleAsync are what ApplyLoopbackAsync and RestoreAsync take back.
/// </summary>
public interface IDnsInterfaceManager
{
    Task<IReadOnlyList<DnsInterfaceSnapshot>> CaptureEligibleAsync(CancellationToken cancellationToken);
    Task ApplyLoopbackAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken);
    Task RestoreAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken);
    Task FlushResolverCacheAsync(CancellationToken cancellationToken);
}
