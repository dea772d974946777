/*
 * Runs latency checks for up to 512 server targets in the background and exposes progress as
 * copied snapshots. Start validates the input, creates a run id and a PENDING row for each target,
 * then starts a worker. The worker goes through the targets in chunks, optionally prepares a proxy
 * batch for each chunk, and writes each row's result under a shared lock. Read returns the rows
 * for the current run id and can request a stop, and DisposeAsync cancels the worker and waits for
 * it. A separate helper maps reserved .invalid host names to service-notice states and issue
 * views.
 */
using System.Linq;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using FenneVio.Contracts;
namespace FenneVio.Core;
public sealed partial class ServerLatencyProbe(
    IServerLatencyNetwork? network = null,
    IServerProxyLatencyProbe? proxy = null)
{
    private IServerProxyLatencyProbe? proxyProbe = proxy;
    /// <summary>
    /// Falls back to the default network implementation when none is injected.
    /// </summary>
    private readonly IServerLatencyNetwork transport = network ?? new ServerLatencyNetwork();

    /// <summary>
    /// Returns null when the proxy probe is absent or does not implement the batch factory; the
    /// session then checks each target through this probe's CheckAsync instead.
    /// </summary>
    public async Task<IServerLatencyPreparedBatch?> PrepareBatchAsync(
        System.Collections.Generic.IReadOnlyList<ServerLatencyTarget> targets,
        CancellationToken token)
        => proxyProbe is IServerProxyLatencyBatchFactory f
            ? await f.PrepareAsync(targets, token).ConfigureAwait(false) : null;

    /// <summary>TCP/proxy only; Auto uses the same stable technical method.</summary>
    public static string Method(string protocol, string mode)
    {
        // Example: ("vless", "tcp") gives "tcp", ("trojan", "proxy_get") gives "none", and
        // ("auto", "tcp") gives "none".
        var verified = protocol is "vless" or "hysteria2"
            && mode is "proxy_get" or "tcp";
        // "auto" passes only with proxy_get; every other protocol outside the two verified ones
        // resolves to "none".
        if (!verified && !(protocol == "auto" && mode == "proxy_get"))
            return "none";
        return mode;
    }
}
/// <summary>Session for one live batch; disposal cancels and waits for its worker.</summary>
public sealed class ServerLatencySession(ServerLatencyProbe probe, CancellationToken lifetime) : IAsyncDisposable
{
    private readonly ServerLatencyProbe latencyProbe = probe;
    private readonly CancellationToken lifetimeToken = lifetime;
    /// <summary>
    /// Guards cancel, worker, id, results and running, which Start, Read, DisposeAsync and the
    /// worker share.
    /// </summary>
    private readonly object sync = new();
    private CancellationTokenSource? cancel;
    private Task worker = Task.CompletedTask;
    private string id = "";
    /// <summary>
    /// Holds one row per target in target order; rows are replaced by index, never edited in place.
    /// </summary>
    private ServerLatencyView[] results = [];
    private bool running;

    public const int ProxyConcurrency = 32;
    public const int TcpConcurrency = 32;

    public ServerLatencyBatchView Start(System.Collections.Generic.IReadOnlyList<ServerLatencyTarget> targets, string? runId = null,
        string method = "proxy_get", string proxyMode = "keep_alive")
    {
        if (method is not ("proxy_get" or "tcp"))
            throw new ClientFault("LATENCY_METHOD_INVALID", "Выберите способ проверки пинга.");
        if (proxyMode is not ("keep_alive" or "fresh"))
            throw new ClientFault("LATENCY_METHOD_INVALID", "Выберите вариант проверки через прокси.");
        if (runId is not null
            && !Guid.TryParseExact(runId, "N", out _))
            throw new ClientFault("LATENCY_STALE", "Некорректная проверка.");
        var count = targets.Count;
        // An empty list, more than 512 targets, or duplicate NodeIds all fail with the same code.
        if (count > 512 || count == 0 || targets.Select(t => t.NodeId).Distinct().Count() != targets.Count)
            throw new ClientFault("LATENCY_NO_TARGETS", "Нет доступных серверов для проверки.");
        lock (sync)
        {
            if (running)
                throw new ClientFault("LATENCY_BUSY", "Проверка уже выполняется.");
            // This is reached only when no run is active, so the previous run's source is replaced
            // here.
            cancel?.Dispose();
            cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
            // A run is cancelled after ten minutes, or earlier when the session lifetime token is
            // cancelled.
            cancel.CancelAfter(TimeSpan.FromMinutes(10));
            id = runId ?? Guid.NewGuid().ToString("N");
            // Each row starts as PENDING, with its method resolved for its protocol so that
            // unsupported targets show "none".
            results = [.. targets.Select(t => new ServerLatencyView(t.NodeId,
                ServerLatencyProbe.Method(t.Protocol, method), "PENDING", null, proxyMode))];
            running = true;
            // Copying the targets means later changes to the caller's list cannot reach the
            // worker.
            var captured = targets.ToArray();
            var token = cancel.Token;
            worker = Task.Run(async () =>
            {
                try
                {
                    // Chunks run one after another, and each chunk's targets run in parallel.
                    // Example: 70 targets give index chunks 0–31, 32–63 and 64–69.
                    foreach (var chunk in System.Linq.Enumerable.Range(0, captured.Length)
                        .Chunk(method == "proxy_get" ? ServerLatencySession.ProxyConcurrency : ServerLatencySession.TcpConcurrency))
                    {
                        Task<IServerLatencyPreparedBatch?> prepareTask;
                        // Checking before each chunk lets a stop take effect between chunks.
                        token.ThrowIfCancellationRequested();
                        IServerLatencyPreparedBatch? prepared;
                        try
                        {
                            // TCP skips preparation; a null prepared batch means each target is
                            // checked through the probe itself.
                            prepareTask = method == "proxy_get"
                                ? latencyProbe.PrepareBatchAsync(chunk.Select(i => captured[i]).ToArray(), token)
                                : Task.FromResult<IServerLatencyPreparedBatch?>(null);
                            prepared = await prepareTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        { throw; }
                        catch
                        {
                            // A failed preparation marks only this chunk's rows and moves on to
                            // the next chunk.
                            lock (sync)
                            {
                                foreach (var i in chunk)
                                    results[i] = results[i] with { State = "PREPARATION_FAILED" };
                            }
                            continue;
                        }
                        // The prepared batch, which may be null, is disposed once all checks in
                        // its chunk finish.
                        await using var batchLifetime = prepared;
                        await Parallel.ForEachAsync(chunk, new ParallelOptions
                        {
                            MaxDegreeOfParallelism = chunk.Length,
                            CancellationToken = token
                        }, async (index, ct) =>
                        {
                            ServerLatencyView row;
                            try
                            {
                                row = prepared is null
                                    ? await latencyProbe.CheckAsync(captured[index], ct, method, proxyMode).ConfigureAwait(false)
                                    : await prepared.CheckAsync(captured[index], ct, proxyMode).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested)
                            { throw; }
                            catch
                            {
                                // Any failure other than this run's own cancellation becomes a
                                // CHECK_FAILED row, so one target cannot stop the others.
                                row = new(captured[index].NodeId, ServerLatencyProbe.Method(captured[index].Protocol, method), "CHECK_FAILED", null, proxyMode);
                            }
                            // The lock is needed because rows are written concurrently and read by
                            // Read.
                            lock (sync) results[index] = row;
                        }).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
                finally
                {
                    lock (sync)
                    {
                        // Rows still PENDING become CANCELLED if the token was cancelled by a
                        // stop, disposal, the lifetime token or the time limit; otherwise they
                        // become NO_RESPONSE.
                        results = [.. results.Select(r => r.State == "PENDING"
                            ? r with { State = token.IsCancellationRequested ? "CANCELLED" : "NO_RESPONSE" }
                            : r)];
                        running = false;
                    }
                }
            }, CancellationToken.None);
            // The returned snapshot has every row PENDING and running set to true.
            return Snapshot();
        }
    }

    public ServerLatencyBatchView Read(string runId, bool stop = false)
    {
        lock (sync)
        {
            // Only the current run id is accepted, so ids from earlier runs are rejected as stale.
            if (!Guid.TryParseExact(runId, "N", out _) || runId != id)
                throw new ClientFault("LATENCY_STALE", "Проверка больше не доступна.");
            // A stop only requests cancellation; running can stay true until the worker finishes.
            if (stop) cancel?.Cancel();
            return Snapshot();
        }
    }

    /// <summary>
    /// Callers must hold sync; the copied array keeps later writes out of the returned view.
    /// </summary>
    private ServerLatencyBatchView Snapshot()
        => new(id, running, [.. results]);

    public async ValueTask DisposeAsync()
    {
        Task workerTask;
        lock (sync)
        {
            cancel?.Cancel();
            workerTask = worker;
        }
        // The worker is awaited outside the lock so that its finally block can take the lock.
        await workerTask.ConfigureAwait(false);
        lock (sync) { cancel?.Dispose(); cancel = null; }
    }
}
public static class ServicePlaceholder
{
    public static string? State(string host)
    {
        // Example: "Device-Limit.invalid." becomes "device-limit.invalid" and maps to
        // "device_limit".
        var name = host.TrimEnd('.').ToLowerInvariant();
        return name switch
        {
            "subscription-expired.invalid" or "subscription-expired.example.invalid" => "expired",
            "device-limit.invalid" or "device-limit.example.invalid" => "device_limit",
            "traffic-limit.invalid" => "traffic_limit",
            _ => null
        };
    }
    /// <summary>
    /// Hosts not recognized by State give null.
    /// </summary>
    public static IssueView? Issue(string host) => State(host) switch
    {
        "expired" => new IssueView("SUBSCRIPTION_EXPIRED_NOTICE", "endpoint", "Сервер сообщил: подписка истекла. Это служебная запись, не VPN-сервер."),
        "device_limit" => new IssueView("DEVICE_LIMIT_NOTICE", "endpoint", "Сервер сообщил: достигнут лимит устройств. Это служебная запись, не VPN-сервер."),
        "traffic_limit" => new IssueView("TRAFFIC_LIMIT_NOTICE", "endpoint", "Сервер сообщил: БС-трафик исчерпан. Это служебная запись, не VPN-сервер."),
        _ => null
    };
}
