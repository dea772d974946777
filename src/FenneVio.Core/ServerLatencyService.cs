/*
 * Supplies the parts of a server latency check: a target whose ToString hides its details and
 * whose connection URI is left out of JSON, a failure with a restricted error code, and a helper
 * that resolves a host and times a TCP connect.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FenneVio.Contracts;

namespace FenneVio.Core;

public sealed record ServerLatencyTarget(string NodeId, string Host, int Port, string Protocol, [property: System.Text.Json.Serialization.JsonIgnore] string? ConnectionUri = null) {
    public override string ToString() => "Latency target [redacted]";
}
/// <summary>
/// Codes outside the listed set become CHECK_FAILED.
/// </summary>
public sealed class ServerLatencyFailure : Exception { public string Code { get; } public ServerLatencyFailure(string code) : base("Latency check did not complete.") { Code = code switch { "START_TIMEOUT" or "REQUEST_TIMEOUT" or "TLS_FAILED" or "HTTP_FAILED" or "PROXY_FAILED" or "PREPARATION_FAILED" or "KEEPALIVE_UNAVAILABLE" => code, _ => "CHECK_FAILED" }; } }

public sealed class ServerLatencyNetwork : IServerLatencyNetwork {
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken token) =>
        IPAddress.TryParse(host, out var address) ? Task.FromResult(new[] { address }) : Dns.GetHostAddressesAsync(host, token);
    public async Task<int?> MeasureAsync(IPAddress address, int port, string method, CancellationToken token) {
        using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        var watch = Stopwatch.StartNew(); await socket.ConnectAsync(new IPEndPoint(address, port), token);
        // Clamped to 1–3000 ms, so a 0 ms connect reports 1 and a 5000 ms connect reports 3000.
        return (int)Math.Clamp(watch.ElapsedMilliseconds, 1, 3000);
    }
}
