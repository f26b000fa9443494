/*
 * Holds a plan's name, its summary text and an optional expiry.
 */
namespace NorveTix.Core.Plans;

public sealed record CalrezoPlanSummary(string Name, string Summary, DateTimeOffset? ExpiresAt);
