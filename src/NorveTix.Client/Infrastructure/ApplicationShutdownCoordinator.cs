namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Runs the shutdown steps within a time limit; past it, their token is cancelled and they are no
/// longer waited for.
/// </summary>
internal sealed class ApplicationShutdownCoordinator(TimeSpan timeout)
{
    public async Task<ApplicationShutdownOutcome> RunAsync(Func<CancellationToken, Task<bool>> shutdown)
    {
        // Not disposed: a shutdown that outlives the limit may still hold its token.
        var cancellation = new CancellationTokenSource();
        Task<bool>? task = null;
        try
        {
            task = shutdown(cancellation.Token);
            if (await task.WaitAsync(timeout).ConfigureAwait(false))
                return ApplicationShutdownOutcome.Completed;
            ClientDiagnosticLog.Write("app.shutdown.incomplete");
        }
        catch (TimeoutException) when (task is { IsCompleted: false })
        {
            cancellation.Cancel();
            ClientDiagnosticLog.Write("app.shutdown.timeout", $"limit={timeout}");
            return ApplicationShutdownOutcome.TimedOut;
        }
        catch (Exception exception)
        {
            ClientDiagnosticLog.Write("app.shutdown.fail", ClientDiagnosticLog.ExceptionSummary(exception));
        }
        return ApplicationShutdownOutcome.Failed;
    }
}
