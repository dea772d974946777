using System.Buffers.Binary;
using System.Text;
using FenneVio.Contracts;

namespace FenneVio.Tests;

public class FramingTests
{
    [Fact]
    public async Task RequestRoundTripsThroughAFrame()
    {
        using var stream = new MemoryStream();
        await Framing.WriteAsync(stream, new Request { Operation = "preview", Url = "https://example.com/s" }, CancellationToken.None);
        stream.Position = 0;
        var read = await Framing.ReadAsync<Request>(stream, CancellationToken.None);
        Assert.Equal("preview", read!.Operation);
        Assert.Equal("https://example.com/s", read.Url);
    }

    [Theory]
    [InlineData("{\"operation\":\"a\",\"operation\":\"b\"}", "IPC_DUPLICATE")]
    [InlineData("[1]", "IPC_JSON")]
    public async Task MalformedBodiesAreRefused(string json, string code)
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync<Request>(Frame(Encoding.UTF8.GetBytes(json), null), CancellationToken.None));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public async Task OversizeLengthIsRefusedBeforeTheBodyIsRead()
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync<Request>(Frame([], 100), CancellationToken.None, 64));
        Assert.Equal("IPC_SIZE", error.Message);
    }

    private static MemoryStream Frame(byte[] body, int? length)
    {
        var bytes = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length ?? body.Length);
        body.CopyTo(bytes, 4);
        return new MemoryStream(bytes);
    }
}

public class NetworkSettingsTests
{
    [Fact]
    public void DefaultsPassAndTheResultHoldsCopiedRules()
    {
        var rule = new RouteRule("domain_suffix", "example.com", "direct");
        var settings = new NetworkSettings { Rules = [rule] };
        var checkedSettings = settings.Checked();
        Assert.NotSame(settings.Rules, checkedSettings.Rules);
        Assert.Equal(rule, checkedSettings.Rules[0]);
    }

    [Theory]
    [InlineData(1279, "domain", "example.com", true)]
    [InlineData(1400, "ip_cidr", "10.0.0.0/33", true)]
    [InlineData(1400, "domain", "*.example.com", true)]
    [InlineData(1400, "process_name", "chrome.exe", false)]
    [InlineData(1400, "unknown", "x", true)]
    public void InvalidSettingsAreRefused(int mtu, string kind, string value, bool useTun)
    {
        var settings = new NetworkSettings { Mtu = mtu, Rules = [new RouteRule(kind, value, "vpn")] };
        Assert.Throws<ArgumentException>(() => settings.Checked(useTun));
    }

    [Fact]
    public void ProviderDnsRoundTripsInsideSettingsAndIsChecked()
    {
        var policy = new ProviderRoutingPolicy
        {
            Rules = [new ProviderRoute("domain_suffix", "direct", ["example.ru"])],
            RemoteDns = new ProviderDns("1.1.1.1", "cloudflare-dns.com", "/dns-query"),
            DirectDns = new ProviderDns("", "dns.example.ru", "/dns-query"),
        };
        var json = System.Text.Json.JsonSerializer.Serialize(new NetworkSettings { ProviderRouting = policy }, Protocol.Json);
        var back = System.Text.Json.JsonSerializer.Deserialize<NetworkSettings>(json, Protocol.Json)!.Checked();
        Assert.Equal(policy.RemoteDns, back.ProviderRouting!.RemoteDns);
        Assert.Equal(["example.ru"], back.ProviderRouting.Rules[0].Values);
        Assert.Throws<ArgumentException>(() => new ProviderDns("not-an-ip", "dns.example", "/q").Checked());
        Assert.Throws<ArgumentException>(() => new ProviderDns("", "dns.example", "relative").Checked());
        Assert.Throws<ArgumentException>(() => (policy with { DirectDns = null }).Checked());
    }
}

public class StatusTests
{
    private static CatalogView Catalog(string state, string code, string cleanup = "NOT_REQUIRED", string? installed = null) =>
        new("0.6.54", true, state, "", [], code, CleanupCode: cleanup, InstalledServiceVersion: installed);

    [Fact]
    public void ServiceReadinessChoosesTheSetupStep()
    {
        Assert.Equal(ServiceAction.Install, ServiceReadiness.Action(Catalog("unavailable", "SYSTEM_SERVICE_MISSING")));
        Assert.Equal(ServiceAction.Start, ServiceReadiness.Action(Catalog("unavailable", "SYSTEM_SERVICE_STOPPED")));
        Assert.Equal(ServiceAction.Upgrade, ServiceReadiness.Action(Catalog("unavailable", "SYSTEM_SERVICE_STOPPED", installed: "0.6.1")));
        Assert.Equal(ServiceAction.RetryStatus, ServiceReadiness.Action(Catalog("unavailable", "SYSTEM_SERVICE_UNAVAILABLE", installed: "bad")));
        Assert.Equal(ServiceAction.None, ServiceReadiness.Action(Catalog("connected", "SYSTEM_SERVICE_MISSING")));
        Assert.False(ServiceReadiness.RequiresSetup(ServiceAction.RetryStatus));
    }

    [Fact]
    public void DisconnectIsAcceptedOnlyWithCleanupSettlingOrDone()
    {
        Assert.True(DisconnectStatus.Accepted(Catalog("disconnected", "DISCONNECTED", "RELEASED"), false));
        Assert.True(DisconnectStatus.Accepted(Catalog("disconnecting", "STOPPING", "SETTLING"), false));
        Assert.False(DisconnectStatus.Accepted(Catalog("disconnected", "CLEANUP_INCOMPLETE", "RELEASED"), false));
        Assert.False(DisconnectStatus.Accepted(Catalog("disconnected", "DISCONNECTED"), true));
    }

    [Fact]
    public void ShutdownIsConfirmedOnlyWhenTheTunnelIsReleased()
    {
        Assert.True(ShutdownStatus.Confirmed(Catalog("disconnected", "READY"), false, false));
        Assert.True(ShutdownStatus.Confirmed(Catalog("unavailable", "SYSTEM_SERVICE_MISSING"), false, false));
        Assert.False(ShutdownStatus.Confirmed(Catalog("connected", "CONNECTED"), false, false));
        Assert.False(ShutdownStatus.Confirmed(Catalog("disconnected", "READY", "SETTLING"), false, false));
        Assert.False(ShutdownStatus.Confirmed(Catalog("disconnected", "READY"), false, true));
    }

    [Fact]
    public void SubscriptionStatusBlocksOnlyProviderStates()
    {
        Assert.True(SubscriptionStatus.IsBlocked("device_limit"));
        Assert.False(SubscriptionStatus.IsBlocked("unsupported"));
        Assert.Equal("Подписка импортирована", SubscriptionStatus.Text(null));
        Assert.StartsWith("Подписка истекла.", SubscriptionStatus.Notice("expired"));
    }

    [Fact]
    public void CompatibilityStatusSeparatesNoticesPreservedEntriesAndBlockingIssues()
    {
        var notice = new NodeView("n", "Notice", "vless", "", [new IssueView("DEVICE_LIMIT_NOTICE", "endpoint", "")]);
        var pending = new NodeView("p", "Pending", "vless", "XHTTP · TLS", [new IssueView("XHTTP_CORE_PENDING", "query.type", "")]);
        var blocked = new NodeView("b", "Blocked", "vless", "", [new IssueView("REALITY_FIELDS_INVALID", "query.pbk", "")]);
        var preserved = new NodeView("u", "Entry", "unsupported", "", [new IssueView("PROTOCOL_UNSUPPORTED", "protocol", "")]);
        Assert.True(CompatibilityStatus.IsServiceNotice(notice));
        Assert.Equal(SubscriptionStatus.Text("device_limit"), CompatibilityStatus.EntryState(notice));
        Assert.False(CompatibilityStatus.HasBlockingIssues(pending));
        Assert.True(CompatibilityStatus.HasBlockingIssues(blocked));
        Assert.False(CompatibilityStatus.IsServiceNotice(blocked));
        Assert.False(CompatibilityStatus.IsConnection(preserved));
        Assert.True(CompatibilityStatus.IsConnection(pending));
    }

    [Fact]
    public void ActiveConnectionIsCapturedFromTheCatalogAndShownOnlyToTheOwner()
    {
        var node = new NodeView("node", "Server", "vless", "TCP · TLS", []);
        var catalog = new CatalogView("0.6.54", true, "connected", "", [new SourceView("src", "Provider", "vpn", "ready", null, null, null, null, true, true, false, null, false, 1, [node])]);
        var view = ActiveConnectionView.Capture(catalog, "src", "node")!;
        Assert.Equal(("Server", "Provider"), (view.Name, view.SourceName));
        Assert.Null(ActiveConnectionView.Capture(catalog, "src", "other"));
        Assert.Same(view, view.ForState("connected", true));
        Assert.Null(view.ForState("connecting", true));
        Assert.Null(view.ForState("connected", false));
    }
}

public class SafeDiagnosticReportTests
{
    [Fact]
    public void ReportCarriesOnlyAllowlistedLabels()
    {
        var secret = "vless://secret-uuid@203.0.113.9:443";
        var nodes = new[]
        {
            new NodeView("id-1", secret, "vless", secret, [new IssueView("XHTTP_CORE_PENDING", "query.type", "")],
                new CompatibilityView("connection", "vless", "xhttp", "reality", "auto", ["pbk", "private-key"], [], 0, new ExtraShapeView("absent", [], 0, false))),
            new NodeView("id-2", "Server", "vless", "", [new IssueView("REALITY_FIELDS_INVALID", "query.pbk", ""), new IssueView("MY_SECRET_CODE", secret, secret)]),
        };
        var source = new SourceView("src-id", secret, "vpn", "weird-state", null, null, null, secret, true, true, true, secret, true, 3, nodes,
            Routing: new RoutingProfileView(secret, "compiled", true, 100000, null, secret));
        var report = SafeDiagnosticReport.Create(new CatalogView("0.6.54", true, "connected", secret, [source], secret, "tun", FailureCode: secret));
        var json = System.Text.Json.JsonSerializer.Serialize(report, Protocol.Json);
        Assert.DoesNotContain("secret", json);
        Assert.DoesNotContain("203.0.113.9", json);
        Assert.DoesNotContain("private-key", json);
        var reported = report.Sources.Single();
        Assert.Equal("unrecognized", reported.State);
        Assert.Equal(["REALITY_FIELDS_INVALID", "UNCLASSIFIED_ERROR", "XHTTP_CORE_PENDING"], reported.IssueCodes);
        Assert.Equal((1, 1), (reported.BlockedConnectionCount, reported.InformationalConnectionCount));
        Assert.Equal((8192, "unknown"), (reported.Routing!.RuleCount, reported.Routing.Vendor));
        Assert.Equal("UNCLASSIFIED_ERROR", report.ConnectionCode);
    }
}
