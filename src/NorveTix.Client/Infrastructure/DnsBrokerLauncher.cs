using System.Diagnostics;
using System.IO;
using NorveTix.Core.Dns;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Starts the elevated DNS broker when its pipe does not answer, and asks it to exit.
/// </summary>
internal sealed class DnsBrokerLauncher(
    IElevatedProcessStarter starter,
    string brokerPath,
    string pipeName = DnsProtectionProtocol.PipeName) : IDnsBrokerLauncher
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    public async Task EnsureRunningAsync(CancellationToken cancellationToken)
    {
        if (await AnswersAsync(cancellationToken).ConfigureAwait(false))
            return;
        ClientDiagnosticLog.Write("dns-broker.start");
        starter.Start(new ProcessStartInfo(brokerPath) { WorkingDirectory = Path.GetDirectoryName(brokerPath) });
        // The wait includes the time the user takes to answer the UAC prompt.
        var started = Stopwatch.StartNew();
        while (!await AnswersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (started.Elapsed > StartTimeout)
                throw new TimeoutException("The DNS broker did not start in time.");
            await Task.Delay(ProbeTimeout, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends Shutdown only to a broker that is already running; none is started for it.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await DnsProtectionPipeClient.SendAsync(pipeName, new(DnsProtectionCommand.Shutdown), ProbeTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
    }

    private async Task<bool> AnswersAsync(CancellationToken cancellationToken)
    {
        try
        {
            await DnsProtectionPipeClient.SendAsync(pipeName, new(DnsProtectionCommand.Status), ProbeTimeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }
}
