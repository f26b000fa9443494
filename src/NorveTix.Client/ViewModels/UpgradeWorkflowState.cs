/*
 * Ten upgrade states, spanning the check, consent, download, verification, readiness, failure and
 * cancellation.
 */
namespace NorveTix.Client.ViewModels;

public enum UpgradeWorkflowState
{
    Idle,
    Checking,
    Unavailable,
    Available,
    AwaitingConsent,
    Downloading,
    Verifying,
    ReadyToInstall,
    Failed,
    Cancelled
}
