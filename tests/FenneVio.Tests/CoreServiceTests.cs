using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Tests;

public class SubscriptionFetcherTests
{
    [Theory]
    [InlineData("127.0.0.1", false)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("::1", false)]
    [InlineData("fe80::1", false)]
    [InlineData("fd00::1", false)]
    [InlineData("::ffff:10.0.0.1", false)]
    [InlineData("64:ff9b::a00:1", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("1.1.1.1", true)]
    [InlineData("2606:4700::1111", true)]
    [InlineData("64:ff9b::808:808", true)]
    public void OnlyPublicAddressesArePublic(string address, bool expected) => Assert.Equal(expected, SubscriptionFetcher.IsPublic(IPAddress.Parse(address)));

    [Theory]
    [InlineData("http://example.com/sub", "SUBSCRIPTION_URL_INVALID")]
    [InlineData("https://user:pass@example.com/sub", "SUBSCRIPTION_URL_INVALID")]
    [InlineData("example.com/sub", "SUBSCRIPTION_URL_INVALID")]
    [InlineData("https://10.0.0.1/sub", "PRIVATE_ADDRESS_BLOCKED")]
    [InlineData("https://[::1]:8443/sub", "PRIVATE_ADDRESS_BLOCKED")]
    [InlineData("https://localhost/sub", "PRIVATE_ADDRESS_BLOCKED")]
    public void UrlsOutsidePublicHttpsAreRefused(string url, string code) => Assert.Equal(code, Assert.Throws<ClientFault>(() => SubscriptionFetcher.ValidateUrl(url)).Code);

    // FetchAsync itself cannot reach a loopback server without bypassing the public-address rule,
    // so the connect-time refusal is tested through the handler callback it uses.
    [Fact]
    public async Task ANameThatResolvesToLoopbackIsRefusedAtConnect()
    {
        using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false, ConnectCallback = SubscriptionFetcher.ConnectPublicAsync });
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://localhost:9/"));
        Assert.Equal("PRIVATE_ADDRESS_BLOCKED", Assert.IsType<ClientFault>(error.InnerException).Code);
    }
}

public class GeoDataTests
{
    // Protobuf: field 1 country code, field 2 repeated Domain {1 type, 2 value} or CIDR {1 ip, 2 prefix}.
    private static byte[] Field(int number, byte[] value) => [(byte)(number << 3 | 2), (byte)value.Length, .. value];
    private static byte[] Text(int number, string value) => Field(number, Encoding.UTF8.GetBytes(value));
    private static byte[] Entry(string code, params byte[][] values) => Field(1, [.. Text(1, code), .. values.SelectMany(v => Field(2, v))]);
    private static readonly byte[] Sites = [.. Entry("OTHER", [0x08, 2, .. Text(2, "other.example")]), .. Entry("TEST", [0x08, 2, .. Text(2, "example.com")], [0x08, 3, .. Text(2, "full.example.org")])];
    private static readonly byte[] Ips = Entry("TEST", [.. Field(1, [1, 2, 3, 0]), 0x10, 24]);

    private static Task<ProviderRoutingProfile> PrepareAsync(byte[] sites, string json = """{"ProxySites":["geosite:test"],"DirectIp":["geoip:test"],"Geositeurl":"https://example.com/geosite.dat","Geoipurl":"https://example.com/geoip.dat"}""")
        => new RoutingProfilePreparer((url, _) => Task.FromResult(url.EndsWith("geosite.dat") ? sites : Ips)).PrepareAsync(new ProviderRoutingProfile { Json = json }, CancellationToken.None);

    [Fact]
    public async Task GeoTagsBecomeProviderRules()
    {
        var rules = (await PrepareAsync(Sites)).Policy!.Rules;
        Assert.Equal(["vpn domain_suffix example.com", "vpn domain full.example.org", "direct ip_cidr 1.2.3.0/24"], rules.Select(r => $"{r.Action} {r.Kind} {string.Join(',', r.Values)}"));
    }

    [Theory]
    [InlineData(new byte[] { 0x0A, 0x40, 0x0A }, "ROUTING_GEODATA_INVALID")]
    [InlineData(new byte[] { 0x0A, 0x09, 0x0A, 0x04, (byte)'T', (byte)'E', (byte)'S', (byte)'T', 0x12, 0x01, 0x08 }, "ROUTING_GEODATA_INVALID")]
    [InlineData(new byte[] { 0x0A, 0x04, 0x0A, 0x02, (byte)'C', (byte)'N' }, "ROUTING_GEO_TAG_MISSING")]
    public async Task BrokenFilesAndMissingTagsAreRefused(byte[] sites, string code)
        => Assert.Equal(code, (await Assert.ThrowsAsync<ClientFault>(() => PrepareAsync(sites))).Code);
}

public class ProviderRoutingCompilerTests
{
    [Fact]
    public void ProviderPolicyDecidesRulesFinalAndDnsOfTheEngineConfig()
    {
        var policy = new ProviderRoutingPolicy
        {
            DefaultAction = "direct", DomainStrategy = "IPIfNonMatch",
            Rules = [new("ip_cidr", "block", ["10.0.0.0/8"]), new("domain_suffix", "vpn", ["example.org"])],
            RemoteDns = new("1.1.1.1", "cloudflare-dns.com", "/dns-query"), DirectDns = new("", "dns.google", "/dns-query"),
            Hosts = new() { ["router.example"] = "192.0.2.1" },
        };
        using var plan = TunnelConfigBuilder.Build(CoreSamples.Parse(CoreSamples.Trojan), IPAddress.Parse("203.0.113.5"), 20000, new string('a', 24), 20001, new string('b', 24), true, networkSettings: new NetworkSettings { ProviderRouting = policy });
        var config = JsonNode.Parse(plan.SingBox.Content.Span.ToArray())!;
        Assert.Equal("seltenia-direct", (string?)config["route"]!["final"]);
        Assert.Contains(config["outbounds"]!.AsArray(), o => (string?)o!["tag"] == "seltenia-direct");
        // Under IPIfNonMatch the domain rule comes first, then resolution, then the IP rule.
        var tail = config["route"]!["rules"]!.AsArray().TakeLast(3).Select(r => r!.ToJsonString()).ToArray();
        Assert.Equal(["""{"domain_suffix":["example.org"],"action":"route","outbound":"seltenia-proxy"}""", """{"action":"resolve","strategy":"ipv4_only"}""", """{"ip_cidr":["10.0.0.0/8"],"action":"reject"}"""], tail);
        // The direct default needs sniffing, and it precedes the fixed proxy rule for www.gstatic.com.
        var rules = config["route"]!["rules"]!.AsArray();
        Assert.Equal("sniff", (string?)rules[rules.IndexOf(rules.First(r => (string?)r!["domain"]?[0] == "www.gstatic.com")) - 1]!["action"]);
        var dns = config["dns"]!;
        Assert.Equal("provider-direct", (string?)dns["final"]);
        Assert.Equal(["AAAA", "router.example", "example.org"], dns["rules"]!.AsArray().Select(r => (string?)(r!["query_type"] ?? r["domain"] ?? r["domain_suffix"])![0]));
        Assert.Equal("provider-remote", (string?)dns["rules"]![2]!["server"]);
        var direct = dns["servers"]!.AsArray().Single(s => (string?)s!["tag"] == "provider-direct")!;
        Assert.Equal("dns.google", (string?)direct["server"]);
        Assert.Equal("seltenia-dns", (string?)direct["domain_resolver"]);
    }
}

public class NodeEndpointResolverTests
{
    private static Func<string, CancellationToken, Task<IPAddress[]>> Answers(Dictionary<string, string> answers)
        => (host, _) => answers.TryGetValue(host, out var address) ? Task.FromResult(address.Length == 0 ? Array.Empty<IPAddress>() : [IPAddress.Parse(address)]) : Task.FromException<IPAddress[]>(new SocketException((int)SocketError.HostNotFound));

    [Theory]
    [InlineData("private.example", "ENDPOINT_ADDRESS_BLOCKED")]
    [InlineData("empty.example", "ENDPOINT_RESOLVE_FAILED")]
    [InlineData("missing.example", "ENDPOINT_RESOLVE_FAILED")]
    public async Task PrivateOrUnresolvedServersAreRefused(string host, string code)
    {
        var resolve = Answers(new() { ["private.example"] = "192.168.0.10", ["empty.example"] = "" });
        var error = await Assert.ThrowsAsync<ClientFault>(() => NodeEndpointResolver.ResolveAsync(new Node { Protocol = "trojan", Host = host, Port = 443 }, CancellationToken.None, resolve));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task AutoSelectionGivesOneAddressPerCandidateAndNullForFailures()
    {
        var node = new Node { Protocol = "auto", AutoSelection = new() { Candidates = [new() { Host = "a.example" }, new() { Host = "private.example" }, new() { Host = "missing.example" }] } };
        var addresses = await NodeEndpointResolver.ResolveAsync(node, CancellationToken.None, Answers(new() { ["a.example"] = "8.8.8.8", ["private.example"] = "10.0.0.1" }));
        Assert.Equal(new IPAddress?[] { IPAddress.Parse("8.8.8.8"), null, null }, addresses);
    }

    [Fact]
    public async Task EveryAddressATunStartChecksForAPlainNodeIsExcludedFromTheTunRoute()
    {
        // As WindowsTunnelRuntime starts a plain node: the resolved addresses are checked, the engine
        // is pinned to the first one and no group is passed.
        var node = CoreSamples.Parse(CoreSamples.Vless);
        var addresses = await NodeEndpointResolver.ResolveAsync(node, CancellationToken.None, (_, _) => Task.FromResult(new[] { IPAddress.Parse("2001:4860::8888"), IPAddress.Parse("8.8.8.8") }));
        using var plan = TunnelConfigBuilder.Build(node, addresses[0], 20001, new string('s', 32), 20002, new string('s', 32), true);
        var excluded = JsonNode.Parse(plan.SingBox.Content.Span)!["inbounds"]![0]!["route_exclude_address"]!.AsArray().Select(a => (string?)a);
        Assert.Equal(addresses.Select(a => a + (a.AddressFamily == AddressFamily.InterNetwork ? "/32" : "/128")), excluded);
    }
}

public class ServerLatencyProbeTests
{
    /// <summary>Answers one address (none: the lookup fails); measurements give 42 ms or fail with the given code.</summary>
    private sealed class FakeNetwork(string address, string? failure) : IServerLatencyNetwork, IServerProxyLatencyProbe
    {
        public Task<IPAddress[]> ResolveAsync(string host, CancellationToken token) => address.Length == 0 ? Task.FromException<IPAddress[]>(new SocketException()) : Task.FromResult(new[] { IPAddress.Parse(address) });
        public Task<int?> MeasureAsync(IPAddress endpoint, int port, string method, CancellationToken token) => failure is null ? Task.FromResult<int?>(42) : Task.FromException<int?>(new SocketException());
        public Task<int?> MeasureAsync(ServerLatencyTarget target, IPAddress endpoint, CancellationToken token, string proxyMode) => failure is null ? Task.FromResult<int?>(42) : Task.FromException<int?>(new ServerLatencyFailure(failure));
    }

    [Theory]
    [InlineData("vless", "proxy_get", "1.1.1.1", null, "OK")]
    [InlineData("vless", "proxy_get", "1.1.1.1", "TLS_FAILED", "TLS_FAILED")]
    [InlineData("vless", "proxy_get", "10.0.0.1", null, "BLOCKED")]
    [InlineData("vmess", "tcp", "1.1.1.1", null, "BLOCKED")]
    [InlineData("hysteria2", "tcp", "1.1.1.1", "REFUSED", "NO_RESPONSE")]
    [InlineData("vless", "tcp", "", null, "DNS_FAILED")]
    public async Task ResultsTakeTheStatesTheAppShows(string protocol, string method, string address, string? failure, string state)
    {
        var network = new FakeNetwork(address, failure);
        var row = await new ServerLatencyProbe(network, network).CheckAsync(new ServerLatencyTarget("n1", "server.example", 443, protocol), CancellationToken.None, method);
        Assert.Equal((state, state == "OK" ? 42 : (int?)null), (row.State, row.Milliseconds));
    }
}
