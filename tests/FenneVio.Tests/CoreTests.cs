using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Tests;

/// <summary>The vault as the host keeps it: every save and load goes through Protocol.Json.</summary>
internal sealed class MemoryVault : IVault
{
    private byte[] saved = JsonSerializer.SerializeToUtf8Bytes(new VaultDocument { DeviceId = "device-0123456789" }, Protocol.Json);
    public Task<VaultDocument> LoadAsync(CancellationToken token) => Task.FromResult(JsonSerializer.Deserialize<VaultDocument>(saved, Protocol.Json)!);
    public Task SaveAsync(VaultDocument document, CancellationToken token) { saved = JsonSerializer.SerializeToUtf8Bytes(document, Protocol.Json); return Task.CompletedTask; }
}

internal static class CoreSamples
{
    public const string Uuid = "8d5b1c8e-2f4a-4b7e-9c1d-3e5f7a9b0c2d";
    public static readonly string Key = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
    public static readonly string UrlKey = Key.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static readonly string Vless = $"vless://{Uuid}@vless.example.com:443?type=tcp&security=reality&sni=www.example.com&pbk={UrlKey}&sid=abcd&fp=chrome&flow=xtls-rprx-vision#VLESS";
    public static readonly string Vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"v":"2","ps":"VMess","add":"vmess.example.com","port":"443","id":"{{Uuid}}","net":"ws","type":"none","host":"cdn.example.com","path":"/ws","tls":"tls","sni":"vmess.example.com"}"""));
    public const string Trojan = "trojan://secret-pass@trojan.example.com:443?sni=trojan.example.com#Trojan";
    public static readonly string Shadowsocks = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:ss-pass")) + "@ss.example.com:8388#SS";
    public const string Hysteria2 = "hysteria2://hy-pass@hy.example.com:443?sni=hy.example.com&obfs=salamander&obfs-password=salt#HY2";
    public const string Tuic = "tuic://" + Uuid + ":tuic-pass@tuic.example.com:443?sni=tuic.example.com&congestion_control=bbr#TUIC";
    public static readonly string WireGuard = $"wireguard://{Uri.EscapeDataString(Key)}@wg.example.com:51820?publickey={Uri.EscapeDataString(Key)}&address=10.0.0.2/32#WG";

    public static Node Parse(string link) => SubscriptionParser.Parse(Encoding.UTF8.GetBytes(link)).Nodes.Single();

    public static async Task<(SubscriptionManager Manager, string SourceId)> LocalGroupAsync(params string[] links)
    {
        var manager = new SubscriptionManager(new MemoryVault(), new SubscriptionFetcher());
        var id = (await manager.CreateLocalAsync("Мои серверы")).Sources.Single().Id;
        var preview = await manager.PreviewAsync(new Request { Operation = "local-append-preview", SourceId = id, Content = string.Join("\n", links) });
        await manager.CommitAsync(preview.Id);
        return (manager, id);
    }
}

public class SubscriptionManagerTests
{
    [Fact]
    public async Task PastedLinksOfEveryProtocolAndABase64ListAreAppendedAndCommitted()
    {
        var (manager, id) = await CoreSamples.LocalGroupAsync(CoreSamples.Vless, CoreSamples.Vmess, CoreSamples.Trojan, CoreSamples.Shadowsocks, CoreSamples.Hysteria2, CoreSamples.Tuic, CoreSamples.WireGuard);
        var source = (await manager.StatusAsync()).Sources.Single();
        Assert.Equal(["vless", "vmess", "trojan", "shadowsocks", "hysteria2", "tuic", "wireguard"], source.Nodes.Select(n => n.Protocol));
        Assert.DoesNotContain(source.Nodes, CompatibilityStatus.HasBlockingIssues);
        Assert.Equal("TCP · REALITY", source.Nodes[0].Details);
        Assert.DoesNotContain("secret-pass", JsonSerializer.Serialize(source, Protocol.Json));

        var list = Convert.ToBase64String(Encoding.UTF8.GetBytes(CoreSamples.Trojan.Replace("#Trojan", "#Second") + "\n" + CoreSamples.Shadowsocks));
        var preview = await manager.PreviewAsync(new Request { Operation = "local-append-preview", SourceId = id, Content = list });
        Assert.Equal(new DiffView(2, 0, 0, 0), preview.Diff);
        Assert.Equal(9, (await manager.CommitAsync(preview.Id)).Sources.Single().Nodes.Count);
        Assert.Equal(9, (await manager.LatencyTargetsAsync(id)).Length);
    }

    [Fact]
    public async Task ARemovedNodeAndARemovedSourceAreGoneAndTheirPreviewsSpent()
    {
        var (manager, id) = await CoreSamples.LocalGroupAsync(CoreSamples.Trojan, CoreSamples.Shadowsocks);
        var nodeId = (await manager.StatusAsync()).Sources.Single().Nodes[0].Id;
        var preview = await manager.PreviewRemoveLocalNodeAsync(id, nodeId);
        Assert.Equal(1, preview.Diff.Removed);
        Assert.Equal(["shadowsocks"], (await manager.CommitAsync(preview.Id)).Sources.Single().Nodes.Select(n => n.Protocol));
        Assert.Equal("PREVIEW_EXPIRED", (await Assert.ThrowsAsync<ClientFault>(() => manager.CommitAsync(preview.Id))).Code);
        Assert.Empty((await manager.RemoveAsync(id)).Sources);
        Assert.Equal("SOURCE_NOT_FOUND", (await Assert.ThrowsAsync<ClientFault>(() => manager.ConnectionUriAsync(id, nodeId))).Code);
    }

    [Fact]
    public async Task AllVpnRoutingDropsPersonalRulesFromTheConnectionPlan()
    {
        var (manager, id) = await CoreSamples.LocalGroupAsync(CoreSamples.Trojan);
        var nodeId = (await manager.StatusAsync()).Sources.Single().Nodes[0].Id;
        var personal = new NetworkSettings { DefaultAction = "direct", Rules = [new RouteRule("domain", "example.org", "vpn")] };
        await manager.SelectRoutingVariantAsync(id, false, null, default, "all_vpn");
        Assert.Equal("all_vpn", (await manager.StatusAsync()).Sources.Single().RoutingMode);
        var plan = await manager.ConnectionPlanAsync(id, nodeId, personal, true);
        Assert.Equal(("vpn", 0), (plan.NetworkSettings.DefaultAction, plan.NetworkSettings.Rules.Length));
        await manager.SelectRoutingVariantAsync(id, false, null, default, "personal");
        Assert.Single((await manager.ConnectionPlanAsync(id, nodeId, personal, true)).NetworkSettings.Rules);
        Assert.Equal("ROUTING_CHOICE_REQUIRED", (await Assert.ThrowsAsync<ClientFault>(() => manager.SelectRoutingVariantAsync(id, true, null, default, "all_vpn"))).Code);
    }

    [Fact]
    public async Task TheHysteriaFingerprintFallbackIsPreviewedAndCommittedLocally()
    {
        // Local groups start with the fallback allowed; turning it off blocks the browser hint.
        var (manager, id) = await CoreSamples.LocalGroupAsync(CoreSamples.Hysteria2.Replace("#HY2", "&fp=chrome#HY2"));
        Assert.Equal(["HY2_BROWSER_FINGERPRINT_NOT_APPLIED"], (await manager.StatusAsync()).Sources.Single().Nodes.Single().Issues.Select(i => i.Code));
        Assert.Single(await manager.LatencyTargetsAsync(id));
        var preview = await manager.PreviewCompatibilityAsync(id, false);
        Assert.Equal(["HY2_BROWSER_FINGERPRINT_UNSUPPORTED"], preview.Nodes.Single().Issues.Select(i => i.Code));
        Assert.False((await manager.CommitAsync(preview.Id)).Sources.Single().AllowHysteriaFingerprintFallback);
        Assert.Empty(await manager.LatencyTargetsAsync(id));
    }

    [Fact]
    public async Task TheSessionCheckPulsesWhileTheNodeStaysAndStopsTheLeaseOnceItIsGone()
    {
        var (manager, id) = await CoreSamples.LocalGroupAsync(CoreSamples.Vless, CoreSamples.Trojan);
        var nodeId = (await manager.StatusAsync()).Sources.Single().Nodes[0].Id;
        var plan = await manager.ConnectionPlanAsync(id, nodeId, null, true);
        Assert.Equal("vless", CoreSamples.Parse(plan.ConnectionText).Protocol);
        var fingerprint = SubscriptionManager.ConnectionFingerprint(plan.ConnectionText);

        var check = await manager.CheckSessionAsync(id, nodeId, fingerprint);
        Assert.Equal(new SessionCheck(null, false), check);
        var pulse = check.LeaseRequest("lease-1");
        Assert.Equal(("pulse", "lease-1", (string?)null), (pulse.Operation, pulse.LeaseId, pulse.StopReason));
        Assert.True((await manager.CheckSessionAsync(id, nodeId, "other")).ParametersPending);

        await manager.CommitAsync((await manager.PreviewRemoveLocalNodeAsync(id, nodeId)).Id);
        check = await manager.CheckSessionAsync(id, nodeId, fingerprint);
        Assert.Equal("NODE_NOT_FOUND", check.InvalidationCode);
        var stop = check.LeaseRequest("lease-1");
        Assert.Equal(("stop", "lease-1", "SOURCE_SESSION_INVALIDATED"), (stop.Operation, stop.LeaseId, stop.StopReason));
    }
}

public class TunnelConfigBuilderTests
{
    private const string Secret = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void ATunConnectionRoutesTheEngineThroughTheXrayBridgePinnedToTheEndpoint()
    {
        using var plan = TunnelConfigBuilder.Build(CoreSamples.Parse(CoreSamples.Vless), IPAddress.Parse("203.0.113.5"), 20001, Secret, 20002, Secret, true);
        var singBox = JsonNode.Parse(plan.SingBox.Content.Span)!;
        var xray = JsonNode.Parse(plan.Xray!.Content.Span)!;
        Assert.Equal("tun", singBox["inbounds"]![0]!["type"]!.GetValue<string>());
        Assert.Equal("203.0.113.5/32", singBox["inbounds"]![0]!["route_exclude_address"]![0]!.GetValue<string>());
        Assert.Equal("socks", singBox["outbounds"]![0]!["type"]!.GetValue<string>());
        Assert.Equal("203.0.113.5", xray["outbounds"]![0]!["settings"]!["address"]!.GetValue<string>());
        Assert.Equal(20001, xray["inbounds"]![0]!["port"]!.GetValue<int>());
    }

    [Fact]
    public void AProxyOnlyConnectionHasNoTunAndKeepsTheHostAsServerName()
    {
        var node = CoreSamples.Parse(CoreSamples.Hysteria2.Replace("sni=hy.example.com&", ""));
        using var plan = TunnelConfigBuilder.Build(node, IPAddress.Parse("203.0.113.6"), 20001, Secret, 20002, Secret, false, systemProxyPort: 20003);
        var singBox = JsonNode.Parse(plan.SingBox.Content.Span)!;
        Assert.Null(plan.Xray);
        Assert.Equal(["seltenia-diagnostic", "seltenia-system-proxy"], singBox["inbounds"]!.AsArray().Select(i => i!["tag"]!.GetValue<string>()));
        var outbound = singBox["outbounds"]![0]!;
        Assert.Equal(("203.0.113.6", "hy.example.com"), (outbound["server"]!.GetValue<string>(), outbound["tls"]!["server_name"]!.GetValue<string>()));
    }
}

public class AutoSelectionTests
{
    private static Node Group(string probe) => new()
    {
        Name = "Авто", Protocol = "auto",
        AutoSelection = new() { Candidates = [CoreSamples.Parse(CoreSamples.Vless), CoreSamples.Parse(CoreSamples.Trojan)], ProbeUrl = probe, IntervalSeconds = 60, FallbackIndex = 1 }
    };

    [Fact]
    public void AnEncodedGroupParsesBackWithItsCandidatesInOrder()
    {
        var link = AutoSelectionCodec.Encode(Group("https://www.gstatic.com/generate_204"));
        var node = CoreSamples.Parse(link);
        Assert.Equal("auto", node.Protocol);
        Assert.Equal(["vless.example.com", "trojan.example.com"], node.AutoSelection!.Candidates.Select(c => c.Host));
        Assert.Equal((60, 1), (node.AutoSelection.IntervalSeconds, node.AutoSelection.FallbackIndex));
        Assert.Equal(link, TunnelNode.ToUri(node));
    }

    [Theory]
    [InlineData("http://www.gstatic.com/generate_204")]
    [InlineData("https://10.0.0.1/generate_204")]
    [InlineData("https://localhost/generate_204")]
    public void AGroupWithoutAPublicHttpsProbeIsRefused(string probe) =>
        Assert.Equal("AUTO_PROFILE_UNSUPPORTED", Assert.Throws<ClientFault>(() => AutoSelectionCodec.Encode(Group(probe))).Code);
}

public class TunnelSupervisorTests
{
    private sealed class ManualTime : TimeProvider
    {
        public long Now;
        public override long GetTimestamp() => Now;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public void Advance(int seconds) => Now += seconds * TimeSpan.TicksPerSecond;
    }

    private sealed class Runtime : ITunnelRuntime
    {
        public int Starts, Stops;
        public Task StartAsync(Node node, CancellationToken token, bool enableSystemProxy = false, bool useTun = true) { Starts++; return Task.CompletedTask; }
        public Task StopAsync() { Stops++; return Task.CompletedTask; }
        public Task<bool> HealthyAsync(CancellationToken token) => Task.FromResult(true);
    }

    private static async Task<TunnelView> ConnectedAsync(TunnelSupervisor supervisor)
    {
        for (var i = 0; i < 200; i++) { var view = await supervisor.StatusAsync(); if (view.State != "connecting") return view; await Task.Delay(10); }
        throw new TimeoutException();
    }

    [Fact]
    public async Task PulsesKeepTheLeaseAndSilenceExpiresIt()
    {
        var time = new ManualTime(); var runtime = new Runtime();
        await using var supervisor = new TunnelSupervisor(runtime, time);
        var lease = (await supervisor.StartAsync(CoreSamples.Parse(CoreSamples.Trojan), CancellationToken.None)).LeaseId!;
        Assert.Equal("connected", (await ConnectedAsync(supervisor)).State);
        time.Advance(50); await supervisor.PulseAsync(lease); time.Advance(50);
        await supervisor.TickAsync(CancellationToken.None);
        Assert.Equal("connected", (await supervisor.StatusAsync()).State);
        Assert.Equal("LEASE_MISMATCH", (await Assert.ThrowsAsync<ClientFault>(() => supervisor.PulseAsync("other"))).Code);
        time.Advance(61);
        await supervisor.TickAsync(CancellationToken.None);
        var view = await supervisor.StatusAsync();
        Assert.Equal(("disconnected", "LEASE_EXPIRED", (string?)null, 1), (view.State, view.Code, view.LeaseId, runtime.Stops));
    }

    [Fact]
    public async Task AStopEndsTheLeaseAndAStartWhileBusyIsRefused()
    {
        var runtime = new Runtime();
        await using var supervisor = new TunnelSupervisor(runtime, new ManualTime());
        var node = CoreSamples.Parse(CoreSamples.Trojan);
        var lease = (await supervisor.StartAsync(node, CancellationToken.None, enableSystemProxy: true, useTun: false)).LeaseId;
        await ConnectedAsync(supervisor);
        Assert.Equal("TUNNEL_BUSY", (await Assert.ThrowsAsync<ClientFault>(() => supervisor.StartAsync(node, CancellationToken.None))).Code);
        var view = await supervisor.StopAsync(lease);
        Assert.Equal(("disconnected", "DISCONNECTED", 1, 1), (view.State, view.Code, runtime.Starts, runtime.Stops));
    }
}

public class ConnectionCompatibilityTests
{
    [Theory]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=tcp&security=reality&sni=a.example.com&pbk=short&sid=ab", "REALITY_FIELDS_INVALID", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=ws&security=tls&flow=xtls-rprx-vision", "FLOW_COMBINATION", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=tcp&security=reality&sni=a.example.com&pbk=BwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwc&support-x25519mlkem768=true", "REALITY_PQ_UNSUPPORTED", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=h2&security=tls", "TRANSPORT_UNSUPPORTED", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=grpc&security=tls&idle_timeout=soon", "GRPC_OPTIONS_INVALID", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=xhttp&security=tls&extra=%7Bbad", "XHTTP_OPTIONS_INVALID", true)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=xhttp&security=tls&mode=packet-up", "XHTTP_CORE_PENDING", false)]
    [InlineData("vless://" + CoreSamples.Uuid + "@a.example.com:443?type=tcp&security=tls&colour=blue", "UNKNOWN_PARAMETER_IGNORED", false)]
    [InlineData("trojan://p@a.example.com:443?allowInsecure=1", "INSECURE_TLS_REJECTED", true)]
    [InlineData("hysteria2://p@a.example.com:443?insecure=1", "INSECURE_TLS_ENABLED", false)]
    [InlineData("hysteria2://p@a.example.com:443?obfs=other", "OBFS_UNSUPPORTED", true)]
    [InlineData("hysteria2://p@a.example.com:443?obfs=salamander", "OBFS_PASSWORD_MISSING", true)]
    [InlineData("hysteria2://p@a.example.com:443?fp=chrome", "HY2_BROWSER_FINGERPRINT_UNSUPPORTED", true)]
    [InlineData("ss://cmM0LW1kNTpw@a.example.com:8388", "SHADOWSOCKS_METHOD_INVALID", true)]
    [InlineData("wireguard://bm90LWEta2V5@a.example.com:51820?publickey=bm90LWEta2V5", "WIREGUARD_KEY_INVALID", true)]
    public void TheValidatorNamesTheFaultAndOnlyBlockingOnesStopTheTunnel(string link, string code, bool blocking)
    {
        var node = CoreSamples.Parse(link);
        var issue = Assert.Single(node.View(false).Issues, i => i.Code == code);
        Assert.Equal(blocking, CompatibilityStatus.IsBlocking(issue));
        if (blocking) Assert.Equal("TUNNEL_NODE_UNSUPPORTED", Assert.Throws<ClientFault>(() => TunnelNode.Validate(node)).Code);
        else TunnelNode.Validate(node);
    }

    [Fact]
    public void AProviderServiceEntryIsShownAsItsNoticeAndNeverConnects()
    {
        var view = CoreSamples.Parse("trojan://p@device-limit.invalid:443#Лимит").View(false);
        Assert.Equal((true, SubscriptionStatus.Text("device_limit")), (CompatibilityStatus.IsServiceNotice(view), CompatibilityStatus.EntryState(view)));
        Assert.True(CompatibilityStatus.HasBlockingIssues(view));
    }
}
