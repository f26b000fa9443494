using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using NorveTix.Core.Dns;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Sends each command to the DNS broker on its own pipe connection: one JSON line out, one back.
/// </summary>
internal sealed class DnsProtectionPipeClient(
    IDnsBrokerLauncher launcher,
    IDnsOrphanStateProbe orphanStateProbe,
    string pipeName = DnsProtectionProtocol.PipeName) : IDnsProtectionClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    public Task ActivateAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken) =>
        RunAsync(new(DnsProtectionCommand.Activate, sessionId, new(sessionId, socksHost, socksPort, remoteDns)), cancellationToken);

    public Task RenewLeaseAsync(string sessionId, CancellationToken cancellationToken) =>
        RunAsync(new(DnsProtectionCommand.RenewLease, sessionId), cancellationToken);

    public Task PauseForSwitchAsync(string sessionId, CancellationToken cancellationToken) =>
        RunAsync(new(DnsProtectionCommand.PauseForSwitch, sessionId), cancellationToken);

    public Task UpdateUpstreamAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken) =>
        RunAsync(new(DnsProtectionCommand.UpdateUpstream, sessionId, new(sessionId, socksHost, socksPort, remoteDns)), cancellationToken);

    public Task DeactivateAsync(string sessionId, CancellationToken cancellationToken) =>
        RunAsync(new(DnsProtectionCommand.Deactivate, sessionId), cancellationToken);

    /// <summary>
    /// Starts the broker (a UAC prompt) only when a state file was left behind.
    /// </summary>
    public async Task RecoverOrphanedAsync(CancellationToken cancellationToken)
    {
        if (orphanStateProbe.Exists())
            await RunAsync(new(DnsProtectionCommand.Recover), cancellationToken).ConfigureAwait(false);
    }

    public Task ShutdownBrokerAsync(CancellationToken cancellationToken) => launcher.StopAsync(cancellationToken);

    public async Task<DnsProtectionCommandResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        await launcher.EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
        return await SendAsync(pipeName, new(DnsProtectionCommand.Status), ConnectTimeout, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(DnsProtectionPipeRequest request, CancellationToken cancellationToken)
    {
        await launcher.EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
        var response = await SendAsync(pipeName, request, ConnectTimeout, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
            throw new DnsProtectionCommandException(response.ErrorCode, response.Message ?? $"DNS protection {request.Command} failed");
    }

    /// <summary>
    /// Throws TimeoutException when no broker accepts the connection within connectTimeout.
    /// </summary>
    internal static async Task<DnsProtectionCommandResponse> SendAsync(
        string pipeName, DnsProtectionPipeRequest request, TimeSpan connectTimeout, CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(connectTimeout, cancellationToken).ConfigureAwait(false);
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request, DnsProtectionProtocol.JsonOptions).Append((byte)'\n').ToArray(), cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);

        var line = await DnsProtectionProtocol.ReadLineAsync(pipe, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("DNS broker response exceeds the message limit");
        return JsonSerializer.Deserialize<DnsProtectionCommandResponse>(line, DnsProtectionProtocol.JsonOptions)
            ?? throw new InvalidDataException("DNS broker sent an empty response");
    }
}

/// <summary>
/// The broker refused a command; ErrorCode is the broker's stable code (DnsProtectionException.ErrorCode).
/// </summary>
public sealed class DnsProtectionCommandException(string? errorCode, string message) : Exception(message)
{
    public string? ErrorCode { get; } = errorCode;
}
