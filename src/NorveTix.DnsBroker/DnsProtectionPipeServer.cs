using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

/// <summary>
/// Serves one command per connection: one UTF-8 JSON line in, one JSON line out.
/// </summary>
internal sealed class DnsProtectionPipeServer(DnsProtectionCommandHandler handler, string pipeName)
{
    /// <summary>
    /// Runs until cancelled or until a Shutdown has been answered with success.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken) {
        var next = CreatePipe();
        try {
            while (true) {
                await next.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                // The next instance listens before this one closes, so a client that connects
                // meanwhile waits for its turn instead of finding no pipe or a closed one.
                await using var pipe = next;
                next = CreatePipe();
                DnsProtectionPipeRequest? request = null;
                DnsProtectionCommandResponse response;
                try {
                    var line = await DnsProtectionProtocol.ReadLineAsync(pipe, cancellationToken).ConfigureAwait(false);
                    try {
                        request = line is null ? null : JsonSerializer.Deserialize<DnsProtectionPipeRequest>(line, DnsProtectionProtocol.JsonOptions) ?? throw new JsonException("Empty request");
                        response = request is null
                            ? new(false, handler.Active, "message_too_large", $"Messages are limited to {DnsProtectionProtocol.MaxMessageBytes} bytes")
                            : await handler.HandleAsync(request, cancellationToken).ConfigureAwait(false);
                    }
                    catch (JsonException exception) {
                        response = new(false, handler.Active, "invalid_request", exception.Message);
                    }
                    byte[] answer = [.. JsonSerializer.SerializeToUtf8Bytes(response, DnsProtectionProtocol.JsonOptions), (byte)'\n'];
                    await pipe.WriteAsync(answer, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException exception) {
                    // A client that went away costs only its own connection.
                    DnsBrokerLog.Write("pipe.fail", exception.Message);
                    continue;
                }
                if (request?.Command == DnsProtectionCommand.Shutdown && response.Success) return;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        finally {
            await next.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On Windows the pipe of the elevated broker is opened to signed-in users, whom the default
    /// security gives read access only, so that the client can write its command.
    /// </summary>
    private NamedPipeServerStream CreatePipe() {
        if (!OperatingSystem.IsWindows()) return new(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
