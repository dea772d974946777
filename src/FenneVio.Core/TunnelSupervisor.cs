/*
 * Supervises one tunnel session at a time on top of an ITunnelRuntime and publishes its progress
 * as a TunnelView snapshot. StartAsync issues a lease id and starts the runtime in the background,
 * callers keep that lease alive with PulseAsync, and StopAsync or the periodic TickAsync tears the
 * session down on request, lease expiry or a failed health check. All reads and writes of the
 * shared fields happen under one single-slot semaphore. Teardown can pass through a settling phase
 * or an incomplete-cleanup state, which TickAsync later resolves, retries or turns into a fault.
 */
using FenneVio.Contracts;

namespace FenneVio.Core;

public sealed class TunnelSupervisor(ITunnelRuntime runtime, TimeProvider? timeProvider = null) : IAsyncDisposable
{
    private ITunnelRuntime _runtime = runtime;
    /// <summary>
    /// Ages of pulse, connection and settlement come from this provider's timestamps through
    /// GetElapsedTime, not from wall-clock differences.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Idle state: disconnected, READY, no lease, cleanup NOT_REQUIRED.
    /// </summary>
    private TunnelView _view = new(true, "disconnected", "READY", null, null, null, "NOT_REQUIRED");
    private CancellationTokenSource? _attempt;
    private Task? _startTask;
    /// <summary>
    /// Timestamp of the last start or pulse; TickAsync expires the lease once more than 60 seconds
    /// pass without one.
    /// </summary>
    private long _pulse;
    private long? _connectedAt;
    /// <summary>
    /// True from the moment StopAsync marks the view disconnecting until it publishes the final
    /// view; RunStartAsync and TickAsync check it so they don't overwrite that stop.
    /// </summary>
    private bool _stopping;
    private int _disposed;
    /// <summary>
    /// Capped at 3 by TickAsync and reset only when a new start is accepted.
    /// </summary>
    private int _automaticCleanupRetries;
    /// <summary>
    /// Saved by CompleteStop while the runtime reports SETTLING, so TickAsync can finish later with
    /// the original outcome.
    /// </summary>
    private long _settlementStarted;
    private string _settlementCompletion = "DISCONNECTED";
    private string? _settlementFailure;

    public async Task<TunnelView> StatusAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // ConnectedSeconds truncates the elapsed time, e.g. 90.7 seconds since connecting
            // gives 90, and is null in every state except connected.
            return _view with
            {
                Lifecycle = _runtime.Lifecycle,
                ConnectedSeconds = _view.State == "connected" && _connectedAt is { } connectedAt
                    ? Math.Max(0, (long)_time.GetElapsedTime(connectedAt).TotalSeconds)
                    : null
            };
        }
        finally { _gate.Release(); }
    }

    public async Task<TunnelView> StartAsync(
        Node node,
        CancellationToken serviceToken,
        bool enableSystemProxy = false,
        bool useTun = true,
        NetworkSettings? networkSettings = null)
    {
        // Invalid settings must reject this attempt before any sing-box artifact is generated
        // or a prior live tunnel is stopped.
        NetworkSettings settings;
        try { settings = (networkSettings ?? new NetworkSettings()).Checked(useTun); }
        catch (ArgumentException) { throw new ClientFault("NETWORK_SETTINGS_INVALID", "Проверьте сетевые настройки."); }
        if (!useTun && !enableSystemProxy)
            throw new ClientFault("CONNECTION_MODE_INVALID", "Выберите TUN или системный прокси.");
        // Validation happens before the gate is taken, so bad input never waits behind another
        // caller.
        TunnelNode.Validate(node, false);
        await _gate.WaitAsync(serviceToken);
        try
        {
            // A lease, a pending stop or a settling teardown all block a new start.
            if (_stopping || _view.LeaseId is not null || _view.State == "disconnecting")
                throw new ClientFault("TUNNEL_BUSY", "Сначала отключите текущее соединение.");
            if (_view.Code == "CLEANUP_INCOMPLETE")
                throw new ClientFault(_view.Code, "Не подтверждена очистка сети после предыдущего подключения.");
            _attempt?.Dispose();
            _automaticCleanupRetries = 0;
            // The attempt token is cancelled by the service token, by StopAsync, or by the
            // 45-second startup limit, which RunStartAsync lifts once connected.
            _attempt = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
            _attempt.CancelAfter(TimeSpan.FromSeconds(45));
            _pulse = _time.GetTimestamp();
            _connectedAt = null;
            // The lease id is a fresh GUID as 32 hex digits; later pulses and stops must present
            // it.
            _view = new(true, "connecting", "STARTING", Guid.NewGuid().ToString("N"), null, null, "NOT_REQUIRED");
            // Returns the connecting view at once; the outcome shows up later through StatusAsync
            // or PulseAsync.
            _startTask = Task.Run(() => RunStartAsync(node, _attempt.Token, enableSystemProxy, useTun, settings));
            return _view;
        }
        finally { _gate.Release(); }
    }

    private async Task RunStartAsync(
        Node node,
        CancellationToken token,
        bool enableSystemProxy,
        bool useTun,
        NetworkSettings networkSettings)
    {
        var code = "TUNNEL_START_FAILED";
        try { await _runtime.StartConfiguredAsync(node, token, enableSystemProxy, useTun, networkSettings); await _gate.WaitAsync();
            // Only a still-connecting view with an uncancelled token becomes connected; a stop
            // that arrived during startup leaves the view disconnecting and falls through to
            // cleanup.
            try { if (_view.State == "connecting" && !token.IsCancellationRequested) { _connectedAt = _time.GetTimestamp(); _view = _view with { State = "connected", Code = "CONNECTED", SystemProxyPort = _runtime.SystemProxyPort }; _attempt!.CancelAfter(Timeout.InfiniteTimeSpan); return; } }
            finally { _gate.Release(); }
            code = "CONNECT_CANCELLED";
        }
        catch (ClientFault fault) { code = fault.Code; }
        catch (OperationCanceledException) { code = "CONNECT_CANCELLED"; }
        catch { }
        var failureCode = code;
        // failureCode keeps the start failure even when a failed runtime stop replaces code with
        // CLEANUP_INCOMPLETE.
        try { await _runtime.StopAsync(); } catch { code = "CLEANUP_INCOMPLETE"; }
        // A user stop may be waiting for this same start worker while it persists `stopping` and
        // a faulted view. Never clear that obligation from a late connect failure.
        await _gate.WaitAsync();
        // While a stop is pending, only the codes are updated and the disconnecting state stays
        // for StopAsync to finish.
        try { if (_stopping) _view = _view with { Code = code, FailureCode = failureCode, CleanupCode = _runtime.CleanupCode }; else CompleteStop(code, failureCode); }
        finally { _gate.Release(); }
    }

    public async Task<TunnelView> PulseAsync(string lease)
    {
        await _gate.WaitAsync();
        try
        {
            if (_view.LeaseId != lease) throw new ClientFault("LEASE_MISMATCH", "Сетевой сеанс уже завершён.");
            _pulse = _time.GetTimestamp();
            return _view with
            {
                ConnectedSeconds = _view.State == "connected" && _connectedAt is { } connectedAt
                    ? Math.Max(0, (long)_time.GetElapsedTime(connectedAt).TotalSeconds)
                    : null
            };
        }
        finally { _gate.Release(); }
    }

    public async Task<TunnelView> StopAsync(string? lease, string reason = "DISCONNECTED")
    {
        Task? start;
        await _gate.WaitAsync();
        try
        {
            // With no lease a stop is a no-op, except for pending incomplete cleanup, which only a
            // null lease matches.
            if (_view.LeaseId is null && _view.Code != "CLEANUP_INCOMPLETE") return _view;
            if (lease != _view.LeaseId) throw new ClientFault("LEASE_MISMATCH", "Не совпадает сетевой сеанс.");
            // A second stop during teardown returns the current view instead of running cleanup
            // twice.
            if (_view.State == "disconnecting") return _view;
            // Persist intent before releasing the gate. A concurrent startup worker must observe
            // `stopping`, so its fault path cannot publish a successful disconnect.
            _view = _view with { State = "disconnecting", Code = "STOPPING" }; _stopping = true; _attempt?.Cancel();
            start = _startTask;
        }
        finally { _gate.Release(); }
        // Awaiting the start worker ensures its runtime stop and view update are done before this
        // stop runs its own.
        if (start is not null) await start;
        // When a user cancels an in-flight startup, the worker can publish its own cancellation
        // before this stop has finished releasing the network adapter. Preserve that primary
        // visible failure; closing cleanup may legitimately succeed afterwards.
        var primaryFailure = (await StatusAsync()).FailureCode ?? reason;
        var code = reason;
        // The runtime is stopped again here even if the start worker already stopped it, because
        // an established connection has no worker left to clean up.
        try { await _runtime.StopAsync(); } catch { code = "CLEANUP_INCOMPLETE"; }
        await _gate.WaitAsync();
        // A failure code is reported only when cleanup is incomplete; a clean stop records none.
        try { _stopping = false; CompleteStop(code, code == "CLEANUP_INCOMPLETE" ? primaryFailure : null); return _view; } finally { _gate.Release(); }
    }

    private void CompleteStop(string code, string? failure)
    {
        // A successful stop whose adapter release is still SETTLING stays disconnecting with no
        // lease until TickAsync confirms release.
        if (code != "CLEANUP_INCOMPLETE" && _runtime.CleanupCode == "SETTLING") {
            _settlementCompletion = code;
            _settlementFailure = failure;
            _settlementStarted = _time.GetTimestamp();
            _view = new(true, "disconnecting", "STOPPING", null, null, failure, "SETTLING");
            return;
        }
        // For example DISCONNECTED ends as disconnected, while TUNNEL_LOST or CLEANUP_INCOMPLETE
        // ends as faulted.
        _view = new(true,
            code is "DISCONNECTED" or "LEASE_EXPIRED" or "CONNECT_CANCELLED" ? "disconnected" : "faulted",
            code,
            null,
            null,
            failure,
            _runtime.CleanupCode);
    }

    public async Task TickAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var current = await StatusAsync();
        if (current.LeaseId is null && current.State == "disconnecting" && current.CleanupCode == "SETTLING")
        {
            await _gate.WaitAsync(token);
            try
            {
                // Rechecked under the gate because a start or stop may have run since the
                // snapshot.
                if (_view.LeaseId is not null || _view.State != "disconnecting" || _stopping) return;
                using var release = CancellationTokenSource.CreateLinkedTokenSource(token);
                release.CancelAfter(TimeSpan.FromSeconds(2));
                var released = false;
                // The gate stays held during this check, so each check is bounded to 2 seconds; an
                // exception counts as not released.
                try { released = await _runtime.ReconcileReleasedAsync(release.Token); }
                catch { }
                if (released) { CompleteStop(_settlementCompletion, _settlementFailure); return; }
                // After 15 seconds of settling the stop becomes a CLEANUP_INCOMPLETE fault that
                // keeps the original failure, or the completion code when there is none.
                if (_time.GetElapsedTime(_settlementStarted) >= TimeSpan.FromSeconds(15))
                    _view = new(true, "faulted", "CLEANUP_INCOMPLETE", null, null,
                        _settlementFailure ?? _settlementCompletion,
                        _runtime.CleanupCode == "SETTLING" ? "RELEASE_CHECK_TIMEOUT" : _runtime.CleanupCode);
                return;
            }
            finally { _gate.Release(); }
        }
        if (current.LeaseId is null && current.Code == "CLEANUP_INCOMPLETE")
        {
            await _gate.WaitAsync(token);
            bool retry;
            // Automatic retries are skipped while the runtime is still awaiting network release,
            // and stop after three attempts.
            try { retry = _view.LeaseId is null && _view.Code == "CLEANUP_INCOMPLETE" && !_stopping && _automaticCleanupRetries < 3 && !_runtime.AwaitingNetworkRelease; if (retry) _automaticCleanupRetries++; }
            finally { _gate.Release(); }
            // LEASE_MISMATCH is ignored because a new session may have started after the check.
            if (retry) { try { await StopAsync(null); } catch (ClientFault fault) when (fault.Code == "LEASE_MISMATCH") { } return; }
            await _gate.WaitAsync(token);
            try {
                if (_view.LeaseId is null && _view.Code == "CLEANUP_INCOMPLETE" && !_stopping)
                {
                    // Bound release classification so ordinary status polling cannot outlive the
                    // adapter-settlement contract. Cancellation leaves the cleanup intent intact.
                    using var release = CancellationTokenSource.CreateLinkedTokenSource(token);
                    release.CancelAfter(TimeSpan.FromSeconds(2));
                    try
                    {
                        // If the runtime now confirms release, the incomplete cleanup is cleared
                        // to a plain disconnect.
                        if (await _runtime.ReconcileReleasedAsync(release.Token))
                            _view = new(true, "disconnected", "DISCONNECTED", null, null, null, _runtime.CleanupCode);
                    }
                    catch { }
                }
            } finally { _gate.Release(); }
            return;
        }
        if (current.LeaseId is null || current.State == "disconnecting") return;
        await _gate.WaitAsync(token);
        bool stale;
        // Comparing lease ids keeps a session that started after the snapshot from being expired
        // on old data.
        try { stale = _view.LeaseId == current.LeaseId && _time.GetElapsedTime(_pulse) > TimeSpan.FromSeconds(60); }
        finally { _gate.Release(); }
        if (stale) { await StopAsync(current.LeaseId, "LEASE_EXPIRED"); return; }
        // Liveness probes the established endpoint without replacing the foreground state.
        var healthy = current.State != "connected" || await _runtime.HealthyAsync(token);
        // A failed health check ends the session as TUNNEL_LOST; sessions still connecting are not
        // probed.
        if (!healthy) await StopAsync(current.LeaseId, "TUNNEL_LOST");
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first dispose call continue.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var status = await StatusAsync();
        // A live lease or incomplete cleanup is stopped before the semaphore and attempt source
        // are disposed.
        if (status.LeaseId is not null || status.Code == "CLEANUP_INCOMPLETE") await StopAsync(status.LeaseId, "DISCONNECTED");
        _attempt?.Dispose();
        _gate.Dispose();
    }

}
