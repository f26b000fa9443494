namespace NorveTix.Core.Models;

/// <summary>
/// A signed-in session: the account's email, its bearer token, and the control API base that
/// issued the token, where every later call of the session goes first.
/// </summary>
public sealed record CalrezoSession(string Email, string Token, Uri ControlApiBaseUri);
