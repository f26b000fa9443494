/*
 * Three latency refresh states: idle, running, or in cooldown.
 */
namespace NorveTix.Client.ViewModels;

public enum LatencyRefreshState
{
    Idle,
    Running,
    Cooldown
}
