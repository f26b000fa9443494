using NorveTix.Core.Models;

namespace NorveTix.Core.Control;

public interface IControlClient
{
    /// <summary>
    /// Returns the first control API base that answers its ping.
    /// </summary>
    Task<Uri> SelectAvailableApiBaseAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A preferred base, such as the one an account was just created on, is tried first.
    /// </summary>
    Task<CalrezoSession> LoginAsync(string email, string password, string deviceId, Uri? preferredApiBase, CancellationToken cancellationToken);

    Task<IReadOnlyList<CalrezoNode>> GetNodesAsync(CalrezoSession session, CancellationToken cancellationToken);

    Task<CalrezoConnectionMaterial> GetConnectionMaterialAsync(CalrezoSession session, string nodeId, CancellationToken cancellationToken);

    Task<CalrezoUpgradeCheckResult> CheckForUpgradeAsync(CancellationToken cancellationToken);

    Task LogoutAsync(CalrezoSession session, CancellationToken cancellationToken);
}

/// <summary>
/// The service refused a call, or answered in a form that cannot be read; the message is the
/// service's own "msg" where it gave one.
/// </summary>
public sealed class ControlApiException(string message, Exception? innerException = null) : Exception(message, innerException);
