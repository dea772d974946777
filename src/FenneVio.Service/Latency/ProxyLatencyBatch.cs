/*
 * Prepares a batch of latency probes that measure servers through local proxy engines rather than
 * by connecting to them directly. CreateAsync checks and parses each target in parallel. It
 * resolves each host name once through a shared lazy cache, leases local ports and builds one
 * tunnel configuration per address. The entries are merged in target order into a
 * LatencyBatchPlan, and its xray shards and its sing-box configuration are started as engines.
 * Targets that failed preparation keep a failure code that CheckAsync returns without probing.
 * MeasureAsync sends an HTTP GET through the matching entry's diagnostic port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Service.Latency;

internal sealed class ProxyLatencyBatch : IServerLatencyPreparedBatch, IAsyncDisposable, IServerProxyLatencyProbe, IServerLatencyNetwork
{
    /// <summary>
    /// Kept in target index order, because plan.XrayShardByEntry is indexed by position in this
    /// list and must line up with the array given to LatencyBatchPlan.Build.
    /// </summary>
    private readonly List<Entry> entries = [];
    private readonly List<IAsyncDisposable> engines = [];
    /// <summary>
    /// Keys ignore case. The Lazy makes concurrent lookups of one host share a single resolution
    /// task, and a faulted task stays cached, so later lookups of that host fail the same way.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<IPAddress[]>>> dns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps node id to a failure code. Parallel preparation workers write to it, hence the
    /// concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the xray shard indexes whose engine failed to start. Entries in those shards answer
    /// PREPARATION_FAILED.
    /// </summary>
    private readonly HashSet<int> failedShards = [];
    private LatencyBatchPlan? plan;
    private bool disposed;
    public static Task<IServerLatencyPreparedBatch> PrepareAsync(
        IReadOnlyList<ServerLatencyTarget> targets,
        CancellationToken token) => CreateAsync(
            targets,
            new ProtectedRuntime(),
            static (host, ct) => Dns.GetHostAddressesAsync(host, ct),
            token);

    /// <summary>
    /// A failure in one target only records a code for that node. The batch as a whole fails when
    /// the caller cancels, when runtime validation fails or when the sing-box engine fails to
    /// start.
    /// </summary>
    internal static async Task<IServerLatencyPreparedBatch> CreateAsync(
        IReadOnlyList<ServerLatencyTarget> targets,
        IProxyBatchRuntime runtime,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve,
        CancellationToken token)
    {
        var batch = new ProxyLatencyBatch();
        var prepared = new ConcurrentDictionary<int, List<Entry>>();
        try
        {
            runtime.Validate();
            // At most eight targets are prepared at once. Results are keyed by target index so the
            // original order can be restored afterwards.
            await Parallel.ForEachAsync(Enumerable.Range(0, targets.Count), new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = token }, async (index, ct) =>
            {
                var target = targets[index];
                var own = new List<Entry>();
                try
                {
                    if (target.ConnectionUri is null
                        || target.Port is < 1 or > 65535
                        || target.Host.Length is > 253 or 0
                        || Uri.CheckHostName(target.Host) == UriHostNameType.Unknown)
                        throw new ClientFault("LATENCY_TARGET_INVALID", "Некорректный сервер для проверки пинга.");
                    // The URI bytes are zeroed even if parsing throws. Single() throws unless
                    // exactly one node is parsed, which ends in PREPARATION_FAILED.
                    var uriBytes = System.Text.Encoding.UTF8.GetBytes(target.ConnectionUri);
                    Node node;
                    try
                    {
                        node = SubscriptionParser.Parse(uriBytes).Nodes.Single();
                    }
                    finally
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(uriBytes);
                    }
                    // The parsed node must agree with the target's stated host, port and protocol.
                    if (node.Host != target.Host || node.Port != target.Port || node.Protocol != target.Protocol)
                        throw new ClientFault("LATENCY_TARGET_INVALID", "Некорректный сервер для проверки пинга.");
                    IPAddress[]? group = null;
                    IPAddress[] addresses;
                    // An auto-selection node yields one entry keyed by IPAddress.Any. Its resolved
                    // group goes into the tunnel configuration, and the group's lookups also go
                    // through the shared cache.
                    if (node.AutoSelection is not null)
                    {
                        TunnelNode.Validate(node);
                        group = await NodeEndpointResolver.ResolveAsync(node, ct,
                            (host, c) => ResolveOnceAsync(host, batch, resolve, token, c));
                        addresses = [IPAddress.Any];
                    }
                    else
                    {
                        var resolved = await ResolveOnceAsync(node.Host, batch, resolve, token, ct);
                        // An empty result or more than 16 addresses is treated as a DNS failure.
                        if (resolved.Length is > 16 or 0)
                            throw new SocketException();
                        // A single non-public address blocks the whole target.
                        if (resolved.Any(a => !SubscriptionFetcher.IsPublic(a)))
                        {
                            batch.failures[target.NodeId] = "BLOCKED";
                            return;
                        }
                        // Keeps distinct addresses, IPv4 first, at most two. For example, [v6a,
                        // v4b, v4b] becomes [v4b, v6a].
                        addresses = resolved.Distinct().OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).Take(2).ToArray();
                    }
                    foreach (var address in addresses)
                    {
                        // If building fails, the lease is released here. Once the lease is added
                        // to own, the finally block owns it instead.
                        var ports = ProbePortLease.Acquire();
                        try
                        {
                            // Fresh random credentials are made for each entry. The diagnostic
                            // password is kept so MeasureAsync can authenticate.
                            var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                            var bridgePassword = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                            var planned = TunnelConfigBuilder.Build(node, group?.First(a => a is not null) ?? address,
                                ports.Bridge, bridgePassword, ports.Diagnostic, password, false, TunnelProtocol.InterfaceName,
                                null, new NetworkSettings { IpMode = "dual" }, group);
                            own.Add(new Entry(target.NodeId, address, ports, password, planned));
                        }
                        catch
                        {
                            ports.Dispose();
                            throw;
                        }
                    }
                    // Clearing own hands the entries over to prepared, so the finally block below
                    // does not dispose them. On any exception, the entries built so far are
                    // released.
                    prepared[index] = own;
                    own = [];
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (SocketException)
                {
                    batch.failures[target.NodeId] = "DNS_FAILED";
                }
                catch (OperationCanceledException)
                {
                    batch.failures[target.NodeId] = "DNS_FAILED";
                }
                catch (Exception)
                {
                    batch.failures[target.NodeId] = "PREPARATION_FAILED";
                }
                finally
                {
                    foreach (var e in own) { e.Plan.Dispose(); e.Ports.Dispose(); }
                }
            });
            foreach (var pair in prepared.OrderBy(p => p.Key)) batch.entries.AddRange(pair.Value);
            prepared.Clear();
            if (batch.entries.Count == 0)
                return batch;
            // The batch plan is built from all the entry configurations, and each entry's own
            // configuration is then disposed.
            batch.plan = LatencyBatchPlan.Build(batch.entries.Select(e => e.Plan).ToArray());
            foreach (var e in batch.entries) e.Plan.Dispose();
            // Each xray shard starts on its own, and a failed start marks only that shard. A
            // failure in the single sing-box engine below fails the whole batch.
            for (var shard = 0; shard < batch.plan.Xray.Count; shard++)
            {
                try
                {
                    await StartAsync("xray", batch.plan.Xray[shard], token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    batch.failedShards.Add(shard);
                }
            }
            await StartAsync("singbox", batch.plan.SingBox, token);
            return batch;
        }
        catch
        {
            // Before the merge, prepared still holds the built entries so they can be released.
            // After the merge it was cleared, so nothing is added twice.
            foreach (var pair in prepared) batch.entries.AddRange(pair.Value);
            await batch.DisposeAsync();
            throw;
        }

        // Each engine start has a 12-second deadline linked to the caller's token. A started
        // engine is recorded so DisposeAsync stops it.
        async Task StartAsync(string core, CompiledOutbound config, CancellationToken token)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            batch.engines.Add(await runtime.StartAsync(core, config, deadline.Token));
        }
    }

    /// <summary>
    /// A recorded failure is returned without probing. Otherwise the generic probe uses this batch
    /// as both its network and its proxy probe, which routes it to ResolveAsync and MeasureAsync
    /// here.
    /// </summary>
    public async Task<ServerLatencyView> CheckAsync(ServerLatencyTarget target, CancellationToken token, string proxyMode)
    {
        if (failures.TryGetValue(target.NodeId, out var failure))
            return new(target.NodeId, "proxy_get", failure, null, proxyMode);
        return await new ServerLatencyProbe(this, this).CheckAsync(target, token, "proxy_get", proxyMode);
    }

    /// <summary>
    /// Answers only hosts resolved during preparation, and any other host fails with a
    /// SocketException. WaitAsync lets the caller stop waiting without cancelling the shared task.
    /// </summary>
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken token) =>
        dns.TryGetValue(host, out var task) ? task.Value.WaitAsync(token) : Task.FromException<IPAddress[]>(new SocketException());

    /// <summary>
    /// Probing an address directly is refused, so measurement must go through the proxy overload
    /// below.
    /// </summary>
    public Task<int?> MeasureAsync(IPAddress address, int port, string method, CancellationToken token)
        => throw new InvalidOperationException("DIRECT_PROBE_NOT_ALLOWED");

    public async Task<int?> MeasureAsync(ServerLatencyTarget target, IPAddress endpoint,
        CancellationToken token, string proxyMode = "keep_alive")
    {
        token.ThrowIfCancellationRequested();
        if (disposed) throw new ServerLatencyFailure("PREPARATION_FAILED");
        // The entry is found by node id and endpoint. Its position selects the xray shard to
        // check.
        var index = entries.FindIndex(e => e.NodeId == target.NodeId && e.Address.Equals(endpoint));
        if (index < 0 || plan is null || failedShards.Contains(plan.XrayShardByEntry[index]))
            throw new ServerLatencyFailure("PREPARATION_FAILED");
        var entry = entries[index];
        // Counts the connections the handler opens. GetAsync reads the count through Volatile.
        var connections = 0;
        using var client = new HttpClient(ProxyGetLatencyProbe.Handler(
            entry.Ports.Diagnostic,
            entry.Password,
            () => Interlocked.Increment(ref connections))) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        return await ProxyGetLatencyProbe.GetAsync(
            client,
            token,
            proxyMode,
            () => Volatile.Read(in connections));
    }

    /// <summary>
    /// The disposed flag makes a second call do nothing. Leases and plans are released in the
    /// finally block even if stopping an engine throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        try { await Task.WhenAll(engines.Select(e => e.DisposeAsync().AsTask())); }
        finally
        {
            foreach (var e in entries) { e.Plan.Dispose(); e.Ports.Dispose(); }
            plan?.Dispose();
            entries.Clear(); engines.Clear(); dns.Clear();
        }
    }

    /// <summary>
    /// The cached task depends only on the outer token plus a five-second deadline. The worker's
    /// own token is not passed into it. IP literals skip resolution.
    /// </summary>
    private static async Task<IPAddress[]> ResolveOnceAsync(
        string host, ProxyLatencyBatch batch, Func<string, CancellationToken, Task<IPAddress[]>> resolve,
        CancellationToken outer, CancellationToken token)
        => await batch.dns.GetOrAdd(host, name => new Lazy<Task<IPAddress[]>>(async () =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(outer);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            if (IPAddress.TryParse(name, out var literal)) return [literal];
            return await resolve(name, deadline.Token);
        })).Value;

    private sealed record Entry(string NodeId, IPAddress Address, ProbePortLease Ports,
        string Password, TunnelConfigurations Plan);

    /// <summary>
    /// Runs engines from a fixed directory under Program Files. StartAsync verifies the core binary
    /// before starting it and disposes the process if the start fails.
    /// </summary>
    private sealed class ProtectedRuntime : IProxyBatchRuntime
    {
        private readonly string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FENNEVIO", "Tunnel");

        public void Validate() => EngineAssets.RequireProtectedInstallation(directory);

        public async Task<IAsyncDisposable> StartAsync(string core, CompiledOutbound config, CancellationToken token)
        {
            var engine = new EngineProcess();
            try
            {
                await engine.StartAsync(EngineAssets.Verify(directory, core), config, token);
                return engine;
            }
            catch
            {
                await engine.DisposeAsync();
                throw;
            }
        }
    }
}
