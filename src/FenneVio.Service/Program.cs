/*
 * Runs a per-user host process that serves a local UI over a named pipe and drives a separate
 * tunnel service and the Windows system proxy on that UI's behalf. Main reads a single
 * command-line mode, and some modes are one-shot helpers that exit early: a shutdown client, a
 * readiness probe, proxy restore and subscription removal. A per-user mutex guards all remaining
 * modes. In console mode the host restores any leftover proxy state and starts a one-minute
 * subscription refresh loop and a ten-second status poller. It then answers one pipe client at a
 * time until a shutdown request, Ctrl+C or the exit of the verified parent UI cancels the shared
 * stop token. Every access to the tunnel and to the connection state held in local variables goes
 * through tunnelGate, and the final block stops any lease and restores the proxy before the
 * process exits.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using FenneVio.Contracts;
using FenneVio.Core;
using FenneVio.Service;
using FenneVio.Service.Latency;

internal class Program
{
    /// <summary>
    /// Exit codes: 0 means success or a quiet duplicate instance, 1 means an action was not
    /// confirmed, 2 means an invalid argument or environment, and 3 means a failed identity or
    /// parent check.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Acts as a client of an already running host and asks it to stop, then reports whether
        // the stop was confirmed.
        if (args.Length == 1 && args[0] == "--shutdown-client")
        {
            try
            {
                // The 40-second budget covers connect, write and read, and it outlasts the
                // server's 35-second limit per exchange, so a slow shutdown reply still arrives
                // here.
                using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                // CurrentUserOnly only connects to a pipe owned by the same user, and the
                // Impersonation level lets the server run as this client to compare its SID with
                // its own.
                await using var pipe = new NamedPipeClientStream(
                    ".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
                // Connecting waits at most 3000 ms; a timeout, like any other failure here, lands
                // in the catch below and returns 1.
                await pipe.ConnectAsync(3000, shutdown.Token);
                var request = new Request { Operation = "shutdown" };
                await Framing.WriteAsync(pipe, request, shutdown.Token);
                var reply = await Framing.ReadAsync<Reply>(pipe, shutdown.Token);
                // The reply must both succeed and echo this request's id; anything else counts as
                // unconfirmed.
                if (!reply.Ok || reply.RequestId != request.RequestId)
                    return 1;
                Console.WriteLine("SELTENIA user host stopped its own connection.");
                return 0;
            }
            catch (Exception)
            {
                Console.WriteLine("SELTENIA shutdown not confirmed.");
                return 1;
            }
        }

        // Probes the tunnel service up to 5 times, 500 ms apart, under a 15-second cap. It
        // succeeds only when the service is reachable, disconnected and holds no lease; errors and
        // timeouts end in "not confirmed".
        if (args.Length == 1 && args[0] == "--inspect-tunnel")
        {
            using var inspection = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    var status = await new TunnelClient().StatusAsync(inspection.Token);
                    if (status.Available && status.State == "disconnected" && status.LeaseId is null)
                    {
                        Console.WriteLine("SELTENIA_SERVICE_READY_NO_CONNECTION");
                        return 0;
                    }
                    await Task.Delay(500, inspection.Token);
                }
            }
            catch (Exception)
            {
            }
            Console.WriteLine("SELTENIA_SERVICE_READINESS_NOT_CONFIRMED");
            return 1;
        }

        // Each mode needs exactly one argument, and the safe-test mode is recognised only in the
        // safe profile.
        var ipcSelfTest = args.Length == 1 && args[0] == "--ipc-self-test";
        var importOnly = args.Length == 1 && args[0] == "--sandbox-import-only";
        var safeTest = Protocol.IsSafeProfile && args.Length == 1 && args[0] == "--safe-test";
        var restoreProxy = args.Length == 1 && args[0] == "--restore-proxy";
        var forgetSubscriptions = args.Length == 1 && args[0] == "--forget-subscriptions";
        // Import-only mode exits with 2 unless it runs under the Windows Sandbox account name.
        if (importOnly && Environment.UserName != "WDAGUtilityAccount") return 2;
        // In these modes the tunnel service is never contacted, and the proxy is touched only if
        // the restore-proxy mode asks for it.
        var noTunnel = ipcSelfTest || importOnly || Protocol.IsSafeProfile;
        // Any invocation that is not one of the special modes must be exactly the console
        // argument; anything else prints usage and returns 2.
        if (!ipcSelfTest && !importOnly && !safeTest && !restoreProxy && !forgetSubscriptions)
            if (args.Length != 1 || args[0] != "--console")
            {
                Console.Error.WriteLine("SELTENIA user host: --console, or --sandbox-import-only inside Windows Sandbox.");
                return 2;
            }
        // The caller's SID is part of the mutex name and is the only identity allowed on the pipe,
        // so a process without one cannot start.
        var currentUser = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("IDENTITY_REQUIRED");
        var testId = ipcSelfTest ? Environment.GetEnvironmentVariable("SELTENIA_IPC_TEST_ID") : null;
        // The self-test id must be 32 hex digits without dashes. It suffixes the pipe name, the
        // mutex and the data directory, so a self-test cannot meet a real host.
        if (ipcSelfTest && !Guid.TryParseExact(testId, "N", out _)) return 3;
        var clientPipeName = ipcSelfTest ? Protocol.PipeName + "." + testId : Protocol.PipeName;
        // The mutex is session-local and unique per user, per profile and per test id; outside
        // self-test the id is null and adds nothing to the name.
        using var instance = new Mutex(true, @"Local\SELTENIA.VPN.v3.Host." + (Protocol.IsSafeProfile ? "Safe." : "") + currentUser + testId, out var first);
        // When another instance holds the mutex, console, self-test and safe-test runs exit 0
        // quietly. Restore and forget report 1 because they do not run beside it.
        if (!first)
        {
            if (forgetSubscriptions)
                Console.WriteLine("SELTENIA_CLOSE_CLIENT_FIRST");
            return restoreProxy || forgetSubscriptions ? 1 : 0;
        }
        if (forgetSubscriptions)
        {
            try
            {
                // This directory must match hostDirectory below, or the host and this maintenance
                // step would work on different stores.
                await SubscriptionMaintenance.ForgetAsync(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", Protocol.IsSafeProfile ? "Client-Safe-v1" : "Client-v2"));
                Console.WriteLine("SELTENIA_SUBSCRIPTIONS_CLEARED_DEVICE_ID_PRESERVED");
                return 0;
            }
            catch (ClientFault error) when (error.Code == "SUBSCRIPTION_SELECTION_REQUIRED")
            {
                Console.WriteLine("SELTENIA_MULTIPLE_SUBSCRIPTIONS_SELECT_IN_APP");
                return 1;
            }
            catch (Exception)
            {
                Console.WriteLine("SELTENIA_SUBSCRIPTION_REMOVAL_NOT_CONFIRMED");
                return 1;
            }
        }

        // This is the single token that ends the accept loop, the refresh loop, the status poller
        // and the parent watcher.
        using var stop = new CancellationTokenSource();
        // Cancelling the Ctrl+C event keeps the process alive, so the final block can still stop
        // the lease and restore the proxy.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Process? parentApp = null;
        if (!ipcSelfTest)
        {
            var text = Environment.GetEnvironmentVariable("SELTENIA_UI_PID");
            if (text is not null)
            {
                // Binds the host to a UI process only after the pid's start time matches and its
                // executable is one of the two accepted paths. Any exception, such as an exited
                // process or an unreadable main module, returns 3.
                try
                {
                    // When SELTENIA_UI_PID is set, both it and SELTENIA_UI_START_TICKS must parse,
                    // or the host refuses to start.
                    if (!int.TryParse(text, out var pid) || !long.TryParse(Environment.GetEnvironmentVariable("SELTENIA_UI_START_TICKS"), out var expectedStart)) return 3;
                    parentApp = Process.GetProcessById(pid);
                    // The accepted executables are the installed UI one directory above the host
                    // and a second build under the sibling app folder.
                    var uiPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "FENNEVIO.exe"));
                    var devPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "app", "FenneVio.App.exe"));
                    // Because && binds tighter than ||, this fails on a start-time mismatch, or
                    // when the path matches neither location. Example: a correct path with
                    // different start ticks returns 3, which rejects a pid that has been reused.
                    if (parentApp.StartTime.ToUniversalTime().Ticks != expectedStart
                        || !string.Equals(parentApp.MainModule?.FileName, uiPath, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(parentApp.MainModule?.FileName, devPath, StringComparison.OrdinalIgnoreCase)) return 3;
                }
                catch (Exception) { return 3; }
            }
        }
        // When the verified parent exits, this cancels stop. If stop fires first, the wait is
        // cancelled and the task ends quietly.
        var watcher = parentApp is null ? Task.CompletedTask : Task.Run(async () =>
        {
            try { await parentApp.WaitForExitAsync(stop.Token); stop.Cancel(); } catch (OperationCanceledException) { }
        });
        var hostDirectory = ipcSelfTest ? Path.Combine(AppContext.BaseDirectory, "ipc-selftest-" + testId) : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", Protocol.IsSafeProfile ? "Client-Safe-v1" : "Client-v2");
        // The proxy lease pairs the Windows proxy settings with an encrypted journal stored in the
        // host directory.
        var proxy = new SystemProxyLease(new WindowsProxySettings(), new EncryptedProxyJournal(hostDirectory));
        string? proxyFault = null;
        // Restores the proxy at startup whenever the tunnel is in use, and always in restore-proxy
        // mode, which then exits with the result. A failure is kept in proxyFault.
        if (!noTunnel || restoreProxy)
        {
            try { proxy.Restore(); }
            catch (Exception error) { proxyFault = error is ClientFault fault ? fault.Code : "PROXY_RECOVERY_REQUIRED"; }
            if (restoreProxy)
            {
                Console.WriteLine(proxyFault ?? "PROXY_RESTORED_OR_UNCHANGED");
                return proxyFault is null ? 0 : 1;
            }
        }
        // Per-run state follows. binding and activeConnection describe the lease this host
        // started, connectionMode keeps the last chosen mode and is not reset on disconnect, and
        // sessionInvalidationCode lasts until the next connect.
        using var fetcher = new SubscriptionFetcher();
        var manager = new SubscriptionManager(new EncryptedVault(hostDirectory), fetcher);
        await using var latencySession = new ServerLatencySession(new ServerLatencyProbe(null, new ProxyGetLatencyProbe()), stop.Token);
        var tunnel = new TunnelClient();
        // tunnelGate serialises pipe requests and the poller over the tunnel and the state below.
        // SemaphoreSlim is not reentrant, so StatusAsync must never be called while the gate is
        // held.
        var tunnelGate = new SemaphoreSlim(1, 1);
        (string Source, string Node, string Fingerprint, bool Proxy)? binding = null;
        ActiveConnectionView? activeConnection = null;
        var connectionMode = "none";
        string? sessionInvalidationCode = null;
        var sessionParametersPending = false;
        // A successful restore clears proxyFault, which lifts the block on connect and on status
        // reporting.
        void RestoreProxy()
        {
            try { proxy.Restore(); proxyFault = null; } catch (Exception error) { proxyFault = error is ClientFault fault ? fault.Code : "PROXY_RECOVERY_REQUIRED"; }
        }
        // Restores the proxy before touching the lease, then sends stop when a lease exists or an
        // earlier cleanup was incomplete. Local state is cleared either way. With waitForRelease
        // it polls every 100 ms until the state leaves "disconnecting" or the token is cancelled.
        async Task StopLeaseAsync(CancellationToken token, bool waitForRelease = false)
        {
            RestoreProxy();
            var cleanup = await tunnel.StatusAsync(token);
            if (cleanup.LeaseId is not null || cleanup.Code == "CLEANUP_INCOMPLETE")
                cleanup = await tunnel.SendAsync(new TunnelRequest { Operation = "stop", LeaseId = cleanup.LeaseId }, token);
            binding = null; activeConnection = null; sessionParametersPending = false;
            while (waitForRelease && cleanup.State == "disconnecting")
            {
                await Task.Delay(100, token);
                cleanup = await tunnel.StatusAsync(token);
            }
        }
        // Reconciles the service's lease with the host's records: it checks the session, applies
        // or withdraws the system proxy, and clears state once no lease remains. It runs under
        // tunnelGate through StatusAsync.
        async Task<TunnelView> ReadTunnelAsync(CancellationToken token)
        {
            // Without a tunnel, a fixed "unavailable" view names the reason: safe profile,
            // import-only, or a missing system service.
            if (noTunnel)
                return new TunnelView(false, "unavailable", Protocol.IsSafeProfile ? "SAFE_TEST_MODE" : importOnly ? "IMPORT_ONLY" : "SYSTEM_SERVICE_MISSING", null, null, null, "NOT_REQUIRED");
            var current = await tunnel.StatusAsync(token);
            var lease = current.LeaseId;
            if (lease is not null)
            {
                // A lease with no binding is not checked by the manager; it gets a default check
                // that carries the session-check-failed code.
                var check = new SessionCheck("SOURCE_SESSION_CHECK_FAILED", false);
                if (binding is { } b)
                    check = await manager.CheckSessionAsync(b.Source, b.Node, b.Fingerprint, token);
                sessionParametersPending = check.ParametersPending;
                if (check.InvalidationCode is { } code)
                {
                    sessionInvalidationCode = code;
                    RestoreProxy();
                    current = await tunnel.SendAsync(check.LeaseRequest(lease), token);
                }
                else
                {
                    // A valid check also yields a request for the lease, and its reply becomes the
                    // current view.
                    current = await tunnel.SendAsync(check.LeaseRequest(lease), token);
                    // The proxy is activated only once the tunnel reports connected and the
                    // binding asked for it. While recovery is pending, the host only verifies that
                    // the settings are still its own.
                    if (current.State == "connected" && binding is { Proxy: true })
                    {
                        try
                        {
                            if (!proxy.PendingRecovery) proxy.Activate(current.SystemProxyPort ?? throw new ClientFault("PROXY_PORT_INVALID", "Служба не выдала порт системного прокси."));
                            else if (!proxy.Owned()) throw new ClientFault("PROXY_RESTORE_CONFLICT", "Настройки прокси изменены другим приложением.");
                        }
                        catch (Exception error)
                        {
                            // Any activation failure records the fault, restores the proxy, stops
                            // the lease and reports a faulted view.
                            var applyFailure = error is ClientFault fault ? fault.Code : "PROXY_APPLY_FAILED";
                            proxyFault = applyFailure;
                            RestoreProxy();
                            await tunnel.SendAsync(new TunnelRequest { Operation = "stop", LeaseId = lease }, token);
                            current = new TunnelView(true, "faulted", proxyFault ?? applyFailure, null, null, null, "NOT_REQUIRED");
                        }
                    }
                }
            }
            // Once no lease remains, the binding is dropped, with the proxy restored first if that
            // binding used it.
            if (current.LeaseId is null)
            {
                if (binding?.Proxy == true) RestoreProxy();
                binding = null;
                activeConnection = null;
                sessionParametersPending = false;
            }
            // The stored invalidation code fills in the failure code only when the service reports
            // an invalidated session and gave no code of its own.
            if (sessionInvalidationCode is not null && current.Code == "SOURCE_SESSION_INVALIDATED")
                current = current with { FailureCode = current.FailureCode ?? sessionInvalidationCode };
            // A pending proxy fault overrides the whole view as unavailable, so CanConnect is
            // false until a restore succeeds.
            return proxyFault is not null ? new TunnelView(false, "faulted", proxyFault, null, null, null, "NOT_REQUIRED") : current;
        }
        // Takes the gate, reconciles the tunnel and overlays the result on the manager's catalog.
        // Connecting is allowed only when the service is available, not mid-cleanup and not
        // disconnecting.
        async Task<CatalogView> StatusAsync(CancellationToken token)
        {
            await tunnelGate.WaitAsync(token);
            try
            {
                var view = await ReadTunnelAsync(token);
                return await manager.StatusAsync(token) with
                {
                    CanConnect = view.Available && view.Code != "CLEANUP_INCOMPLETE" && view.State != "disconnecting",
                    ConnectionState = view.State,
                    ConnectionMessage = TunnelClient.Message(view.Code),
                    ConnectionCode = view.Code,
                    ConnectionMode = connectionMode,
                    FailureCode = view.FailureCode,
                    CleanupCode = view.CleanupCode,
                    BrokerVersion = view.BrokerVersion,
                    Lifecycle = view.Lifecycle,
                    ProxyConfigurationState = proxy.ConfigurationState,
                    ConnectedSeconds = view.ConnectedSeconds,
                    ConnectionParametersPending = sessionParametersPending,
                    ActiveConnection = activeConnection?.ForState(view.State, view.LeaseId is not null && binding is not null),
                };
            }
            finally { tunnelGate.Release(); }
        }

        // The pipe ACL drops inherited rules, denies the network SID and grants full control only
        // to the host's user.
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(currentUser), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // The errors a tick of the refresh loop or the status poller may end with; the loop goes on.
        static bool Tolerated(Exception error) =>
            error is ClientFault or IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException;
        // Every minute this refreshes subscriptions that are due, except in the safe profile.
        // Tolerated errors are swallowed; any other error ends the loop and surfaces when the task
        // is awaited at exit.
        var timer = Task.Run(async () =>
        {
            using var periodic = new PeriodicTimer(TimeSpan.FromMinutes(1));
            try
            {
                while (await periodic.WaitForNextTickAsync(stop.Token))
                    try { if (!Protocol.IsSafeProfile) await manager.RefreshDueAsync(stop.Token); }
                    catch (Exception error) when (Tolerated(error)) { }
            }
            catch (OperationCanceledException) { }
        }, stop.Token);
        // Every 10 seconds this runs StatusAsync and discards the result. Proxy activation,
        // session invalidation and cleanup therefore proceed even when no client is asking.
        var statusPoller = Task.Run(async () =>
        {
            using var periodic = new PeriodicTimer(TimeSpan.FromSeconds(10));
            try
            {
                while (await periodic.WaitForNextTickAsync(stop.Token))
                {
                    try { await StatusAsync(stop.Token); }
                    catch (Exception error) when (Tolerated(error)) { }
                }
            }
            catch (OperationCanceledException) { }
        }, stop.Token);
        Console.WriteLine("SELTENIA IPC host 0.6.54 ready; tunnel capability requires protected Windows service.");
        try
        {
            try
            {
                // Each pass creates a single-instance pipe, serves exactly one request and
                // disposes the pipe, so clients are handled strictly in turn.
                while (!stop.IsCancellationRequested)
                {
                    await using var pipe = NamedPipeServerStreamAcl.Create(clientPipeName,
                        PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                        8192, 8192, security);
                    await pipe.WaitForConnectionAsync(stop.Token);
                    using var exchange = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    // Reading the request, running the operation and writing the reply share a
                    // 35-second limit, which stop can also cancel.
                    exchange.CancelAfter(TimeSpan.FromSeconds(35));
                    // requestId stays empty until a valid id is parsed, so early rejections reply
                    // with an empty id.
                    string requestId = "";
                    var stopAfterReply = false;
                    Reply response;
                    try
                    {
                        string? clientSid = null;
                        // A failed lookup or a pid of 0 is treated as a non-local client.
                        if (!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid) || clientPid == 0)
                            throw new ClientFault("IPC_LOCAL_ONLY", "Разрешены только локальные процессы.");
                        // Impersonating the client reads its SID, which must equal the host's own.
                        pipe.RunAsClient(new PipeStreamImpersonationWorker(() => clientSid = WindowsIdentity.GetCurrent().User?.Value));
                        if (clientSid != currentUser)
                            throw new ClientFault("IPC_ACCESS_DENIED", "IPC недоступен этому пользователю.");

                        // The id must be a dashless GUID and the protocol version must match
                        // exactly; otherwise the request is refused.
                        var request = await Framing.ReadAsync<Request>(pipe, exchange.Token);
                        if (!Guid.TryParseExact(request.RequestId, "N", out _))
                            throw new ClientFault("IPC_REQUEST_INVALID", "Некорректный requestId.");
                        requestId = request.RequestId;
                        if (request.ProtocolVersion != Protocol.Version)
                            throw new ClientFault("IPC_VERSION_MISMATCH", "Версии приложения и IPC несовместимы.");
                        // The flag is set before the operation runs, so the host stops after
                        // replying even when shutdown itself failed.
                        stopAfterReply = request.Operation == "shutdown";
                        response = new Reply { Ok = true, RequestId = request.RequestId };
                        switch (request.Operation)
                        {
                            case "status": response.Catalog = await StatusAsync(exchange.Token); break;
                            // An empty source id becomes "", the method defaults to proxy_get and
                            // the proxy mode to keep_alive.
                            case "latency-start":
                                if (noTunnel) throw new ClientFault("LATENCY_DISABLED", "Проверка отключена в тестовой сборке.");
                                var mode = request.LatencyMethod ?? "proxy_get";
                                response.Latency = latencySession.Start(await manager.LatencyTargetsAsync(request.SourceId ?? "", exchange.Token, mode),
                                    request.LatencyRunId, mode, request.LatencyProxyMode ?? "keep_alive");
                                break;
                            // Status and cancel both read the run by id; the flag tells the
                            // session to cancel it.
                            case "latency-status": response.Latency = latencySession.Read(request.LatencyRunId ?? "", false); break;
                            case "latency-cancel": response.Latency = latencySession.Read(request.LatencyRunId ?? "", true); break;
                            case "local-create":
                                await manager.CreateLocalAsync(request.Label, request.Kind, exchange.Token);
                                response.Catalog = await StatusAsync(exchange.Token);
                                break;
                            case "local-remove-node-preview":
                                response.Preview = await manager.PreviewRemoveLocalNodeAsync(request.SourceId ?? "", request.NodeId ?? "", exchange.Token);
                                break;
                            case "local-append-preview":
                            case "preview":
                                // The safe profile never lets a preview turn on automatic refresh.
                                if (Protocol.IsSafeProfile) request.AutoRefresh = false;
                                response.Preview = await manager.PreviewAsync(request, exchange.Token);
                                break;
                            case "compatibility-preview":
                                // A null choice is rejected, so the client must send an explicit
                                // true or false.
                                if (request.AllowHysteriaFingerprintFallback is not { } allowCompatibility)
                                    throw new ClientFault("COMPATIBILITY_CHOICE_REQUIRED",
                                        "Требуется явный выбор совместимости.");
                                response.Preview = await manager.PreviewCompatibilityAsync(
                                    request.SourceId ?? "", allowCompatibility, exchange.Token);
                                break;
                            case "commit":
                                await manager.CommitAsync(request.PreviewId ?? "", exchange.Token);
                                response.Catalog = await StatusAsync(exchange.Token);
                                break;
                            case "remove":
                                await manager.RemoveAsync(request.SourceId ?? "", exchange.Token);
                                response.Catalog = await StatusAsync(exchange.Token);
                                break;
                            case "support": response.SupportUrl = await manager.SupportLinkAsync(request.SourceId ?? "", exchange.Token); break;
                            case "website": response.WebsiteUrl = await manager.WebsiteLinkAsync(request.SourceId ?? "", exchange.Token); break;
                            case "routing-select":
                                if (request.UseProviderRouting is not { } useProvider)
                                    throw new ClientFault("ROUTING_CHOICE_REQUIRED",
                                        "Выберите профиль маршрутизации.");
                                await manager.SelectRoutingVariantAsync(request.SourceId ?? "", useProvider,
                                    request.RoutingVariantId, exchange.Token, request.RoutingMode);
                                response.Catalog = await StatusAsync(exchange.Token);
                                break;
                            case "connect":
                            {
                                if (noTunnel) throw new ClientFault(Protocol.IsSafeProfile ? "SAFE_TEST_MODE" : "SYSTEM_SERVICE_MISSING", "Эта сборка не запускает сетевую службу или системный VPN.");
                                // The plan is built before the mode check, so plan errors take
                                // precedence. The node is captured before start, so a missing node
                                // fails without starting the tunnel.
                                await tunnelGate.WaitAsync(exchange.Token);
                                try
                                {
                                    if (proxyFault is not null) throw new ClientFault(proxyFault, "Сначала требуется восстановление системного прокси.");
                                    var plan = await manager.ConnectionPlanAsync(request.SourceId ?? "", request.NodeId ?? "", request.NetworkSettings, request.UseTun, exchange.Token);
                                    if (!request.UseTun && !request.EnableSystemProxy) throw new ClientFault("CONNECTION_MODE_INVALID", "Выберите TUN или системный прокси.");
                                    var sourceBeforeStart = await manager.StatusAsync(exchange.Token);
                                    var activeAtApply = ActiveConnectionView.Capture(sourceBeforeStart, request.SourceId, request.NodeId) ??
                                        throw new ClientFault("NODE_NOT_FOUND", "Сервер больше не доступен в подписке.");
                                    var current = await tunnel.SendAsync(new TunnelRequest { Operation = "start", ConnectionUri = plan.ConnectionText,
                                        EnableSystemProxy = request.EnableSystemProxy, UseTun = request.UseTun, NetworkSettings = plan.NetworkSettings }, exchange.Token);
                                    // Example: UseTun false gives system_proxy, since the check
                                    // above requires the proxy then. UseTun true gives tun_proxy
                                    // with the proxy, or tun without it.
                                    connectionMode = !request.UseTun ? "system_proxy" : request.EnableSystemProxy ? "tun_proxy" : "tun";
                                    // The fingerprint of the connection text lets later session
                                    // checks detect when the node's parameters change.
                                    binding = (request.SourceId, request.NodeId, SubscriptionManager.ConnectionFingerprint(plan.ConnectionText), request.EnableSystemProxy);
                                    activeConnection = activeAtApply;
                                    sessionInvalidationCode = null;
                                    sessionParametersPending = false;
                                    // The catalog is built inline because StatusAsync would wait
                                    // on the gate held here. The proxy is applied later, by
                                    // ReadTunnelAsync, once the tunnel reports connected.
                                    response.Catalog = await manager.StatusAsync(exchange.Token) with {
                                        CanConnect = current.Available, ConnectionState = current.State,
                                        ConnectionMessage = TunnelClient.Message(current.Code), ConnectionCode = current.Code,
                                        ConnectionMode = connectionMode, FailureCode = current.FailureCode, CleanupCode = current.CleanupCode,
                                        BrokerVersion = current.BrokerVersion, Lifecycle = current.Lifecycle,
                                        ActiveConnection = activeConnection.ForState(current.State, current.LeaseId is not null) };
                                }
                                finally { tunnelGate.Release(); }
                                break;
                            }
                            case "disconnect":
                                if (noTunnel) throw new ClientFault(Protocol.IsSafeProfile ? "SAFE_TEST_MODE" : "SYSTEM_SERVICE_MISSING", "Эта сборка не управляет сетевой службой или системным VPN.");
                                // The gate is released before StatusAsync, which takes it again.
                                // DisconnectStatus decides whether the result counts as success;
                                // if not, the reply carries the connection code and message.
                                await tunnelGate.WaitAsync(exchange.Token);
                                try { await StopLeaseAsync(exchange.Token); }
                                finally { tunnelGate.Release(); }
                                response.Catalog = await StatusAsync(exchange.Token);
                                if (!DisconnectStatus.Accepted(response.Catalog, proxyFault is not null))
                                {
                                    response.Ok = false;
                                    response.Code = response.Catalog.ConnectionCode;
                                    response.Message = response.Catalog.ConnectionMessage;
                                }
                                break;
                            case "shutdown":
                                // Shutdown waits for the tunnel to leave "disconnecting". Without
                                // a tunnel it only reports status, and ShutdownStatus decides
                                // confirmation.
                                if (!noTunnel)
                                {
                                    await tunnelGate.WaitAsync(exchange.Token);
                                    try { await StopLeaseAsync(exchange.Token, true); }
                                    finally { tunnelGate.Release(); }
                                }
                                response.Catalog = await StatusAsync(exchange.Token);
                                if (!ShutdownStatus.Confirmed(response.Catalog, noTunnel, proxyFault is not null))
                                {
                                    response.Ok = false;
                                    response.Code = "OWNED_SHUTDOWN_UNCONFIRMED";
                                    response.Message = "Остановка запрошена, но восстановление сети не подтверждено.";
                                }
                                break;
                            default: throw new ClientFault("IPC_OPERATION_UNKNOWN", "Неизвестная операция IPC.");
                        }
                    }
                    catch (ClientFault operationError) { response = new Reply { Ok = false, RequestId = requestId, Code = operationError.Code, Message = operationError.Message }; }
                    catch (Exception operationError) when (
                        operationError is System.Text.Json.JsonException or InvalidDataException or IOException or
                        UnauthorizedAccessException or OperationCanceledException)
                    {
                        response = new Reply { Ok = false, RequestId = requestId, Code = "IPC_REQUEST_FAILED",
                            Message = "Запрос не выполнен. Сохранённые данные остаются в хранилище." };
                    }
                    // A reply that cannot be written because the client left or time ran out is
                    // dropped.
                    try { await Framing.WriteAsync(pipe, response, exchange.Token); } catch (Exception error) when (error is IOException or OperationCanceledException) { }
                    if (stopAfterReply) stop.Cancel();
                }
            }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Background tasks are awaited before the lease is stopped without a token, so the
            // cleanup cannot be cut short. If stopping fails, the proxy is still restored.
            stop.Cancel();
            await timer;
            await statusPoller;
            await watcher;
            if (!noTunnel)
            {
                try { await StopLeaseAsync(CancellationToken.None); }
                catch (Exception) { RestoreProxy(); }
            }
            tunnelGate.Dispose();
            parentApp?.Dispose();
        }
        return 0;
    }
}
