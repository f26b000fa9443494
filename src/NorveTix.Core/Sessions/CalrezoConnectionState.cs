/*
 * Session states covering sign-in, node choice, connecting, switching, disconnecting, expiry and
 * errors.
 */
namespace NorveTix.Core.Sessions;

public enum CalrezoConnectionState
{
    Unauthenticated,
    Authenticating,
    Authenticated,
    NodeLoading,
    NodeSelected,
    Connecting,
    Switching,
    Connected,
    Disconnecting,
    Disconnected,
    Expired,
    Error
}
