/*
 * A named mutex decides which process is primary: the process that creates it keeps the handle and
 * opens a named auto-reset event, while a later launch drops its handle and tries to signal that
 * event. The primary runs a background loop that waits on the event and calls the supplied
 * callback once per signal. Dispose cancels that loop, sets the event to wake it, waits briefly,
 * then releases every handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Keeps a single desktop shell for each instance name.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    /// <summary>
    /// With the 50 ms sleep between attempts, this allows at most about 200 tries to open the
    /// event.
    /// </summary>
    private static readonly TimeSpan ActivationSignalTimeout = TimeSpan.FromSeconds(10);

    private readonly Mutex? _mutex;
    private readonly EventWaitHandle? _activationEvent;
    private readonly CancellationTokenSource? _listenerCancellation;
    private Task? _listenerTask;
    private bool _disposed;

    private SingleInstanceCoordinator(
        Mutex? mutex,
        EventWaitHandle? activationEvent,
        bool isPrimary,
        bool activationRequested)
    {
        _mutex = mutex;
        _activationEvent = activationEvent;
        IsPrimary = isPrimary;
        ActivationRequested = activationRequested;
        _listenerCancellation = isPrimary ? new CancellationTokenSource() : null;
    }

    /// <summary>
    /// Gets whether this process owns the desktop shell for the instance name.
    /// </summary>
    public bool IsPrimary { get; }

    /// <summary>
    /// Gets whether a secondary launch reached the existing shell and requested activation.
    /// </summary>
    public bool ActivationRequested { get; }

    /// <summary>
    /// Creates a coordinator bound to the given instance name.
    /// </summary>
    public static SingleInstanceCoordinator Create(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            throw new ArgumentException("An instance name is required.", nameof(instanceName));

        // Primary status comes from createdNew, not from acquiring the mutex; the name persists
        // while the primary holds its handle.
        var mutex = new Mutex(initiallyOwned: false, instanceName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return new SingleInstanceCoordinator(
                mutex: null,
                activationEvent: null,
                isPrimary: false,
                activationRequested: RequestActivation(instanceName));
        }

        // Only the primary creates this; auto-reset means each Set releases a single WaitOne and
        // clears itself.
        var activationEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            GetActivationEventName(instanceName));
        return new SingleInstanceCoordinator(mutex, activationEvent, isPrimary: true, activationRequested: false);
    }

    /// <summary>
    /// Starts listening for activation requests from later launches.
    /// </summary>
    public void StartListening(Action onActivation)
    {
        ArgumentNullException.ThrowIfNull(onActivation);
        ThrowIfDisposed();

        // Secondaries have no event or token, and repeat calls must not start a second loop.
        if (!IsPrimary || _listenerTask is not null)
            return;

        _listenerTask = Task.Run(() =>
        {
            while (!_listenerCancellation!.IsCancellationRequested)
            {
                _activationEvent!.WaitOne();
                // Dispose sets the event only to wake this wait, so cancellation is checked again
                // before treating the wake-up as an activation.
                if (!_listenerCancellation.IsCancellationRequested)
                    onActivation();
            }
        });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        if (IsPrimary)
        {
            // Cancelling before Set matters: if the loop woke first, it would run the callback and
            // block on WaitOne again.
            _listenerCancellation!.Cancel();
            _activationEvent!.Set();
            try
            {
                // The two-second bound keeps shutdown from hanging on a slow callback.
                _listenerTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Shutdown must proceed even if the listener exits while being released.
            }
            finally
            {
                _activationEvent.Dispose();
                _listenerCancellation.Dispose();
                _mutex!.Dispose();
            }
        }
    }

    private static bool RequestActivation(string instanceName)
    {
        // A secondary can start between the primary creating the mutex and creating the event, so
        // opening is retried until the deadline.
        var deadline = DateTime.UtcNow + ActivationSignalTimeout;
        do
        {
            try
            {
                using var activationEvent = EventWaitHandle.OpenExisting(
                    GetActivationEventName(instanceName));
                activationEvent.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
        }
        while (DateTime.UtcNow < deadline);

        return false;
    }

    /// <summary>
    /// For example, "Shell" maps to "Shell.activate".
    /// </summary>
    private static string GetActivationEventName(string instanceName) =>
        instanceName + ".activate";

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SingleInstanceCoordinator));
    }
}
