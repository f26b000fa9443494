namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Closing hides to the tray until an exit is requested; an exit that did not finish is withdrawn.
/// </summary>
internal sealed class WindowLifetimeController
{
    public bool ShouldHideOnClose { get; private set; } = true;

    public void RequestExit() => ShouldHideOnClose = false;

    public void CancelExit() => ShouldHideOnClose = true;
}
