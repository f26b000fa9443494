using NorveTix.Client.Infrastructure;

namespace NorveTix.Tests.Client;

public sealed class ApplicationShutdownCoordinatorTests
{
    [Theory]
    [InlineData("succeed", "Completed")]
    [InlineData("report-failure", "Failed")]
    [InlineData("throw", "Failed")]
    [InlineData("hang", "TimedOut")]
    public async Task Outcome_follows_the_shutdown_steps(string steps, string expected)
    {
        var token = CancellationToken.None;
        var outcome = await new ApplicationShutdownCoordinator(TimeSpan.FromMilliseconds(200)).RunAsync(async cancellationToken =>
        {
            token = cancellationToken;
            await Task.Yield();
            if (steps == "throw")
                throw new IOException("proxy restore failed");
            if (steps == "hang")
                await Task.Delay(Timeout.Infinite, cancellationToken);
            return steps == "succeed";
        });

        Assert.Equal(expected, outcome.ToString());
        // Steps still running after the limit are told to stop.
        Assert.Equal(steps == "hang", token.IsCancellationRequested);
    }
}
