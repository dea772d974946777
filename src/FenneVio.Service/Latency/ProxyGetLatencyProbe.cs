/*
 * Measures a server's latency by starting local tunnel engines for one parsed node and timing HTTP
 * GETs sent through their loopback SOCKS5 listener. MeasureAsync checks the target, parses its
 * connection URI, leases two loopback ports, builds a tunnel plan with random passwords and starts
 * the engines. GetAsync then times requests over an HttpClient built by Handler, trying each entry
 * of Targets in turn. ProbePortLease keeps a process-wide set of leased ports so concurrent probes
 * never get the same port. Failures surface as ServerLatencyFailure codes, and when every target
 * fails the highest-ranked code by Severity is reported.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using FenneVio.Core;

namespace FenneVio.Service.Latency;

/// <summary>
/// Holds two OS-assigned loopback ports; the static set is shared by every lease and guarded by
/// sync, so a leased port is skipped by other Acquire calls until Dispose.
/// </summary>
internal sealed class ProbePortLease : IDisposable
{
    private static readonly object sync = new();
    private static readonly HashSet<int> reserved = [];
    private bool disposed;

    /// <summary>
    /// Number of ports held by undisposed leases, two distinct ports per lease.
    /// </summary>
    internal static int InUseCount
    {
        get { lock (sync) return reserved.Count; }
    }

    internal int Bridge { get; }

    internal int Diagnostic { get; }

    private ProbePortLease(int bridge, int diagnostic)
    {
        Bridge = bridge;
        Diagnostic = diagnostic;
    }

    internal static ProbePortLease Acquire()
    {
        lock (sync)
        {
            var bridge = Reserve();
            // If the second reservation throws, the first port is removed from the set again so a
            // failed Acquire holds nothing.
            try { return new ProbePortLease(bridge, Reserve()); }
            catch { reserved.Remove(bridge); throw; }
        }
    }

    /// <summary>
    /// Binds a listener to port 0 so the OS picks a free loopback port, reads that port, and stops
    /// the listener in finally; ports already leased in this process are retried, and after 256
    /// attempts PREPARATION_FAILED is thrown.
    /// </summary>
    private static int Reserve()
    {
        for (var attempt = 0; attempt < 256; attempt++)
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            try
            {
                listener.Start();
                var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                if (reserved.Add(port)) return port;
            }
            finally { listener.Stop(); }
        }
        throw new ServerLatencyFailure("PREPARATION_FAILED");
    }

    public void Dispose()
    {
        lock (sync)
        {
            // Repeated Dispose calls do nothing, so a port already freed and leased again
            // elsewhere is not removed a second time.
            if (disposed) return;
            disposed = true;
            reserved.Remove(Bridge);
            reserved.Remove(Diagnostic);
        }
    }
}

/// <summary>Synthetic proxy-only GET over a loopback connection-bound tunnel instance.</summary>
public sealed class ProxyGetLatencyProbe : IServerProxyLatencyProbe, IServerProxyLatencyBatchFactory
{
    /// <summary>
    /// Probe URLs tried in order by GetAsync; the next one is used only after the previous one
    /// fails.
    /// </summary>
    public static IReadOnlyList<Uri> Targets { get; } =
    [
        new("https://www.gstatic.com/generate_204"),
        new("https://cp.cloudflare.com/generate_204"),
    ];

    public Task<IServerLatencyPreparedBatch> PrepareAsync(
        IReadOnlyList<ServerLatencyTarget> targets,
        CancellationToken token) => ProxyLatencyBatch.PrepareAsync(targets, token);

    public static Uri Target => Targets[0];

    public static SocketsHttpHandler Handler(
        int port,
        string password,
        Action? connected = null)
    {
        // SOCKS5 username/password authentication sends the password with a one-byte length, hence
        // the 255-byte UTF-8 limit; ports below 1024 are refused as well.
        if (port is < 1024 or > 65535 || string.IsNullOrEmpty(password)
            || System.Text.Encoding.UTF8.GetByteCount(password) > 255)
        {
            throw new ServerLatencyFailure("PREPARATION_FAILED");
        }

        // Redirects and cookies are off and only one connection per server is allowed, so
        // keep-alive mode can tell whether a request reused the pooled connection.
        return new SocketsHttpHandler
        {
            UseProxy = true,
            UseCookies = false,
            AllowAutoRedirect = false,
            Proxy = new System.Net.WebProxy($"socks5://127.0.0.1:{port}")
            {
                Credentials = new System.Net.NetworkCredential("seltenia", password),
            },
            MaxConnectionsPerServer = 1,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
            MaxResponseDrainSize = 0,
            ConnectCallback = async (context, token) =>
            {
                // With a proxy set, the handler asks this callback to connect to the proxy itself,
                // so any endpoint other than the loopback SOCKS port is refused.
                if (context.DnsEndPoint.Host != "127.0.0.1"
                    || context.DnsEndPoint.Port != port)
                {
                    throw new ServerLatencyFailure("PREPARATION_FAILED");
                }

                var socket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    await socket.ConnectAsync(
                        System.Net.IPAddress.Loopback, port, token);
                    // Runs once per new TCP connection; MeasureAsync counts these calls to detect
                    // that a request opened a new connection.
                    connected?.Invoke();
                    // The stream owns the socket and closes it when disposed; the catch disposes
                    // the socket only when connecting fails.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
    }

    /// <summary>
    /// Returns milliseconds for the first target that succeeds. In fresh mode that is one request
    /// sent with Connection: close; in keep_alive mode a warm-up request opens a connection, two
    /// more requests must leave connectionCount unchanged, and their mean is returned, e.g. 40 and
    /// 47 ms give 43.5, rounded to even as 44.
    /// </summary>
    public static async Task<int?> GetAsync(
        HttpClient client,
        CancellationToken token,
        string proxyMode = "fresh",
        Func<int>? connectionCount = null)
    {
        if (proxyMode is not ("keep_alive" or "fresh")
            || proxyMode == "keep_alive" && connectionCount is null)
        {
            throw new ServerLatencyFailure("PREPARATION_FAILED");
        }

        var failure = "REQUEST_TIMEOUT";
        var keepAlive = proxyMode == "keep_alive";
        foreach (var target in Targets)
        {
            // Caller cancellation propagates out; only the per-target deadline firing becomes
            // REQUEST_TIMEOUT below.
            token.ThrowIfCancellationRequested();
            // One deadline covers every request of this exact mode.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                if (!keepAlive)
                {
                    return await RequestAsync(client, target, false, deadline.Token);
                }

                await RequestAsync(client, target, true, deadline.Token);
                // The count after the warm-up is the baseline; zero means the connect callback
                // never ran.
                var warmedConnections = connectionCount!();
                if (warmedConnections < 1)
                {
                    throw new ServerLatencyFailure("PREPARATION_FAILED");
                }

                var first = await RequestAsync(client, target, true, deadline.Token);
                if (connectionCount!() != warmedConnections)
                {
                    throw new ServerLatencyFailure("KEEPALIVE_UNAVAILABLE");
                }

                var second = await RequestAsync(client, target, true, deadline.Token);
                if (connectionCount!() != warmedConnections)
                {
                    throw new ServerLatencyFailure("KEEPALIVE_UNAVAILABLE");
                }

                return (int)Math.Clamp(
                    Math.Round((first + second) / 2.0), 1, 10_000);
            }
            catch (ServerLatencyFailure fault)
            {
                // Failures are folded by rank, e.g. PROXY_FAILED on the first target and a timeout
                // on the second still report PROXY_FAILED.
                Commit(fault.Code, ref failure);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                Commit("REQUEST_TIMEOUT", ref failure);
            }
            catch (HttpRequestException error)
            {
                Commit(
                    error.HttpRequestError == HttpRequestError.SecureConnectionError
                        ? "TLS_FAILED" : "PROXY_FAILED",
                    ref failure);
            }
        }

        // Reached only after every target failed; REQUEST_TIMEOUT remains when no caught code
        // outranks it.
        throw new ServerLatencyFailure(failure);
    }

    /// <summary>
    /// Times from sending until the response headers arrive, so reading the body is not counted;
    /// HTTP/1.1 is required so keep-alive requests run one after another on a single TCP
    /// connection.
    /// </summary>
    private static async Task<int> RequestAsync(
        HttpClient client,
        Uri target,
        bool keepAlive,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, target)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        request.Headers.ConnectionClose = !keepAlive;
        var watch = Stopwatch.StartNew();
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw new ServerLatencyFailure("HTTP_FAILED");
        // Clamped to 1..10000 ms, the same range GetAsync clamps its average to.
        var milliseconds = (int)Math.Clamp(watch.ElapsedMilliseconds, 1, 10_000);
        if (keepAlive)
        {
            // An explicit close would create a new connection.
            if (response.Headers.ConnectionClose == true)
            {
                throw new ServerLatencyFailure("KEEPALIVE_UNAVAILABLE");
            }

            // The body is read to its end, at most 16 KiB, because MaxResponseDrainSize 0 stops
            // the handler from draining it and an unread body keeps the connection from being
            // reused.
            using var stream = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[1024];
            var total = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                total += read;
                if (total > 16 * 1024)
                {
                    throw new ServerLatencyFailure("HTTP_FAILED");
                }
            }
        }

        return milliseconds;
    }

    private static void Commit(string code, ref string failure)
    {
        // A tie replaces the current code, so the later of two equally ranked codes wins;
        // REQUEST_TIMEOUT and PREPARATION_FAILED both rank 0.
        if (Severity(code) >= Severity(failure)) failure = code;
    }

    internal static int Severity(string value) => value switch
    {
        "KEEPALIVE_UNAVAILABLE" => 4,
        "HTTP_FAILED" => 3,
        "TLS_FAILED" => 2,
        "PROXY_FAILED" => 1,
        _ => 0
    };

    /// <summary>
    /// Builds the plan for a node at one fixed endpoint with both loopback listeners and dual IP
    /// mode; MeasureAsync uses it when no DNS addresses were resolved.
    /// </summary>
    public static TunnelConfigurations BuildPlan(
        Node node,
        System.Net.IPAddress endpoint,
        int bridgePort,
        string bridgePassword,
        int diagnosticPort,
        string diagnosticPassword)
        => TunnelConfigBuilder.Build(
            node,
            endpoint,
            bridgePort,
            bridgePassword,
            diagnosticPort,
            diagnosticPassword,
            false,
            TunnelProtocol.InterfaceName,
            networkSettings: new() { IpMode = "dual" });

    public async Task<int?> MeasureAsync(
        ServerLatencyTarget target,
        System.Net.IPAddress endpoint,
        CancellationToken token,
        string proxyMode = "keep_alive")
    {
        if (proxyMode is not ("keep_alive" or "fresh"))
        {
            throw new ServerLatencyFailure("PREPARATION_FAILED");
        }
        // A target without a connection URI is rejected, and unless its protocol is auto the
        // supplied endpoint must pass IsPublic.
        if (string.IsNullOrEmpty(target.ConnectionUri)
            || target.Protocol != "auto" && !SubscriptionFetcher.IsPublic(endpoint))
        {
            throw new ClientFault("LATENCY_TARGET_INVALID",
                "Сервер не прошёл проверку.");
        }

        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "FENNEVIO", "Tunnel");
        EngineAssets.RequireProtectedInstallation(installRoot);
        // The URI bytes are zeroed in finally, whether parsing succeeds or throws.
        var source = System.Text.Encoding.UTF8.GetBytes(target.ConnectionUri);
        Node node;
        try
        {
            var parsed = SubscriptionParser.Parse(source);
            // Single throws unless the URI yields exactly one node.
            node = parsed.Nodes.Single();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(source);
        }
        // The parsed node must still match the host, port and protocol the caller was given.
        if (node.Host != target.Host || node.Port != target.Port
            || node.Protocol != target.Protocol)
        {
            throw new ClientFault("LATENCY_TARGET_INVALID", "Параметры сервера изменились.");
        }

        IReadOnlyList<System.Net.IPAddress>? dnsAddresses = null;
        if (node.AutoSelection is not null)
        {
            TunnelNode.Validate(node, false);
            dnsAddresses = await NodeEndpointResolver.ResolveAsync(node, token);
            // For auto-selection nodes the endpoint argument is replaced by the first resolved
            // address, and the full list is passed to the builder as group endpoints.
            endpoint = dnsAddresses.First(a => a is not null);
        }

        // The lease and plan are disposed at method exit, after the finally below has stopped the
        // engines, so the ports stay reserved while the engines may still use them.
        using var ports = ProbePortLease.Acquire();
        var bridgePort = ports.Bridge;
        var diagnosticPort = ports.Diagnostic;
        // 32 random bytes give a 64-character hex password, well inside Handler's 255-byte limit.
        var bridgePassword = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var diagnosticPassword = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        using var plan = dnsAddresses is not null
            ? TunnelConfigBuilder.Build(
                node, endpoint, bridgePort, bridgePassword,
                diagnosticPort, diagnosticPassword, false, TunnelProtocol.InterfaceName,
                networkSettings: new() { IpMode = "dual" },
                groupEndpoints: dnsAddresses)
            : BuildPlan(node, endpoint, bridgePort, bridgePassword,
                diagnosticPort, diagnosticPassword);
        var sing = new EngineProcess();
        var xray = new EngineProcess();
        try
        {
            using (var startup = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // One 12-second budget covers starting both engines; its expiry becomes
                // START_TIMEOUT while caller cancellation propagates unchanged.
                startup.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    // Xray is started first and only when the plan has an Xray config, then
                    // sing-box.
                    if (plan.Xray is not null)
                    {
                        await xray.StartAsync(EngineAssets.Verify(installRoot, "xray"),
                            plan.Xray, startup.Token);
                    }

                    await sing.StartAsync(EngineAssets.Verify(installRoot, "singbox"),
                        plan.SingBox, startup.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new ServerLatencyFailure("START_TIMEOUT");
                }
            }

            var connections = 0;
            // The client goes through the diagnostic listener; the counter is bumped with
            // Interlocked in the connect callback and read with Volatile, since the two may run on
            // different threads.
            using var http = new HttpClient(Handler(diagnosticPort, diagnosticPassword,
                () => Interlocked.Increment(ref connections)))
            {
                // No client-wide timeout, because GetAsync applies its own 10-second deadline per
                // target.
                Timeout = Timeout.InfiniteTimeSpan
            };
            return await GetAsync(http, token, proxyMode,
                () => Volatile.Read(ref connections));
        }
        finally
        {
            // Both engines are disposed together on every exit path, including when xray was never
            // started.
            await Task.WhenAll(sing.DisposeAsync().AsTask(), xray.DisposeAsync().AsTask());
        }
    }
}
