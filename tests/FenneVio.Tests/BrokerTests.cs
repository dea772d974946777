// The broker is referenced under an alias: the host links EngineAssets/EngineProcess too.
extern alias broker;
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using broker::FenneVio.Broker;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Tests;

/// <summary>
/// Tests of the route and adapter checks run before and while a tunnel is up; every case builds a
/// NetworkSnapshot by hand, so no real adapters or routes are read.
/// </summary>
public class NetworkGuardTests
{
    /// <summary>
    /// Builds an adapter whose id is the name plus "-id" and whose two index slots both carry the
    /// given index, so routes in these tests refer to it by that one number; addresses default to
    /// none and prefixes to null.
    /// </summary>
    internal static InterfaceState Nic(string name, int index, bool up = true, string[]? addresses = null, string[]? prefixes = null, bool bound = true) =>
        new(name + "-id", name, name, index, index, up, NetworkInterfaceType.Ethernet, addresses ?? [], [], prefixes, bound);

    /// <summary>
    /// Builds a route on the given interface index with the fourth field fixed at 0; the next hop
    /// defaults to the all-zero address.
    /// </summary>
    internal static RouteState Route(string prefix, int index, int metric = 0, string hop = "0.0.0.0") => new(prefix, index, metric, 0, hop);

    /// <summary>
    /// The physical adapter kept in every case, at index 4 with a /24 around 192.168.1.10.
    /// </summary>
    private static readonly InterfaceState Ethernet = Nic("Ethernet", 4, addresses: ["192.168.1.10"], prefixes: ["192.168.1.10/24"]);

    [Theory]
    [InlineData("clean", null)]
    [InlineData("owned", "UNEXPECTED_SELTENIA_ADAPTER")]
    [InlineData("address", "TUN_ADDRESS_CONFLICT")]
    [InlineData("prefix", "TUN_ADDRESS_CONFLICT")]
    [InlineData("next-hop", "UNEXPECTED_SELTENIA_ADAPTER")]
    [InlineData("foreign", "FOREIGN_TUNNEL_ACTIVE")]
    [InlineData("foreign-outranked", null)]
    public void PreflightRefusesResidueAddressConflictsAndActiveForeignTunnels(string setup, string? code)
    {
        // The base table is one default route on index 4 with metric 25, and each setup adds one
        // thing to it.
        List<InterfaceState> interfaces = [Ethernet];
        List<RouteState> routes = [Route("0.0.0.0/0", 4, 25)];
        switch (setup)
        {
            // A leftover adapter carrying the tunnel name is refused even while it is down.
            case "owned": interfaces.Add(Nic("FENNEVIO-v3-0011223344556677", 9, up: false)); break;
            case "address": interfaces.Add(Nic("Other", 7, addresses: ["172.31.253.5"])); break;
            // The address itself is outside 172.31.253.x, but its /16 prefix covers that range, so
            // here the conflict is found through the prefix.
            case "prefix": interfaces.Add(Nic("Other", 7, addresses: ["172.31.0.1"], prefixes: ["172.31.0.1/16"])); break;
            // A route on the physical adapter whose next hop is in the tunnel range is reported as
            // tunnel residue, not as an address conflict.
            case "next-hop": routes.Add(Route("10.0.0.0/8", 4, hop: "172.31.253.2")); break;
            case "foreign": interfaces.Add(Nic("WireGuard Tunnel", 8)); routes.Add(Route("0.0.0.0/1", 8)); break;
            // The foreign route is only a /0 with metric 500 against 25 on index 4, so the
            // physical route wins and preflight passes.
            case "foreign-outranked": interfaces.Add(Nic("WireGuard Tunnel", 8)); routes.Add(Route("0.0.0.0/0", 8, 500)); break;
        }
        var snapshot = new NetworkSnapshot([.. interfaces], [.. routes]);
        var preflight = () => NetworkGuard.Preflight(snapshot, IPAddress.Parse("203.0.113.5"), IPAddress.Parse("1.1.1.1"));
        // A null code means Preflight must return without throwing; otherwise the code of the
        // thrown ClientFault is compared.
        if (code is null) preflight();
        else Assert.Equal(code, Assert.Throws<ClientFault>(preflight).Code);
    }

    [Fact]
    public void TheTunnelCarriesProbeTargetsWhileTheServerStaysOnThePhysicalRoute()
    {
        // The tunnel adapter at index 9, holding the address the conflict cases above collide
        // with.
        var tun = Nic("FENNEVIO-v3-0011223344556677", 9, addresses: ["172.31.253.1"]);
        // What sing-box installs with route_exclude_address: split defaults, the server kept outside.
        var snapshot = new NetworkSnapshot([Ethernet, tun],
            [Route("0.0.0.0/0", 4, 25), Route("0.0.0.0/1", 9), Route("128.0.0.0/1", 9), Route("203.0.113.5/32", 4, 25)]);
        Assert.True(NetworkGuard.RoutesThrough(snapshot, IPAddress.Parse("142.250.1.1"), tun));
        Assert.False(NetworkGuard.RoutesThrough(snapshot, IPAddress.Parse("203.0.113.5"), tun));
        // The split routes belong to the adapter named as the tunnel, so they are no foreign
        // conflict for that address.
        Assert.False(NetworkGuard.HasForeignConflict(snapshot, tun.Name, IPAddress.Parse("142.250.1.1")));
    }

    [Fact]
    public void AnUnreadableRouteFailsTheInspection() =>
        Assert.Equal("NETWORK_INSPECTION_FAILED", Assert.Throws<ClientFault>(() =>
            NetworkGuard.HasForeignConflict(new NetworkSnapshot([Ethernet], [Route("10.0.0.0/40", 4)]))).Code);
}

/// <summary>
/// Tests the wait that polls snapshots until the leased adapter and its routes are gone.
/// </summary>
public class OwnedNetworkReleaseTests
{
    private static readonly InterfaceState Owned = NetworkGuardTests.Nic("FENNEVIO-v3-0011223344556677", 9);

    [Fact]
    public async Task TheReleaseWaitRetriesAChangedTableAndEndsAtTheFirstCleanLook()
    {
        var looks = 0;
        // Each call counts one look: the first throws a changed-table fault, the second still sees
        // the adapter up, and every later one sees it down and unbound.
        Task<NetworkSnapshot> Capture(CancellationToken token) => ++looks switch
        {
            1 => throw new ClientFault("NETWORK_INTERFACE_CHANGED", "changed"),
            2 => Task.FromResult(new NetworkSnapshot([Owned], [])),
            _ => Task.FromResult(new NetworkSnapshot([Owned with { Up = false, IpBound = false }], []))
        };
        // The fault on the first look is retried rather than ending the wait, RELEASED arrives on
        // the third look, and no further look is taken.
        Assert.Equal("RELEASED", await OwnedNetworkRelease.WaitAsync(new OwnedNetworkLease(Owned.Name), () => [Owned], Capture, CancellationToken.None));
        Assert.Equal(3, looks);
    }

    [Fact]
    public async Task TheReleaseWaitGivesTheLastCodeWhenTheOwnedRoutesStay()
    {
        var looks = 0;
        // The first look finds the adapter up, every later one its route: the last code is given.
        var code = await OwnedNetworkRelease.WaitAsync(new OwnedNetworkLease(Owned.Name), () => [Owned], _ => Task.FromResult(++looks == 1
            ? new NetworkSnapshot([Owned], [])
            : new NetworkSnapshot([], [NetworkGuardTests.Route("0.0.0.0/1", 9)])), CancellationToken.None);
        // Forty looks in total, and the wait returns OWN_ROUTES_REMAIN from the last one instead
        // of throwing.
        Assert.Equal(("OWN_ROUTES_REMAIN", 40), (code, looks));
    }
}

public class NativeRouteTableTests
{
    private static (byte[] Routes, byte[] Interfaces) Tables()
    {
        var interfaces = new byte[NativeRouteTable.TableOffset + NativeRouteTable.InterfaceRowSize];
        var routes = new byte[NativeRouteTable.TableOffset + NativeRouteTable.RouteRowSize];
        // The leading 32-bit value of 1 in each buffer matches the single row allocated after
        // TableOffset.
        BinaryPrimitives.WriteUInt32LittleEndian(interfaces, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(interfaces.AsSpan(8), 2);
        // Index 5 here is the key the route row's index at 8 + 8 must match.
        BinaryPrimitives.WriteUInt32LittleEndian(interfaces.AsSpan(8 + 16), 5);
        BinaryPrimitives.WriteUInt32LittleEndian(interfaces.AsSpan(8 + 148), 25);
        BinaryPrimitives.WriteUInt32LittleEndian(routes, 1);
        BinaryPrimitives.WriteUInt32LittleEndian(routes.AsSpan(8 + 8), 5);
        BinaryPrimitives.WriteUInt16LittleEndian(routes.AsSpan(8 + 12), 2);
        new byte[] { 10, 0, 0, 0 }.CopyTo(routes, 8 + 16);
        routes[8 + 40] = 8;
        // The next-hop family slot takes the same value 2 as the other family slots; the "family"
        // case below shows 23 here is refused.
        BinaryPrimitives.WriteUInt16LittleEndian(routes.AsSpan(8 + 44), 2);
        new byte[] { 192, 168, 1, 1 }.CopyTo(routes, 8 + 48);
        BinaryPrimitives.WriteUInt32LittleEndian(routes.AsSpan(8 + 84), 10);
        return (routes, interfaces);
    }

    [Fact]
    public void DecodeJoinsEachRouteWithItsInterfaceMetric()
    {
        var (routes, interfaces) = Tables();
        // The route's own metric 10 and its interface's metric 25 are joined into one RouteState
        // through the shared index 5.
        Assert.Equal([new RouteState("10.0.0.0/8", 5, 10, 25, "192.168.1.1")], NativeRouteTable.Decode(routes, interfaces));
    }

    [Theory]
    [InlineData("unknown-interface", "NETWORK_INTERFACE_CHANGED")]
    [InlineData("prefix", "NETWORK_NATIVE_TABLE_INVALID")]
    [InlineData("family", "NETWORK_NATIVE_TABLE_INVALID")]
    [InlineData("truncated", "NETWORK_NATIVE_TABLE_INVALID")]
    public void DecodeRefusesInconsistentTables(string fault, string code)
    {
        var (routes, interfaces) = Tables();
        switch (fault)
        {
            // Writing 6 over the low byte makes the index 6, which no interface row carries, so
            // the tables are judged changed between reads rather than malformed.
            case "unknown-interface": routes[8 + 8] = 6; break;
            // 33 is more than an IPv4 prefix can hold.
            case "prefix": routes[8 + 40] = 33; break;
            case "family": routes[8 + 44] = 23; break;
            // Dropping one byte means the declared route row no longer fits in the buffer.
            case "truncated": routes = routes[..^1]; break;
        }
        Assert.Equal(code, Assert.Throws<ClientFault>(() => NativeRouteTable.Decode(routes, interfaces)).Code);
    }
}

/// <summary>
/// Tests the lease keyed by the tunnel adapter name: what it records on Observe and how it judges
/// release and recovery.
/// </summary>
public class OwnedNetworkTests
{
    private const string Name = "FENNEVIO-v3-0011223344556677";

    [Theory]
    [InlineData("gone", "RELEASED", "ABSENT")]
    [InlineData("placeholder", "RELEASED", "UNBOUND_PLACEHOLDER")]
    [InlineData("up", "OWN_ADAPTER_REMAINS", "IP_INTERFACE_PRESENT")]
    [InlineData("bound", "OWN_ADAPTER_REMAINS", "IP_INTERFACE_PRESENT")]
    [InlineData("routes", "OWN_ROUTES_REMAIN", "ABSENT")]
    public void ReleaseCodeJudgesTheLeasedAdapterAndItsRoutes(string state, string code, string publication)
    {
        var lease = new OwnedNetworkLease(Name);
        var adapter = NetworkGuardTests.Nic(Name, 9);
        // An unrelated adapter is passed too; only the one with the leased name is recorded, at
        // index 9.
        lease.Observe([adapter, NetworkGuardTests.Nic("Ethernet", 4)]);
        // Down and unbound counts as a placeholder and is released, while down but still bound
        // keeps the adapter present.
        InterfaceState[] interfaces = state switch
        {
            "placeholder" => [adapter with { Up = false, IpBound = false }],
            "up" => [adapter],
            "bound" => [adapter with { Up = false }],
            _ => []
        };
        // The adapter is gone, but a route still sits on the index it was observed with.
        RouteState[] routes = state == "routes" ? [NetworkGuardTests.Route("0.0.0.0/1", 9)] : [NetworkGuardTests.Route("0.0.0.0/0", 4)];
        // In the "routes" case no adapter with the name is left, so the route is tied to the lease
        // only through index 9 recorded by Observe.
        Assert.Equal(code, lease.ReleaseCode(new NetworkSnapshot(interfaces, routes)));
        Assert.Equal(publication, lease.AdapterPublication);
    }

    [Fact]
    public void OnlyTheObservedAdapterWithTheLeasedNameCanBeRecovered()
    {
        var lease = new OwnedNetworkLease(Name);
        var adapter = NetworkGuardTests.Nic(Name, 9);
        lease.Observe([adapter]);
        // Recovery needs both the id and the name recorded by Observe; changing either one is
        // refused.
        Assert.True(lease.CanRecover(adapter));
        Assert.False(lease.CanRecover(adapter with { Id = "other-id" }));
        Assert.False(lease.CanRecover(adapter with { Name = "FENNEVIO-v3-FFFFFFFFFFFFFFFF" }));
    }

    [Fact]
    public async Task ARemovalOutlivingItsTokenStaysPendingAndTheAttemptsAreBounded()
    {
        // The loop is built with null, and the removal task is completed by hand through a
        // TaskCompletionSource.
        var loop = new OwnedAdapterRecoveryLoop(null);
        var removal = new TaskCompletionSource<bool>();
        // The token is already cancelled, so the call throws, yet the removal keeps running and is
        // held as pending while the result stays RUNNING.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop.TryAsync(() => removal.Task, new CancellationToken(true)));
        Assert.True(loop.HasPending);
        Assert.Equal("RUNNING", loop.Result);
        removal.SetResult(true);
        // Once the held removal finishes with true, observing it records REMOVE_ACCEPTED and
        // clears the pending slot.
        await loop.ObservePendingAsync(CancellationToken.None);
        Assert.Equal(("REMOVE_ACCEPTED", false), (loop.Result, loop.HasPending));
        await loop.TryAsync(() => Task.FromResult(false), CancellationToken.None);
        // A false result and a thrown exception both end as REMOVE_FAILED.
        await loop.TryAsync(() => Task.FromException<bool>(new InvalidOperationException()), CancellationToken.None);
        Assert.Equal("REMOVE_FAILED", loop.Result);
        // This removal would succeed, but Attempts stops at 3, so it is not run and REMOVE_FAILED
        // stands.
        await loop.TryAsync(() => Task.FromResult(true), CancellationToken.None);
        Assert.Equal(("REMOVE_FAILED", 3), (loop.Result, loop.Attempts));
    }
}

public class ConnectionProbeTests
{
    /// <summary>
    /// Answers each request with the given function; when the function throws, SendAsync throws
    /// that exception to the HttpClient.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    [Fact]
    public async Task CheckAnyMovesOnToTheNextTargetAndReturnsTheOneThatAnswered()
    {
        // The first target fails name resolution, while every other host answers 204.
        using var client = new HttpClient(new Handler(request => request.RequestUri!.Host == "www.gstatic.com"
            ? throw new HttpRequestException(HttpRequestError.NameResolutionError)
            : new HttpResponseMessage(HttpStatusCode.NoContent)));
        // The failure on the first target is not raised; the next target is tried and its URI
        // returned.
        Assert.Equal(new Uri("https://cp.cloudflare.com/generate_204"), await ConnectionProbe.CheckAnyAsync(client, true, CancellationToken.None));
    }

    [Theory]
    [InlineData(407, false, "REMOTE_PROBE_PROXY_AUTH_FAILED")]
    [InlineData(200, true, "TUN_PROBE_HTTP_STATUS")]
    [InlineData(0, false, "REMOTE_PROBE_TLS_FAILED")]
    public async Task AFailedProbeGivesItsPrefixedCode(int status, bool tun, string code)
    {
        // Status 0 makes every request throw a TLS error instead of answering.
        using var client = new HttpClient(new Handler(_ => status == 0
            ? throw new HttpRequestException(HttpRequestError.SecureConnectionError)
            : new HttpResponseMessage((HttpStatusCode)status)));
        // Every target fails the same way, so one fault comes back, prefixed TUN_PROBE_ or
        // REMOTE_PROBE_ by the tun flag; 200 is not the 204 answered elsewhere, so it counts as a
        // bad status.
        Assert.Equal(code, (await Assert.ThrowsAsync<ClientFault>(() => ConnectionProbe.CheckAnyAsync(client, tun, CancellationToken.None))).Code);
    }

    [Fact]
    public async Task OnlyTheListedTargetsAreProbed()
    {
        using var client = new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.NoContent)));
        // The handler would answer 204, so the refusal comes from the target check before any
        // request.
        Assert.Equal("PROBE_TARGET_INVALID", (await Assert.ThrowsAsync<ClientFault>(() =>
            ConnectionProbe.CheckTargetAsync(client, new Uri("https://example.com/generate_204"), false, CancellationToken.None))).Code);
    }
}

public class EngineAssetsTests
{
    [Fact]
    public void AnEngineTheManifestDoesNotListIsRefused()
    {
        // A fresh temporary directory, deleted in finally, holds the engine file.
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            Directory.CreateDirectory(Path.Combine(directory.FullName, "engine"));
            File.WriteAllBytes(Path.Combine(directory.FullName, "engine", "seltenia-singbox.exe"), [1, 2, 3]);
            // The shipped manifest lists no engine, so even a present file has no entry to match.
            Assert.Throws<InvalidOperationException>(() => EngineAssets.Verify(directory.FullName, "singbox"));
            // The same directory with another engine name is refused with a ClientFault code
            // rather than an InvalidOperationException.
            Assert.Equal("ENGINE_ASSET_UNTRUSTED", Assert.Throws<ClientFault>(() => EngineAssets.Verify(directory.FullName, "tor")).Code);
        }
        finally { directory.Delete(true); }
    }
}

public class TunnelPipeWorkerTests
{
    /// <summary>
    /// Start, stop and health check all succeed at once, so only the worker and supervisor logic is
    /// exercised.
    /// </summary>
    private sealed class Runtime : ITunnelRuntime
    {
        public Task StartAsync(Node node, CancellationToken token, bool enableSystemProxy = false, bool useTun = true) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public Task<bool> HealthyAsync(CancellationToken token) => Task.FromResult(true);
    }

    [Fact]
    public async Task StartPulseAndStopReachTheSupervisorWithTheRequestIdEchoed()
    {
        await using var supervisor = new TunnelSupervisor(new Runtime());
        // The worker is called directly with no pipe, and its owner is built from a SID string.
        var worker = new TunnelPipeWorker(new BrokerOwner("S-1-5-21-1-2-3-1001"), supervisor);
        var request = new TunnelRequest { Operation = "start", ConnectionUri = CoreSamples.Trojan, UseTun = false, EnableSystemProxy = true };
        var start = await worker.HandleAsync(request, CancellationToken.None);
        // Start answers at once with state "connecting" and the lease id the later requests must
        // carry.
        Assert.Equal((true, request.RequestId, Protocol.AppVersion, "connecting"), (start.Ok, start.RequestId, start.BrokerVersion, start.Status!.State));
        var lease = start.Status.LeaseId;
        // A pulse carrying the lease from start succeeds.
        Assert.True((await worker.HandleAsync(new TunnelRequest { Operation = "pulse", LeaseId = lease }, CancellationToken.None)).Ok);
        var stop = await worker.HandleAsync(new TunnelRequest { Operation = "stop", LeaseId = lease }, CancellationToken.None);
        // Stop reports both its state and its code as disconnected.
        Assert.Equal((true, "disconnected", "DISCONNECTED"), (stop.Ok, stop.Status!.State, stop.Status.Code));
    }

    [Theory]
    [InlineData("pulse", 7, "LEASE_MISMATCH")]
    [InlineData("start", 7, "TUNNEL_NODE_UNSUPPORTED")]
    [InlineData("reboot", 7, "IPC_OPERATION_UNKNOWN")]
    [InlineData("status", 6, "IPC_VERSION_MISMATCH")]
    public async Task ARefusalIsAnUnsuccessfulReplyWithTheFaultCode(string operation, int version, string code)
    {
        await using var supervisor = new TunnelSupervisor(new Runtime());
        var worker = new TunnelPipeWorker(new BrokerOwner("S-1-5-21-1-2-3-1001"), supervisor);
        // One request serves all rows: the lease "other" never matches, the URI holds two entries
        // on separate lines, and only the version 6 row differs in ProtocolVersion.
        var request = new TunnelRequest { Operation = operation, ProtocolVersion = version, LeaseId = "other", ConnectionUri = CoreSamples.Trojan + "\n" + CoreSamples.Tuic };
        var reply = await worker.HandleAsync(request, CancellationToken.None);
        // A refusal comes back as a reply with Ok false rather than an exception, and the valid
        // request id is still echoed.
        Assert.Equal((false, code, request.RequestId), (reply.Ok, reply.Code, reply.RequestId));
    }

    [Fact]
    public async Task AMalformedRequestIdIsNeverEchoed()
    {
        await using var supervisor = new TunnelSupervisor(new Runtime());
        var reply = await new TunnelPipeWorker(new BrokerOwner("S-1-5-21-1-2-3-1001"), supervisor)
            .HandleAsync(new TunnelRequest { RequestId = "not-a-guid" }, CancellationToken.None);
        // An id that is not a GUID is replaced by an empty string in the reply.
        Assert.Equal((false, "IPC_REQUEST_INVALID", ""), (reply.Ok, reply.Code, reply.RequestId));
    }
}
