/*
 * Runs the broker's DNS protection commands one at a time behind a single-permit semaphore, which
 * lease expiry also takes, so state changes never overlap. Activation captures the interfaces,
 * saves a state record, starts and probes the relay, points the interfaces at loopback and flushes
 * the resolver cache, undoing finished steps if one fails. Deactivate, Shutdown, Recover and lease
 * expiry all restore through DeactivateAsync. Step wraps each stage's failure in a
 * DnsProtectionException, which HandleAsync turns into a refusal carrying its error code.
 */
using NorveTix.Core.Dns;
using static NorveTix.Core.Dns.DnsProtectionCommand;
using static NorveTix.Core.Dns.DnsProtectionFailureStage;

namespace NorveTix.DnsBroker;

/// <summary>
/// Carries out one command at a time. A lease that is not renewed in time deactivates the session,
/// as when the client died.
/// </summary>
internal sealed class DnsProtectionCommandHandler(
    IDnsRelayRuntime relay,
    IDnsInterfaceManager interfaces,
    IDnsProtectionStateStore store,
    TimeProvider timeProvider,
    TimeSpan leaseDuration)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after every activation step has succeeded, and cleared only after a successful
    /// restore.
    /// </summary>
    private DnsProtectionState? _active;
    private ITimer? _lease;
    /// <summary>
    /// The deadline that ExpireAsync compares against; it moves on with each renewal.
    /// </summary>
    private DateTimeOffset _leaseEnd;

    public bool Active => _active is not null;

    public async Task<DnsProtectionCommandResponse> HandleAsync(DnsProtectionPipeRequest request, CancellationToken cancellationToken) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            if (request.Command is Activate && Active) return Refuse("already_active", "DNS protection is already active");
            // Session-bound commands need an active session with the same id; Activate, Shutdown
            // and Recover skip this check.
            if (request.Command is RenewLease or PauseForSwitch or UpdateUpstream or Deactivate && (_active is null || _active.SessionId != request.SessionId)) {
                return Refuse("session_mismatch", "No active DNS protection for this session");
            }
            switch (request.Command) {
                case Activate:
                    await ActivateAsync(request.Request!, cancellationToken).ConfigureAwait(false);
                    break;
                case RenewLease:
                    StartLease();
                    break;
                case PauseForSwitch:
                    await relay.PauseAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case UpdateUpstream:
                    await Step(RelayBind, () => relay.UpdateUpstreamAsync(request.Request!, cancellationToken)).ConfigureAwait(false);
                    await Step(UpstreamProbe, () => relay.ProbeAsync(cancellationToken)).ConfigureAwait(false);
                    break;
                // A Shutdown with no active session matches no case and still returns success.
                case Deactivate or Shutdown when _active is not null:
                    await DeactivateAsync(_active, cancellationToken).ConfigureAwait(false);
                    break;
                case Recover:
                    // Restores from the saved state file, for a session that is not held in
                    // memory; no file means there is nothing to undo.
                    var state = await Step(Restore, () => store.LoadAsync(cancellationToken)).ConfigureAwait(false);
                    if (state is not null) await DeactivateAsync(state, cancellationToken).ConfigureAwait(false);
                    break;
            }
            // On success, the response reports whether a session is active after the command.
            return new DnsProtectionCommandResponse(true, Active, null, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) {
            // Codes from DnsProtectionException pass through, and other failures get a generic
            // code. Cancellation is not caught and propagates to the caller.
            var code = (exception as DnsProtectionException)?.ErrorCode ?? "dns_protection_failed";
            DnsBrokerLog.Write("command.fail", $"command={request.Command};code={code};type={(exception.InnerException ?? exception).GetType().Name}");
            return Refuse(code, exception.Message);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Each step registers its undo before it runs, so a failing step is undone too. The undo runs
    /// in reverse and stops at its first failure, keeping the state file for Recover.
    /// </summary>
    private async Task ActivateAsync(DnsProtectionRequest request, CancellationToken cancellationToken) {
        var undo = new Stack<Func<Task>>();
        try {
            var snapshots = await Step(InterfaceCapture, () => interfaces.CaptureEligibleAsync(cancellationToken)).ConfigureAwait(false);
            var state = new DnsProtectionState(request.SessionId, timeProvider.GetUtcNow(), snapshots);
            undo.Push(() => store.DeleteAsync(CancellationToken.None));
            await Step(StateSave, () => store.SaveAsync(state, cancellationToken)).ConfigureAwait(false);
            undo.Push(() => relay.StopAsync(CancellationToken.None));
            await Step(RelayBind, () => relay.StartAsync(request, cancellationToken)).ConfigureAwait(false);
            await Step(UpstreamProbe, () => relay.ProbeAsync(cancellationToken)).ConfigureAwait(false);
            // Restore is registered before ApplyLoopback so partly changed interfaces are put back
            // too. If DnsFlush fails, for example, the undo runs restore, then relay stop, then
            // state delete.
            undo.Push(() => interfaces.RestoreAsync(snapshots, CancellationToken.None));
            await Step(DnsApply, () => interfaces.ApplyLoopbackAsync(snapshots, cancellationToken)).ConfigureAwait(false);
            await Step(DnsFlush, () => interfaces.FlushResolverCacheAsync(cancellationToken)).ConfigureAwait(false);
            // Set only after the flush, so a failed activation leaves the handler inactive.
            _active = state;
            StartLease();
        }
        catch {
            try {
                while (undo.TryPop(out var step)) await step().ConfigureAwait(false);
            }
            catch (Exception exception) {
                DnsBrokerLog.Write("activate.undo.fail", "type=" + exception.GetType().Name);
            }
            throw;
        }
    }

    /// <summary>
    /// A failed restore keeps the session and its state file, so Deactivate or Recover can retry.
    /// </summary>
    private async Task DeactivateAsync(DnsProtectionState state, CancellationToken cancellationToken) {
        // The state file is deleted last, so if the restore or the relay stop fails, the file
        // remains for Recover.
        await Step(Restore, async () => {
            await interfaces.RestoreAsync(state.Interfaces, cancellationToken).ConfigureAwait(false);
            await relay.StopAsync(cancellationToken).ConfigureAwait(false);
            await store.DeleteAsync(cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
        _active = null;
        // Disposing the timer stops any pending expiry; StartLease creates a new one on the next
        // activation.
        _lease?.Dispose();
        _lease = null;
        // The flush runs after the session is cleared, so a flush failure is reported while the
        // handler is already inactive.
        await Step(DnsFlush, () => interfaces.FlushResolverCacheAsync(cancellationToken)).ConfigureAwait(false);
    }

    private void StartLease() {
        _leaseEnd = timeProvider.GetUtcNow() + leaseDuration;
        // One timer per handler, created disarmed and then reused; each call re-arms it for a full
        // lease.
        _lease ??= timeProvider.CreateTimer(_ => _ = ExpireAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _lease.Change(leaseDuration, Timeout.InfiniteTimeSpan);
    }

    private async Task ExpireAsync() {
        await _gate.WaitAsync().ConfigureAwait(false);
        try {
            // A renewal that took the gate first has moved the end on; a timer that came due a moment
            // early waits out the rest.
            if (_active is null) return;
            // For example, a renewal that moved the end to 40 s, seen by a callback at 30 s,
            // leaves 10 s, and the timer is re-armed for that.
            var left = _leaseEnd - timeProvider.GetUtcNow();
            if (left > TimeSpan.Zero) {
                _lease?.Change(left, Timeout.InfiniteTimeSpan);
                return;
            }
            DnsBrokerLog.Write("lease.expired", null);
            // No caller's token applies here, so the restore runs without cancellation.
            await DeactivateAsync(_active, CancellationToken.None).ConfigureAwait(false);
        }
        catch (DnsProtectionException exception) {
            // The session and its state file stay in place, so a later Deactivate or Recover can
            // retry.
            DnsBrokerLog.Write("lease.deactivate.fail", "code=" + exception.ErrorCode);
        }
        finally {
            _gate.Release();
        }
    }

    private DnsProtectionCommandResponse Refuse(string code, string message) => new(false, Active, code, message);

    /// <summary>
    /// Wraps every failure except DnsProtectionException and cancellation, so in nested steps the
    /// innermost stage keeps its tag.
    /// </summary>
    private static async Task<T> Step<T>(DnsProtectionFailureStage stage, Func<Task<T>> action) {
        try {
            return await action().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not (DnsProtectionException or OperationCanceledException)) {
            throw new DnsProtectionException(stage, $"{stage} failed: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Runs the action inside the generic wrapper, returning a throwaway result.
    /// </summary>
    private static Task Step(DnsProtectionFailureStage stage, Func<Task> action) =>
        Step(stage, async () => { await action().ConfigureAwait(false); return 0; });
}
