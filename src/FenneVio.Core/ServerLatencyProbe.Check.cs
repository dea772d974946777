using System.Net;
using System.Net.Sockets;
using FenneVio.Contracts;

namespace FenneVio.Core;

public sealed partial class ServerLatencyProbe
{
    /// <summary>
    /// One row in the states the app shows: OK with milliseconds, BLOCKED (not checked: no method
    /// for the protocol, or a non-public address), DNS_FAILED, a proxy failure code, CHECK_TIMEOUT
    /// when the whole proxy check runs out of time, or TIMEOUT / NO_RESPONSE for TCP.
    /// </summary>
    public async Task<ServerLatencyView> CheckAsync(ServerLatencyTarget target, CancellationToken token, string method = "proxy_get", string proxyMode = "keep_alive")
    {
        var shown = Method(target.Protocol, method);
        ServerLatencyView Row(string state, int? milliseconds = null) => new(target.NodeId, shown, state, milliseconds, proxyMode);
        if (shown == "none") return Row("BLOCKED");
        if (shown == "proxy_get" && proxyProbe is null) return Row("PREPARATION_FAILED");
        // The proxy budget covers the engine start (12 s) and both test sites (10 s each); TCP
        // gets the 3 s its measurement is clamped to, plus the lookup.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(shown == "proxy_get" ? TimeSpan.FromSeconds(40) : TimeSpan.FromSeconds(8));
        IPAddress[] addresses;
        // An auto-selection node has no address of its own; its candidates are resolved when the
        // test plan is built, which keys the node's single entry by IPAddress.Any.
        if (target.Protocol == "auto") addresses = [IPAddress.Any];
        else
        {
            try { addresses = await transport.ResolveAsync(target.Host, deadline.Token).ConfigureAwait(false); }
            catch (Exception error) when (error is SocketException or ArgumentException || error is OperationCanceledException && !token.IsCancellationRequested) { return Row("DNS_FAILED"); }
            if (addresses.Length is 0 or > 16) return Row("DNS_FAILED");
            if (addresses.Any(a => !SubscriptionFetcher.IsPublic(a))) return Row("BLOCKED");
            // The same two addresses, IPv4 first, that a prepared batch starts entries for.
            addresses = [.. addresses.Distinct().OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).Take(2)];
        }
        var failure = shown == "proxy_get" ? "REQUEST_TIMEOUT" : "NO_RESPONSE";
        foreach (var address in addresses)
        {
            try
            {
                var milliseconds = shown == "proxy_get"
                    ? await proxyProbe!.MeasureAsync(target, address, deadline.Token, proxyMode).ConfigureAwait(false)
                    : await transport.MeasureAsync(address, target.Port, shown, deadline.Token).ConfigureAwait(false);
                if (milliseconds is int value) return Row("OK", value);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Row(shown == "proxy_get" ? "CHECK_TIMEOUT" : "TIMEOUT"); }
            catch (ServerLatencyFailure error) { failure = error.Code; }
            catch (SocketException) { failure = "NO_RESPONSE"; }
        }
        return Row(failure);
    }
}
