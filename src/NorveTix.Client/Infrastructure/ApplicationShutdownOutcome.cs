/*
 * Three possible results of an application shutdown: completed, timed out, or failed.
 */
namespace NorveTix.Client.Infrastructure;

internal enum ApplicationShutdownOutcome
{
    Completed,
    TimedOut,
    Failed
}
