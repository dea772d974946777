/*
 * Runs a tunnel connection on Windows through one or two engine processes, either as a TUN adapter
 * with its own routes and DNS or as a local HTTP proxy, and proves the link works before reporting
 * success. StartConfiguredAsync resets the diagnostic fields, resolves and prechecks the node
 * endpoints, builds the engine configuration, starts xray when the configuration includes it and
 * then sing-box, waits for the adapter, and probes a target through the tunnel. HealthyAsync later
 * repeats the process and routing checks against the addresses recorded at start. StopAsync stops
 * the engines and waits for the owned adapter and routes to go away, trying one guarded adapter
 * removal. When that wait ends in SETTLING, VerifyReleasedAsync and ReconcileReleasedAsync finish
 * the release, and Lifecycle exposes the recorded status strings.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Broker;

public sealed class WindowsTunnelRuntime : ITunnelRuntime
{
    private readonly string installDirectory;
    private EngineProcess? singBox;
    private EngineProcess? xray;
    /// <summary>
    /// Network snapshot taken at start; in TUN mode HealthyAsync reports unhealthy while it is
    /// null, and Reset clears it.
    /// </summary>
    private NetworkSnapshot? before;
    private string? interfaceName;
    /// <summary>
    /// Probe target addresses proven to route through the adapter; set to empty in proxy mode,
    /// which makes HealthyAsync skip that check.
    /// </summary>
    private IPAddress[] verifiedProbeAddresses;
    private IPAddress? verifiedEndpoint;
    /// <summary>
    /// Every distinct resolved node address; all of them must stay off the adapter while more than
    /// one exists.
    /// </summary>
    private IPAddress[] verifiedEndpoints = [];
    private bool useTun;
    /// <summary>
    /// Lease on the adapter named by interfaceName, held from the TUN start until a release is
    /// confirmed; AwaitingNetworkRelease depends on it outliving both engines.
    /// </summary>
    private OwnedNetworkLease? ownedNetwork;
    private OwnedAdapterRecoveryLoop recovery = new(null);
    private string? lastReleaseBlock;
    /// <summary>
    /// Written by RemoveOwnedAdapter on a thread-pool thread, so it is read and written through
    /// Volatile.
    /// </summary>
    private AdapterRemovalResult removalDetail = new(false,"NOT_ATTEMPTED",0);
    private string singStop = "NOT_STARTED";
    private string xrayStop = "NOT_STARTED";
    private string adapterCloseWait = "NOT_REQUESTED";
    private string adapterPublication = "NOT_INSPECTED";
    private string startFailureCore = "none";
    private string startFailureStage = "NOT_FAILED";
    private int startFailureWin32Error;
    private string compatibilityState = "NOT_REQUESTED";
    private string effectiveTunStack = "none";

    public WindowsTunnelRuntime(string directory) { installDirectory=directory; CleanupCode="NOT_REQUIRED"; }
    public TunnelLifecycleView Lifecycle
    {
        get
        {
            // Volatile read pairs with the writes in RemoveOwnedAdapter, which can run
            // concurrently on another thread.
            var removal=System.Threading.Volatile.Read(in removalDetail);
            return new(
                singStop,
                xrayStop,
                recovery.Attempts>0,
                recovery.Attempts,
                recovery.Result,
                lastReleaseBlock,
                removal.Stage,
                removal.Win32Error,
                adapterCloseWait,
                adapterPublication,
                startFailureCore,
                startFailureStage,
                compatibilityState,
                effectiveTunStack,
                startFailureWin32Error);
        }
    }
    public string CleanupCode { get; private set; }
    /// <summary>
    /// True after both engines are confirmed stopped but the lease is still held, such as after
    /// StopAsync returns in SETTLING.
    /// </summary>
    public bool AwaitingNetworkRelease => singBox is null && xray is null && ownedNetwork is not null;
    public int? SystemProxyPort { get; private set; }

    public async Task StartAsync(Node node, CancellationToken token,bool enableSystemProxy=false,bool useTun=true){await StartConfiguredAsync(node,token,enableSystemProxy,useTun,new NetworkSettings());}
    public async Task StartConfiguredAsync(Node node, CancellationToken token,bool enableSystemProxy,bool useTun,NetworkSettings settings)
    {
        // At least one mode is required; this also guarantees proxyPort is assigned whenever the
        // proxy branch below runs.
        if(!useTun&&!enableSystemProxy)throw Fault("CONNECTION_MODE_INVALID");
        this.useTun=useTun;
        // Every diagnostic field is reset so Lifecycle describes only this attempt.
        CleanupCode="NOT_REQUIRED";
        recovery=new OwnedAdapterRecoveryLoop(null);
        lastReleaseBlock=null;
        removalDetail=new AdapterRemovalResult(false,"NOT_ATTEMPTED",0);
        singStop="NOT_STARTED";xrayStop="NOT_STARTED";
        adapterCloseWait="NOT_REQUESTED";
        adapterPublication="NOT_INSPECTED";
        startFailureCore="none";
        startFailureStage="NOT_FAILED";
        startFailureWin32Error=0;
        // Running processes are only inspected for a TUN start in "auto" compatibility mode;
        // otherwise the policy is given Absent. In TUN mode the chosen stack replaces the one in
        // the settings.
        var compatibility=ZapretCompatibilityPolicy.Select(settings,useTun,useTun&&settings.ZapretCompatibilityMode=="auto"
            ? ZapretProcessDetection.Read()
            : PacketFilterPresence.Absent);
        compatibilityState=compatibility.Status;
        effectiveTunStack=compatibility.Stack;
        if(useTun)settings=settings with{Stack=compatibility.Stack};
        EngineAssets.RequireProtectedInstallation(installDirectory);TunnelNode.Validate(node,false);
        IPAddress[] addressList=await NodeEndpointResolver.ResolveAsync(node,token);
        // Null and duplicate addresses are dropped; the first remaining address becomes the
        // primary endpoint handed to the configuration builder.
        IPAddress[] addresses=[.. addressList.Where(a=>a is not null).Distinct()];
        IPAddress primaryEndpoint=addresses[0];
        verifiedEndpoints=addresses;
        before=await NetworkGuard.CaptureAsync(token);
        // Snapshot and preflight happen before anything is launched, so a failing network check
        // leaves no engine or lease behind.
        if(useTun)NetworkGuard.Preflight(before,[.. addresses,IPAddress.Parse("1.1.1.1")]);
        // Port 0 lets the OS pick a free loopback port. The loops keep the three ports distinct, and proxyPort
        // stays null without the system proxy. Both secrets are 32 random bytes, giving 64 hex
        // characters.
        int bridgePort=FreePort(),probePort=FreePort();while(bridgePort==probePort)probePort=FreePort();int? proxyPort=null;if(enableSystemProxy)do proxyPort=FreePort();while(proxyPort==bridgePort||proxyPort==probePort);string secret=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),probe=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Eight random bytes give a 16-hex-character suffix, so each start gets its own adapter
        // name for the lease and the lookups below to match on.
        interfaceName="FENNEVIO-v3-"+Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        // The unfiltered resolver result is passed only for nodes with AutoSelection; other nodes
        // pass null.
        using var configuration=TunnelConfigBuilder.Build(node,primaryEndpoint,bridgePort,secret,probePort,probe,useTun,interfaceName,proxyPort,settings,node.AutoSelection is null?null:addressList);
        if(configuration.Xray is not null){
            xray=new EngineProcess();xrayStop="RUNNING";await StartEngineAsync(xray,EngineAssets.Verify(installDirectory,"xray"),configuration.Xray,"xray",token);
        }
        // The status is set before launch so StopAsync and Lifecycle treat sing-box as started
        // even if the launch throws.
        singBox=new EngineProcess();singStop="RUNNING";
        if(useTun){
            // A second preflight catches network changes that happened while xray was starting.
            var preSingBoxNetwork=await NetworkGuard.CaptureAsync(token);
            NetworkGuard.Preflight(preSingBoxNetwork,[.. addresses,IPAddress.Parse("1.1.1.1")]);
        }
        string singBoxPath=EngineAssets.Verify(installDirectory,"singbox");
        if(useTun){
            // The lease exists before sing-box creates the adapter, so a failure anywhere after
            // launch still leaves StopAsync something to release.
            ownedNetwork=new OwnedNetworkLease(interfaceName);
            CleanupCode="PENDING";
        }
        await StartEngineAsync(singBox,singBoxPath,configuration.SingBox,"singbox",token);
        InterfaceState? adapter=null;
        // Polls at most 20 times with 250 ms pauses, about 5 seconds; in proxy mode the condition
        // is false and the loop never runs. An engine exit aborts the wait at once.
        for(int attempt=0;useTun&&attempt<20&&adapter is null;attempt++){
            token.ThrowIfCancellationRequested();
            if(!singBox.Alive||xray?.Alive==false)throw Fault("ENGINE_EXITED");
            adapter=NetworkGuard.Interfaces().SingleOrDefault(n=>n.Name==interfaceName&&n.Up);
            if(adapter is not null)ownedNetwork!.Observe([adapter]);
            if(adapter is null)await Task.Delay(250,token);
        }
        // The adapter must be up and list the same DNS address that HealthyAsync later requires.
        if(useTun&&(adapter is null||!adapter.Dns.Contains("172.31.253.2")))throw Fault("TUN_DNS_NOT_READY");
        // The first probe goes to the authenticated loopback endpoint on probePort using the probe
        // secret; CheckAnyAsync returns the target that answered, which the mode-specific checks
        // reuse.
        using var direct=ConnectionProbe.AuthenticatedLoopbackHandler(probePort,probe);
        using(var probeClient=new HttpClient(direct)){probeClient.Timeout=TimeSpan.FromSeconds(12);
        Uri target=await ConnectionProbe.CheckAnyAsync(probeClient,false,token);
        // Proxy mode repeats the check on the same target through the HTTP proxy on proxyPort and
        // publishes the port before the final health check.
        if(!useTun){
            using var proxy=new HttpClientHandler{UseProxy=true,Proxy=new WebProxy("http://127.0.0.1:"+proxyPort),AllowAutoRedirect=false};
            using var proxyClient=new HttpClient(proxy){Timeout=TimeSpan.FromSeconds(12)};
            await ConnectionProbe.CheckTargetAsync(proxyClient,target,false,token);
            verifiedEndpoint=primaryEndpoint;
            verifiedProbeAddresses=[];
            SystemProxyPort=proxyPort;
            if(!await HealthyAsync(token))throw Fault("PROXY_LISTENER_NOT_READY");
            return;
        }
        // The target is resolved again and checked against a snapshot taken after the adapter came
        // up.
        IPAddress[] targetAddresses=await Dns.GetHostAddressesAsync(target.Host,token);
        var finalNetwork=await NetworkGuard.CaptureAsync(token);
        // Every target address must be public and route through the adapter, none of the node
        // endpoints may route through it, and no other interface may conflict with the adapter for
        // any of these addresses.
        if(targetAddresses.Length==0||targetAddresses.Any(a=>!SubscriptionFetcher.IsPublic(a)||!NetworkGuard.RoutesThrough(finalNetwork,a,adapter))
            ||addresses.Any(address=>NetworkGuard.RoutesThrough(finalNetwork,address,adapter))
            ||NetworkGuard.HasForeignConflict(finalNetwork,interfaceName,[.. addresses,.. targetAddresses]))throw Fault("TUN_ROUTE_NOT_READY");
        // No proxy here, so the request follows the system routes and therefore the TUN adapter.
        using var tun=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false};
        using var tunClient=new HttpClient(tun){Timeout=TimeSpan.FromSeconds(12)};
        await ConnectionProbe.CheckTargetAsync(tunClient,target,true,token);
        // These values become the baseline that HealthyAsync compares later snapshots against.
        verifiedProbeAddresses=targetAddresses;verifiedEndpoint=primaryEndpoint;
        if(!await HealthyAsync(token))throw Fault("TUN_ROUTE_NOT_READY");
        SystemProxyPort=proxyPort;
        }
    }
    /// <summary>
    /// Records which core failed and at which stage, using ENGINE_LAUNCH_FAILED when the engine
    /// itself reports none, then rethrows the original exception.
    /// </summary>
    private async Task StartEngineAsync(EngineProcess engine,string executable,CompiledOutbound config,string core,CancellationToken token)
    {
        try{await engine.StartAsync(executable,config,token);}
        catch{
            startFailureCore=core;
            startFailureStage=engine.StartFailureStage=="NOT_FAILED"?"ENGINE_LAUNCH_FAILED":engine.StartFailureStage;
            startFailureWin32Error=engine.StartFailureWin32Error;
            throw;
        }
    }

    public async Task<bool> HealthyAsync(CancellationToken token)
    {
        // sing-box must be alive, and so must xray when it was started, as in the start loop.
        if(singBox?.Alive!=true||xray?.Alive==false||interfaceName is null)return false;
        if(useTun){
            if(before is null||verifiedEndpoint is null)return false;
            var snapshot=await NetworkGuard.CaptureAsync(token);
            InterfaceState? adapter=NetworkGuard.Interfaces().SingleOrDefault(i=>i.Name==interfaceName&&i.Up&&i.Dns.Contains("172.31.253.2"));
            // Unhealthy when the adapter is gone, when none of the verified target addresses still
            // routes through it, or when the primary endpoint or any other node address does. With
            // a single address the list holds only the primary endpoint, so that case is already
            // covered.
            if(adapter is null
                ||(verifiedProbeAddresses.Length>0&&!verifiedProbeAddresses.Any(address=>NetworkGuard.RoutesThrough(snapshot,address,adapter)))
                ||NetworkGuard.RoutesThrough(snapshot,verifiedEndpoint,adapter)
                ||(verifiedEndpoints.Length>1&&verifiedEndpoints.Any(address=>NetworkGuard.RoutesThrough(snapshot,address,adapter))))return false;
        }
        return true;
    }
    public async Task StopAsync()
    {
        InterfaceState[] remaining;
        // The proxy port is withdrawn first so no caller keeps using it during shutdown.
        SystemProxyPort=null;
        var ownNetwork=ownedNetwork;
        if(ownNetwork is not null)
        {
            // Last observation of the interfaces so the lease knows the adapter before the engines
            // stop; a failure here is ignored because the release wait inspects again.
            try{ownNetwork.Observe(NetworkGuard.Interfaces());}
            catch(Exception)
            {
            }
        }
        bool stopFailed=false;
        // sing-box stops first, then xray; each field is cleared only after confirmed disposal, so
        // a failed stop keeps the engine referenced and blocks the release checks.
        var ownSing=singBox;
        if(ownSing is not null)
        {
            try
            {
                await ownSing.DisposeAsync();
                singStop=StopKind(ownSing);
                adapterCloseWait=ownSing.AdapterCloseWait;
                singBox=null;
            }
            catch(Exception)
            {
                singStop="CLOSE_UNCONFIRMED";
                stopFailed=true;
            }
        }
        var ownXray=xray;
        if(ownXray is not null)
        {
            try
            {
                await ownXray.DisposeAsync();
                xrayStop=StopKind(ownXray);
                xray=null;
            }
            catch(Exception)
            {
                xrayStop="CLOSE_UNCONFIRMED";
                stopFailed=true;
            }
        }
        if(stopFailed){CleanupCode="ENGINE_STOP_FAILED";RememberReleaseBlock();throw Fault("CLEANUP_INCOMPLETE");}
        // Proxy mode holds no lease, so state can be reset at once.
        if(ownNetwork is null){Reset();return;}
        // One 18-second budget covers both release waits and the removal attempt between them.
        using var releaseTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(18));
        try
        {
            CleanupCode=await OwnedNetworkRelease.WaitAsync(
                ownNetwork,NetworkGuard.Interfaces,NetworkGuard.CaptureAsync,releaseTimeout.Token);
            RememberReleaseBlock();
            if(CleanupCode=="RELEASED"){ownedNetwork=null;Reset();return;}
            if(CleanupCode=="OWN_ADAPTER_REMAINS")
            {
                // Removal is attempted only when exactly one adapter is recoverable; zero or
                // several are left as they are.
                remaining=[.. NetworkGuard.Interfaces().Where(ownNetwork.CanRecover)];
                if(remaining.Length==1)
                {
                    await recovery.TryAsync(()=>Task.Run(()=>RemoveOwnedAdapter(ownNetwork,remaining[0])),releaseTimeout.Token);
                }
                CleanupCode=await OwnedNetworkRelease.WaitAsync(
                    ownNetwork,NetworkGuard.Interfaces,NetworkGuard.CaptureAsync,releaseTimeout.Token);
                RememberReleaseBlock();
                if(CleanupCode=="RELEASED"){ownedNetwork=null;Reset();return;}
            }
            // Returns normally so the release can finish later through VerifyReleasedAsync or
            // ReconcileReleasedAsync; the lease is kept.
            if(CleanupCode is "OWN_ADAPTER_REMAINS" or "OWN_ROUTES_REMAIN")
            {
                // Keep the runtime able to reconcile the still-physical network state.
                CleanupCode="SETTLING";
                return;
            }
        }
        catch(FenneVio.Core.ClientFault faulted) when(faulted.Code.StartsWith("NETWORK_",StringComparison.Ordinal))
        {
            CleanupCode=faulted.Code;
        }
        catch(OperationCanceledException)
        {
            CleanupCode="RELEASE_CHECK_TIMEOUT";
        }
        catch(Exception)
        {
            CleanupCode="INSPECTION_FAILED";
        }
        RememberReleaseBlock();
        throw Fault("CLEANUP_INCOMPLETE");
    }
    /// <summary>
    /// Only for stopped engines with a lease still held, and never while a removal is pending.
    /// </summary>
    public async Task<bool> VerifyReleasedAsync(CancellationToken token)
    {
        if(singBox is not null||xray is not null||ownedNetwork is null)return false;
        if(recovery.HasPending)return false;
        // Fresh observation: an interrupted bounded wait must never be mistaken
        // for release.
        await recovery.ObservePendingAsync(token);
        var lease=ownedNetwork;
        var snapshot=await NetworkGuard.CaptureAsync(token);
        // The verdict comes from a fresh snapshot, not from any earlier wait result.
        CleanupCode=lease.ReleaseCode(snapshot);
        RememberReleaseBlock();
        if(CleanupCode!="RELEASED")return false;
        // Only the owned release may forget leftover ownership. A conservative
        // remains/unknown result must not erase recovery safety state.
        ownedNetwork=null;
        Reset();
        return true;
    }
    /// <summary>
    /// Finishes a pending removal before verifying; otherwise verifies first, and only when exactly
    /// one owned adapter remains does it run one more guarded removal with the caller's token and
    /// verify again.
    /// </summary>
    public async Task<bool> ReconcileReleasedAsync(CancellationToken token)
    {
        if(singBox is not null || xray is not null || ownedNetwork is not { } lease)return false;
        if(recovery.HasPending)
        {
            await recovery.ObservePendingAsync(token);
            return await VerifyReleasedAsync(token);
        }
        // After a bounded release timeout the inventory may have changed.
        // Re-evaluate before invoking guarded Remove.
        if(await VerifyReleasedAsync(token))return true;
        if(CleanupCode!="OWN_ADAPTER_REMAINS")return false;
        InterfaceState[] remaining=[.. NetworkGuard.Interfaces().Where(lease.CanRecover)];
        if(remaining.Length!=1)return false;
        await recovery.TryAsync(()=>Task.Run(()=>RemoveOwnedAdapter(lease,remaining[0])),token);
        return await VerifyReleasedAsync(token);
    }
    /// <summary>
    /// Runs inside Task.Run through the recovery loop; the detail is published for Lifecycle, and
    /// an exception is recorded as NATIVE_EXCEPTION before being rethrown to the loop.
    /// </summary>
    private bool RemoveOwnedAdapter(OwnedNetworkLease lease,InterfaceState item)
    {
        try
        {
            var detail=OwnedAdapterRecovery.TryRemoveDetailed(lease,item);
            System.Threading.Volatile.Write(ref removalDetail,detail);
            return detail.Accepted;
        }
        catch(Exception)
        {
            System.Threading.Volatile.Write(ref removalDetail,new(false,"NATIVE_EXCEPTION",0));
            throw;
        }
    }
    /// <summary>
    /// Normal codes never overwrite lastReleaseBlock, so it keeps the most recent abnormal cleanup
    /// code; adapterPublication is copied only while a lease exists.
    /// </summary>
    private void RememberReleaseBlock()
    {
        var ownNetwork=ownedNetwork;
        if(ownNetwork is not null)adapterPublication=ownNetwork.AdapterPublication;
        if(CleanupCode is not ("NOT_REQUIRED" or "PENDING" or "SETTLING" or "RELEASED"))
            lastReleaseBlock=CleanupCode;
    }
    /// <summary>
    /// Clears per-connection values; callers clear ownedNetwork themselves before calling Reset
    /// when a release is confirmed.
    /// </summary>
    private void Reset(){before=null;interfaceName=null;verifiedProbeAddresses=null;verifiedEndpoint=null;verifiedEndpoints=[];}

    /// Disposing separates both an explicit compatibility kill and an
    /// exceptional timeout from a proven graceful shutdown.  Cleanup remains
    /// a separate public state, so neither distinction changes safety.
    private static string StopKind(EngineProcess process)=>
        process.ForcedStop?"FORCED":process.GracefulStopConfirmed?"GRACEFUL":"CLOSE_UNCONFIRMED";
    /// <summary>
    /// Binding loopback port 0 makes the OS assign a free port, which is read and then released for
    /// an engine to bind.
    /// </summary>
    private static int FreePort(){var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();try{return((IPEndPoint)listener.LocalEndpoint).Port;}finally{listener.Stop();}}
    /// <summary>
    /// Every fault carries the same fixed user-facing message; only the code tells the reasons
    /// apart.
    /// </summary>
    private static ClientFault Fault(string code)=>new(code,"Сетевой модуль не подтвердил подключение или безопасную очистку.");
}
