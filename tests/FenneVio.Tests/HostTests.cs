/*
 * Exercises four host-side pieces against in-process fakes: the named-pipe tunnel client against a
 * one-shot broker, the proxy latency probe against a local SOCKS5 proxy that ends TLS and answers
 * HTTP/1.1, the latency batch against a fake engine runtime and resolver, and the system proxy
 * lease against in-memory settings and journal. Each fake reproduces just enough of its peer to
 * steer the code under test into one outcome. The assertions then read back the code, view or
 * state that outcome produces. Pipe names come from fresh GUIDs and listener ports from the
 * operating system, so cases do not share endpoints.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using FenneVio.Contracts;
using FenneVio.Core;
using FenneVio.Service;
using FenneVio.Service.Latency;

namespace FenneVio.Tests;

public class TunnelClientTests
{
    /// <summary>
    /// Broker status sent back in the fake replies; its READY code is what the echo case expects
    /// the client to pass through unchanged.
    /// </summary>
    private static readonly TunnelView Ready = new(true, "disconnected", "READY");

    /// <summary>Serves one exchange on a loopback pipe the way the broker does.</summary>
    private static async Task<TunnelView> ExchangeAsync(Func<TunnelRequest, TunnelReply> broker, TunnelRequest request)
    {
        // A fresh GUID per exchange keeps concurrently running tests from opening the same pipe
        // name.
        var name = "fv-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The server side runs on its own task so the client below can connect. It reads one
        // framed request, hands it to the fake broker and writes back exactly one framed reply.
        var served = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var received = await Framing.ReadAsync<TunnelRequest>(server, CancellationToken.None);
            await Framing.WriteAsync(server, broker(received!), CancellationToken.None);
        });
        var view = await new TunnelClient(name).SendAsync(request, CancellationToken.None);
        // Awaiting the server task after the client returns surfaces any exception thrown while
        // serving, instead of leaving it unobserved.
        await served;
        return view;
    }

    [Theory]
    [InlineData("echo", true, "READY")]
    [InlineData("other-request", false, "SYSTEM_SERVICE_UNAVAILABLE")]
    [InlineData("old-broker", false, "SYSTEM_SERVICE_UPGRADE_REQUIRED")]
    public async Task StatusIsTheBrokersViewOnlyWhenTheReplyAnswersThisRequest(string broker, bool available, string code)
    {
        // The fake broker echoes the request id and protocol version unless the case says
        // otherwise. A fresh id makes the reply answer some other request, and protocol version 6
        // is the value used for the old broker.
        var view = await ExchangeAsync(r => new TunnelReply
        {
            Ok = true, RequestId = broker == "other-request" ? Guid.NewGuid().ToString("N") : r.RequestId,
            ProtocolVersion = broker == "old-broker" ? 6 : r.ProtocolVersion, BrokerVersion = "0.6.54", Status = Ready,
        }, new TunnelRequest { Operation = "status" });
        // Only the echo case keeps the broker's status and version. The other two come back
        // unavailable, with their own code and no broker version.
        Assert.Equal((available, code), (view.Available, view.Code));
        Assert.Equal(available ? "0.6.54" : null, view.BrokerVersion);
    }

    [Fact]
    public async Task RefusedOperationThrowsTheBrokersCode()
    {
        // A reply with Ok false and the request's own id is a refusal, so the client throws with
        // the broker's code instead of returning a view.
        var error = await Assert.ThrowsAsync<ClientFault>(() => ExchangeAsync(
            r => new TunnelReply { Ok = false, RequestId = r.RequestId, Code = "LEASE_MISMATCH" },
            new TunnelRequest { Operation = "pulse", LeaseId = "x" }));
        Assert.Equal("LEASE_MISMATCH", error.Code);
        // The message comes from the client's own lookup for that code; the reply carries none.
        Assert.Equal(TunnelClient.Message("LEASE_MISMATCH"), error.Message);
    }

    [Fact]
    public async Task NoBrokerGivesAnUnavailableViewInsteadOfATimeout()
    {
        // Nothing listens on this freshly named pipe, so the status call has to return an
        // unavailable view by itself.
        var view = await new TunnelClient("fv-test-" + Guid.NewGuid().ToString("N")).StatusAsync(CancellationToken.None);
        Assert.False(view.Available);
        Assert.Equal("unavailable", view.State);
        Assert.StartsWith("SYSTEM_SERVICE_", view.Code);
    }
}

public class ProxyGetLatencyProbeTests
{
    /// <summary>
    /// The fake proxy accepts only this password, and the same value is handed to the probe's
    /// handler, so authentication passes except in deny mode.
    /// </summary>
    private const string Password = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// A SOCKS5 proxy with password authentication that ends TLS itself and answers every request
    /// on the connection: 204, 500, or 204 with Connection: close.
    /// </summary>
    private static async Task ServeAsync(TcpListener listener, X509Certificate2 certificate, string mode)
    {
        // Accepts until the listener is stopped. Each connection is served on its own task, so
        // several probe connections can be open at once.
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using var connection = client;
                var stream = connection.GetStream();
                // SOCKS5 greeting: the second byte is the number of offered methods, which are
                // read and ignored.
                var greeting = new byte[2];
                await stream.ReadExactlyAsync(greeting);
                await stream.ReadExactlyAsync(new byte[greeting[1]]);
                // Version 5 with method 2 selects username/password authentication.
                await stream.WriteAsync(new byte[] { 5, 2 });
                // The sub-negotiation sends a version byte and the username length, then the
                // username, then the password length and the password.
                var user = new byte[2];
                await stream.ReadExactlyAsync(user);
                await stream.ReadExactlyAsync(new byte[user[1]]);
                var passwordLength = new byte[1];
                await stream.ReadExactlyAsync(passwordLength);
                var password = new byte[passwordLength[0]];
                await stream.ReadExactlyAsync(password);
                var accepted = mode != "deny" && Encoding.UTF8.GetString(password) == Password;
                // Status 0 accepts and 1 refuses; after a refusal the connection is dropped, which
                // the deny case expects to surface as PROXY_FAILED.
                await stream.WriteAsync(new byte[] { 1, (byte)(accepted ? 0 : 1) });
                if (!accepted) return;
                // Connect request header: version, command, reserved byte and address type, where
                // 1 is IPv4, 3 a length-prefixed domain name and 4 IPv6.
                var head = new byte[4];
                await stream.ReadExactlyAsync(head);
                var length = new byte[1];
                if (head[3] == 3) await stream.ReadExactlyAsync(length);
                // Skips the address plus two port bytes: a 13-byte domain name reads 15 bytes,
                // IPv4 reads 6 and IPv6 reads 18.
                await stream.ReadExactlyAsync(new byte[(head[3] switch { 1 => 4, 4 => 16, _ => length[0] }) + 2]);
                await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
                await using var tls = new SslStream(stream);
                try
                {
                    // Without a validation override the probe rejects this self-signed
                    // certificate, and the failed handshake is swallowed by the catch below.
                    await tls.AuthenticateAsServerAsync(certificate);
                    using var reader = new StreamReader(tls, Encoding.ASCII);
                    // Every blank line ends one request's headers and gets one response, so a
                    // kept-alive connection is answered repeatedly until the client closes it.
                    while (await reader.ReadLineAsync() is { } line)
                        if (line.Length == 0)
                            await tls.WriteAsync(Encoding.ASCII.GetBytes(mode switch
                            {
                                "500" => "HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\n\r\n",
                                "close" => "HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n",
                                _ => "HTTP/1.1 204 No Content\r\n\r\n",
                            }));
                }
                catch (Exception error) when (error is IOException or AuthenticationException) { }
            });
        }
    }

    [Theory]
    [InlineData("ok", true, "keep_alive", null)]
    [InlineData("ok", true, "fresh", null)]
    [InlineData("close", true, "keep_alive", "KEEPALIVE_UNAVAILABLE")]
    [InlineData("500", true, "fresh", "HTTP_FAILED")]
    [InlineData("deny", true, "fresh", "PROXY_FAILED")]
    [InlineData("ok", false, "keep_alive", "TLS_FAILED")]
    public async Task MeasuresThroughTheLocalProxyOrNamesTheFailure(string mode, bool trusted, string proxyMode, string? failure)
    {
        // The self-signed certificate is valid from a day ago to a day ahead, so small clock
        // differences cannot make it expired or not yet valid.
        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=www.gstatic.com", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // for the handler.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The accept loop is not awaited; stopping the listener in finally makes its pending
            // accept fail, which ends the loop.
            _ = ServeAsync(listener, certificate, mode);
            // The handler's callback increments this counter with Interlocked and the probe reads
            // it through Volatile.Read, because the two may run on different threads.
            var connections = 0;
            var handler = ProxyGetLatencyProbe.Handler(((IPEndPoint)listener.LocalEndpoint).Port, Password, () => Interlocked.Increment(ref connections));
            // Accepting any certificate lets TLS succeed against the self-signed one; the
            // untrusted case leaves validation on to get TLS_FAILED.
            if (trusted) handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            // An infinite timeout keeps HttpClient from cancelling a request on its own in these
            // tests.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            var measure = ProxyGetLatencyProbe.GetAsync(client, CancellationToken.None, proxyMode, () => Volatile.Read(ref connections));
            // Success must give a value from 1 to 10 000. Each failure case must throw
            // ServerLatencyFailure with the code given in its InlineData.
            if (failure is null)
                Assert.InRange((await measure)!.Value, 1, 10_000);
            else
                Assert.Equal(failure, (await Assert.ThrowsAsync<ServerLatencyFailure>(() => measure)).Code);
        }
        finally { listener.Stop(); }
    }
}

public class ProxyLatencyBatchTests
{
    private const string Vless = "vless://6f1c1f6e-2b8a-4d53-9a55-3f0b4a1c2d3e@a.example.com:443?encryption=none&security=tls&sni=a.example.com&type=tcp#A";

    /// <summary>
    /// Fake engine runtime. Starting the engine whose name equals failing throws; any other start
    /// succeeds and returns this object as a handle whose disposal does nothing.
    /// </summary>
    private sealed class Runtime(string? failing) : IProxyBatchRuntime, IAsyncDisposable
    {
        public void Validate() { }
        public Task<IAsyncDisposable> StartAsync(string core, CompiledOutbound config, CancellationToken token) =>
            core == failing ? throw new InvalidOperationException("ENGINE_START_FAILED") : Task.FromResult<IAsyncDisposable>(this);
        public ValueTask DisposeAsync() => default;
    }

    [Theory]
    [InlineData("a.example.com", "10.0.0.5", null, "BLOCKED")]
    [InlineData("a.example.com", null, null, "DNS_FAILED")]
    [InlineData("b.example.com", "1.1.1.1", null, "PREPARATION_FAILED")]
    [InlineData("a.example.com", "1.1.1.1", "xray", "PREPARATION_FAILED")]
    public async Task TargetsThatCannotBeMeasuredKeepTheirReason(string host, string? address, string? failingEngine, string state)
    {
        var target = new ServerLatencyTarget("n1", host, 443, "vless", Vless);
        // The resolver throws SocketException when no address is given and otherwise returns the
        // one parsed address. A 10.x private address gives BLOCKED and a failed lookup gives
        // DNS_FAILED. A host that differs from the URI's, or an Xray engine that will not start,
        // gives PREPARATION_FAILED.
        await using var batch = await ProxyLatencyBatch.CreateAsync([target], new Runtime(failingEngine),
            (_, _) => address is null ? throw new SocketException() : Task.FromResult(new[] { IPAddress.Parse(address) }), CancellationToken.None);
        Assert.Equal(state, (await batch.CheckAsync(target, CancellationToken.None, "keep_alive")).State);
    }

    [Fact]
    public async Task SingBoxThatDoesNotStartFailsTheBatch()
    {
        var target = new ServerLatencyTarget("n1", "a.example.com", 443, "vless", Vless);
        // An Xray start failure only marks the target, but a singbox start failure makes
        // CreateAsync itself throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProxyLatencyBatch.CreateAsync([target], new Runtime("singbox"),
            (_, _) => Task.FromResult(new[] { IPAddress.Parse("1.1.1.1") }), CancellationToken.None));
    }

    [Fact]
    public void PlanRoutesEveryTargetThroughItsOwnInbound()
    {
        // Two vless URIs on hosts a and c, with a hysteria2 URI on host b between them.
        string[] uris = [Vless, "hysteria2://secret@b.example.com:443?sni=b.example.com#B", Vless.Replace("a.example.com", "c.example.com")];
        var plans = uris.Select((uri, i) => TunnelConfigBuilder.Build(SubscriptionParser.Parse(Encoding.UTF8.GetBytes(uri)).Nodes.Single(),
            IPAddress.Parse($"1.1.1.{i + 1}"), 20000 + 2 * i, new string('b', 32), 20001 + 2 * i, new string('d', 32), false,
            networkSettings: new() { IpMode = "dual" })).ToArray();
        using var plan = LatencyBatchPlan.Build(plans);
        // The per-entry plans are disposed before the merged plan is read, so the merged plan must
        // keep its own copy of what it needs.
        foreach (var entry in plans) entry.Dispose();
        // Both vless entries share Xray shard 0; the hysteria2 entry is marked -1 because it has
        // no Xray shard.
        Assert.Equal([0, -1, 0], plan.XrayShardByEntry);
        var sing = JsonNode.Parse(plan.SingBox.Content.Span)!;
        var xray = JsonNode.Parse(Assert.Single(plan.Xray).Content.Span)!;
        // Each entry's SingBox inbound is routed to an outbound. Hysteria2 goes straight to its
        // resolved server. Each vless outbound instead points at its Xray bridge inbound, whose
        // routing rule leads to an Xray outbound addressed to the entry's resolved IP.
        for (var i = 0; i < uris.Length; i++)
        {
            var rule = sing["route"]!["rules"]!.AsArray().Single(r => r!["inbound"]![0]!.GetValue<string>() == $"seltenia-diagnostic-{i}")!;
            var outbound = sing["outbounds"]!.AsArray().Single(o => o!["tag"]!.GetValue<string>() == rule["outbound"]!.GetValue<string>())!;
            Assert.Equal(20001 + 2 * i, sing["inbounds"]!.AsArray().Single(n => n!["tag"]!.GetValue<string>() == $"seltenia-diagnostic-{i}")!["listen_port"]!.GetValue<int>());
            if (i == 1) { Assert.Equal("1.1.1.2", outbound["server"]!.GetValue<string>()); continue; }
            Assert.Equal(20000 + 2 * i, outbound["server_port"]!.GetValue<int>());
            var bridge = xray["inbounds"]!.AsArray().Single(n => n!["port"]!.GetValue<int>() == 20000 + 2 * i)!["tag"]!.GetValue<string>();
            var route = xray["routing"]!["rules"]!.AsArray().Single(r => r!["inboundTag"]![0]!.GetValue<string>() == bridge)!["outboundTag"]!.GetValue<string>();
            Assert.Equal($"1.1.1.{i + 1}", xray["outbounds"]!.AsArray().Single(o => o!["tag"]!.GetValue<string>() == route)!["settings"]!["address"]!.GetValue<string>());
        }
    }
}

public class SystemProxyLeaseTests
{
    /// <summary>
    /// Fake proxy settings that store every write and keep their starting snapshot for comparison.
    /// </summary>
    private sealed class Settings(ProxySnapshot original) : WindowsProxySettings
    {
        private readonly ProxySnapshot original = original;
        public ProxySnapshot Current = original;
        // Reads back one flag more (PROXY_TYPE_AUTO_DETECT) than the host wrote, so the host's own write never matches.
        public override ProxySnapshot Read() => Current == original ? Current : Current with { Flags = Current.Flags | 8 };
        /// <summary>
        /// Writes always succeed and ignore the failure code, so the mismatch can come only from
        /// the read-back.
        /// </summary>
        public override void Write(ProxySnapshot value, string failureCode) => Current = value;
    }

    /// <summary>
    /// Keeps the journal entry in a field; Exists, Load, Save and Delete all act on it alone.
    /// </summary>
    private sealed class Journal() : EncryptedProxyJournal("")
    {
        public ProxyJournal? Entry;
        public override bool Exists => Entry is not null;
        public override ProxyJournal? Load() => Entry;
        public override void Save(ProxyJournal entry) => Entry = entry;
        public override void Delete() => Entry = null;
    }

    [Fact]
    public void AnUnconfirmedActivatePutsTheOriginalSettingsBack()
    {
        var original = new ProxySnapshot(1, null, null, "http://wpad.example/proxy.pac");
        var settings = new Settings(original);
        var journal = new Journal();
        var lease = new SystemProxyLease(settings, journal);
        // Activate writes the settings, reads back a different value and throws. The test then
        // expects the original snapshot restored and no recovery left pending.
        Assert.Equal("PROXY_EFFECTIVE_CONFIG_MISMATCH", Assert.Throws<ClientFault>(() => lease.Activate(20808)).Code);
        Assert.Equal(original, settings.Current);
        Assert.False(lease.PendingRecovery);
    }
}
