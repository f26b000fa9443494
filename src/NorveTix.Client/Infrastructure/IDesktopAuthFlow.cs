/*
 * Asynchronous contract that yields a CalrezoSession for a given locale, client version and
 * control API base address.
 */
using NorveTix.Core.Models;

namespace NorveTix.Client.Infrastructure;

public interface IDesktopAuthFlow
{
    Task<CalrezoSession> AuthenticateAsync(
        string locale,
        string clientVersion,
        Uri controlApiBaseUri,
        CancellationToken cancellationToken);
}
