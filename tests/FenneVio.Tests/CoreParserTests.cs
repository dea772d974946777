using System.Text;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Tests;

public class CoreParserTests
{
    /// <summary>
    /// The three config formats are Xray JSON, sing-box JSON and Mihomo YAML, each with one proxy.
    /// </summary>
    const string Xray = """{"remarks":"X","outbounds":[{"protocol":"vless","tag":"proxy","settings":{"vnext":[{"address":"x.example.com","port":443,"users":[{"id":"11111111-1111-1111-1111-111111111111","encryption":"none"}]}]},"streamSettings":{"network":"ws","security":"tls","tlsSettings":{"serverName":"x.example.com"},"wsSettings":{"path":"/ws"}}},{"protocol":"freedom","tag":"direct"}]}""";
    const string SingBox = """{"outbounds":[{"type":"trojan","tag":"S","server":"s.example.com","server_port":443,"password":"pw","tls":{"enabled":true,"server_name":"s.example.com"}},{"type":"direct","tag":"direct"}]}""";
    const string Mihomo = "proxies:\n  - name: M\n    type: ss\n    server: m.example.com\n    port: 8388\n    cipher: aes-256-gcm\n    password: pw\n";

    /// <summary>
    /// With preserve set, unsupported lines are kept as entries instead of refusing the import.
    /// </summary>
    static ParsedSubscription Parse(string text, bool preserve = false) => SubscriptionParser.Parse(Encoding.UTF8.GetBytes(text), null, preserve);

    /// <summary>
    /// The fourth row is a base64 link list with a profile-title header. Only the config rows carry
    /// the config notice.
    /// </summary>
    public static TheoryData<string, string, string, bool> Formats => new()
    {
        { Xray, "vless", "x.example.com", true },
        { SingBox, "trojan", "s.example.com", true },
        { Mihomo, "shadowsocks", "m.example.com", true },
        { Convert.ToBase64String(Encoding.UTF8.GetBytes("#profile-title: Б\ntrojan://pw@b.example.com:443#B\nhysteria2://pw@h.example.com:443?sni=h.example.com#H")), "trojan", "b.example.com", false },
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public void ConfigsAndListsBecomeNodes(string text, string protocol, string host, bool config)
    {
        var parsed = Parse(text);
        Assert.Equal(protocol, parsed.Nodes[0].Protocol);
        Assert.Equal(host, parsed.Nodes[0].Host);
        Assert.Equal("ready", parsed.State);
        Assert.Equal(config ? ConfigSubscriptionReader.Notice : null, parsed.Notice);
        // The title comes from the header line, and both links become nodes.
        if (!config) Assert.Equal(("Б", 2), (parsed.Metadata.Title, parsed.Nodes.Count));
    }

    [Fact]
    public void XrayBalancerBecomesOneAutoSelectionNode()
    {
        // Two trojan outbounds sit behind a leastPing balancer with fallback p-2 and a 30s probe
        // interval.
        var profile = """{"remarks":"Auto","outbounds":[{"protocol":"trojan","tag":"p-1","settings":{"servers":[{"address":"a.example.com","port":443,"password":"pw1"}]}},{"protocol":"trojan","tag":"p-2","settings":{"servers":[{"address":"b.example.com","port":443,"password":"pw2"}]}}],"routing":{"rules":[{"type":"field","network":"tcp,udp","balancerTag":"auto"}],"balancers":[{"tag":"auto","selector":["p-"],"strategy":{"type":"leastPing"},"fallbackTag":"p-2"}]},"observatory":{"subjectSelector":["p-"],"probeUrl":"https://www.google.com/generate_204","probeInterval":"30s"}}""";
        // Wrapped in an array, the profile still yields one auto node. Its host and port come from
        // the fallback p-2.
        var node = Assert.Single(Parse("[" + profile + "]").Nodes);
        Assert.Equal(("auto", "b.example.com", 443, 2), (node.Protocol, node.Host, node.Port, node.AutoSelection!.Candidates.Count));
        Assert.Equal(30, node.AutoSelection.IntervalSeconds);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnsupportedLinesArePreservedOrRefused(bool preserve)
    {
        const string text = "trojan://pw@a.example.com:443#A\nssr://abc";
        if (!preserve)
        {
            // Without preserve, one unsupported line refuses the whole import, and the message
            // counts such lines per scheme.
            var fault = Assert.Throws<ClientFault>(() => Parse(text));
            Assert.Equal("PROTOCOL_UNSUPPORTED", fault.Code);
            Assert.Contains("ssr × 1", fault.Message);
            return;
        }
        var parsed = Parse(text, true);
        // Supported entries carry an empty UnsupportedUri, while the preserved one keeps its line
        // verbatim.
        Assert.Equal(["", "ssr://abc"], parsed.Nodes.Select(n => n.UnsupportedUri));
        Assert.Equal("ready", parsed.State);
        Assert.Contains("ssr × 1", parsed.Notice);
    }

    [Fact]
    public void ManifestLinksAreReadAsAList()
    {
        // A version 1 manifest is read as a link list and gets no config notice.
        var parsed = Parse("""{"kind":"subscription","version":1,"links":["trojan://pw@a.example.com:443#A"]}""");
        Assert.Equal("a.example.com", Assert.Single(parsed.Nodes).Host);
        Assert.Null(parsed.Notice);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{}")]
    [InlineData("""{"version":1,"name":"A","candidates":["vless://x"],"probeUrl":"https://www.google.com/generate_204","intervalSeconds":30,"concurrent":false,"fallbackIndex":0}""")]
    [InlineData("""{"version":1,"name":"A","candidates":["trojan://pw@a.example.com:443"],"probeUrl":"http://www.google.com/generate_204","intervalSeconds":30,"concurrent":false,"fallbackIndex":0}""")]
    [InlineData("""{"version":1,"name":"A","candidates":["trojan://pw@a.example.com:443"],"probeUrl":"https://www.google.com/generate_204","intervalSeconds":30,"concurrent":false,"fallbackIndex":1}""")]
    public void AutoSelectionDecodeFaultsShareOneCode(string payload)
    {
        // Every fault shares one code: not JSON, an empty object, an unparsable candidate, an http
        // probe URL, and a fallback index past the last candidate.
        var link = AutoSelectionCodec.Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        Assert.Equal("AUTO_PROFILE_UNSUPPORTED", Assert.Throws<ClientFault>(() => AutoSelectionCodec.Decode(link)).Code);
    }

    /// <summary>
    /// Any one fault refuses everything. The cases are: byte 0xFF, never valid UTF-8; a repeated
    /// query parameter; a bad percent escape; manifest version 2; Hysteria 1; a YAML anchor; and a
    /// server address holding @, /? or /#.
    /// </summary>
    public static TheoryData<byte[], string> Faults => new()
    {
        { [0x76, 0xFF, 0x3A], "INVALID_UTF8" },
        { Encoding.UTF8.GetBytes("vless://11111111-1111-1111-1111-111111111111@a.example.com:443?sni=a.com&sni=b.com"), "DUPLICATE_PARAMETER" },
        { Encoding.UTF8.GetBytes("trojan://pw@a.example.com:443?sni=%zz"), "URI_INVALID" },
        { Encoding.UTF8.GetBytes("""{"kind":"subscription","version":2,"links":[]}"""), "MANIFEST_VERSION" },
        { Encoding.UTF8.GetBytes("proxies:\n  - name: H\n    type: hysteria\n    server: h.example.com\n    port: 443\n"), "HYSTERIA1_UNSUPPORTED" },
        { Encoding.UTF8.GetBytes("proxies: &a\n  - name: H\n"), "YAML_REFERENCE_UNSUPPORTED" },
        { Encoding.UTF8.GetBytes("""{"outbounds":[{"protocol":"socks","settings":{"servers":[{"address":"a.example.com@b.example.com","port":1080}]}}]}"""), "CONFIG_SHAPE" },
        { Encoding.UTF8.GetBytes("""{"outbounds":[{"protocol":"shadowsocks","settings":{"servers":[{"address":"a.example.com/?","port":8388,"method":"aes-256-gcm","password":"pw"}]}}]}"""), "CONFIG_SHAPE" },
        { Encoding.UTF8.GetBytes("""{"outbounds":[{"type":"tuic","server":"a.example.com/#","server_port":443,"uuid":"11111111-1111-1111-1111-111111111111","password":"pw"}]}"""), "CONFIG_SHAPE" },
        { Encoding.UTF8.GetBytes("trojan://" + new string('a', 17_000) + "@a.example.com:443"), "LINE_LIMIT" },
        { Encoding.UTF8.GetBytes(string.Join('\n', Enumerable.Range(1, 2049).Select(i => $"trojan://pw@a.example.com:{i}"))), "NODE_LIMIT" },
    };

    /// <summary>
    /// A 17000-character line exceeds the line limit, and 2049 links exceed the node limit.
    /// </summary>
    [Theory]
    [MemberData(nameof(Faults))]
    public void ParserFaultsRefuseTheWholeImport(byte[] body, string code)
        => Assert.Equal(code, Assert.Throws<ClientFault>(() => SubscriptionParser.Parse(body)).Code);
}

public class CoreSubscriptionPreviewTests
{
    sealed class QueueFetcher : ISubscriptionFetcher
    {
        /// <summary>
        /// The default answer is a timeout fault, so any fetch a test has not set up fails.
        /// </summary>
        public Func<string, FetchResult> Answer = _ => throw new ClientFault("SUBSCRIPTION_TIMEOUT", "Время ожидания истекло.");
        public Task<FetchResult> FetchAsync(string url, string deviceId, string? etag, string? lastModified, CancellationToken token) => Task.FromResult(Answer(url));
    }

    static FetchResult Body(string text) => new(false, Encoding.UTF8.GetBytes(text), new Dictionary<string, string>(), null, null);

    [Fact]
    public async Task ALocalGroupKeepsUnsupportedLinesButRefusesRouting()
    {
        var manager = new SubscriptionManager(new MemoryVault(), new QueueFetcher());
        var group = (await manager.CreateLocalAsync("Мои")).Sources.Single();
        // A local group keeps the ssr line as an unsupported entry.
        var preview = await manager.PreviewAsync(new Request { Operation = "local-append-preview", SourceId = group.Id, Content = "trojan://pw@a.example.com:443#A\nssr://abc" });
        Assert.Equal(["trojan", "unsupported"], (await manager.CommitAsync(preview.Id)).Sources.Single().Nodes.Select(n => n.Protocol));
        // Routing links are refused in a local group, even though unsupported lines are kept.
        var routing = await Assert.ThrowsAsync<ClientFault>(() => manager.PreviewAsync(new Request { Operation = "local-append-preview", SourceId = group.Id, Content = "happ://routing/off" }));
        Assert.Equal("LOCAL_ROUTING_UNSUPPORTED", routing.Code);
    }

    [Fact]
    public async Task ARoutingVariantOfTheFetchedSubscriptionCanBeChosenAndReachesThePlan()
    {
        // The routing link carries base64 JSON. GlobalProxy "false" becomes direct as the plan's
        // default action.
        var routing = "happ://routing/add/" + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"Name":"Провайдер","GlobalProxy":"false","ProxySites":["domain:example.org"]}"""));
        var manager = new SubscriptionManager(new MemoryVault(), new QueueFetcher { Answer = _ => Body(routing + "\ntrojan://pw@a.example.com:443#A") });
        var source = (await manager.CommitAsync((await manager.PreviewAsync(new Request { Operation = "preview", Url = "https://sub.example.com/s" })).Id)).Sources.Single();
        // No error of its own: null, so the app's row falls back to the subscription's error.
        Assert.Null(source.RoutingVariants!.Single().ErrorCode);
        // After selection, the plan carries the provider rules and the status marks routing as
        // selected.
        await manager.SelectRoutingVariantAsync(source.Id, true, source.RoutingVariants!.Single().Id, default, "provider");
        var plan = await manager.ConnectionPlanAsync(source.Id, source.Nodes.Single().Id, null, true);
        Assert.Equal(("direct", "example.org"), (plan.NetworkSettings.ProviderRouting!.DefaultAction, plan.NetworkSettings.ProviderRouting.Rules.Single().Values.Single()));
        Assert.True((await manager.StatusAsync()).Sources.Single().Routing!.Selected);
    }

    [Theory]
    [InlineData("trojan://pw@device-limit.invalid:443#Лимит", "HWID_LIMIT_REACHED", "device_limit")]
    [InlineData(null, "SUBSCRIPTION_TIMEOUT", "ready")]
    [InlineData("", "NO_COMPATIBLE_UPDATE", "ready")]
    public async Task RefreshFailuresAreRecordedOnTheSavedSource(string? body, string code, string state)
    {
        // The first fetch succeeds, so a source with node A is saved.
        var fetcher = new QueueFetcher { Answer = _ => Body("trojan://pw@a.example.com:443#A") };
        var manager = new SubscriptionManager(new MemoryVault(), fetcher);
        var preview = await manager.PreviewAsync(new Request { Operation = "preview", Url = "https://sub.example.com/s" });
        var source = (await manager.CommitAsync(preview.Id)).Sources.Single();
        // A null body reuses the default timeout answer. The device-limit host and the empty body
        // stand for the other failures.
        fetcher.Answer = body is null ? new QueueFetcher().Answer : _ => Body(body);
        Assert.Equal(code, (await Assert.ThrowsAsync<ClientFault>(() => manager.PreviewAsync(new Request { Operation = "preview", SourceId = source.Id }))).Code);
        var after = (await manager.StatusAsync()).Sources.Single();
        // The failure is recorded on the source, and the saved node A survives it.
        Assert.Equal((code, state, "A"), (after.LastErrorCode, after.State, after.Nodes.Single().Name));
    }
}
