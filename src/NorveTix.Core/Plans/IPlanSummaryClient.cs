/*
 * Fetches the current plan summary, given a token and a language.
 */
namespace NorveTix.Core.Plans;

public interface IPlanSummaryClient
{
    Task<CalrezoPlanSummary> GetCurrentAsync(string token, string language, CancellationToken cancellationToken);
}
