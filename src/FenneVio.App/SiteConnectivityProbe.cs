/*
 * Checks whether a fixed set of web targets is reachable over separate IPv4 and IPv6 HTTP clients
 * and returns one SiteCheckView per target per family. RunAsync starts every check at once.
 * CheckAsync sends a ranged GET, reads at most 32768 body bytes and turns the outcome or the
 * exception into a state code. CreateTunHandler builds handlers pinned to one address family.
 * Their ConnectCallback resolves the host, filters addresses through SelectAddresses and tries
 * each one in turn, and the resulting connection failures reach CheckAsync as HttpRequestException
 * codes. Result caps the elapsed time so it fits the view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FenneVio.Contracts;

namespace FenneVio.App;

internal static class SiteConnectivityProbe
{
    /// <summary>
    /// 32768 bytes is 32 KiB. The Range header below asks for bytes 0..32767, exactly this many.
    /// </summary>
    internal const int SampleLimit = 32768;
    internal static readonly (string Key, Uri Address)[] Targets =
    [
        ("fast", new Uri("https://fast.com/")),
        ("speedtest", new Uri("https://www.speedtest.net/")),
        ("speedtest_cdn", new Uri("https://cdn.ziffstatic.com/jst/zdconsent.js")),
        ("speedtest_asset", new Uri("https://r.cdnst.net/assets/index-tKPfPidn.js")),
    ];

    /// <summary>
    /// Results keep Task.WhenAll order: all IPv4 results in Targets order, then all IPv6 results in
    /// the same order, so four targets give eight entries. With IPv6 disabled, the IPv6 entries
    /// complete at once as IPV6_DISABLED with zero time and bytes.
    /// </summary>
    internal static async Task<SiteCheckView[]> RunAsync(HttpClient ipv4, HttpClient ipv6,
        bool ipv6Enabled, CancellationToken token)
    {
        // A token that is already cancelled throws here instead of returning partial results.
        token.ThrowIfCancellationRequested();
        var v4 = Targets.Select(t => CheckAsync(ipv4, t, "ipv4", token));
        var v6 = Targets.Select(t => ipv6Enabled
            ? CheckAsync(ipv6, t, "ipv6", token)
            : Task.FromResult(new SiteCheckView(t.Key, "IPV6_DISABLED", null, 0,
                "ipv6", 0)));
        return await Task.WhenAll(v4.Concat(v6));
    }

    private static async Task<SiteCheckView> CheckAsync(HttpClient client,
        (string Key, Uri Address) target, string family, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each request gets its own 6-second limit on top of the caller's token. Clients from
        // CreateTunClient have an 8-second client timeout, so the 6-second limit normally fires
        // first.
        timeout.CancelAfter(TimeSpan.FromSeconds(6));
        // The stopwatch starts before sending, so the elapsed time includes connecting, TLS,
        // headers and the body read.
        Stopwatch watch = Stopwatch.StartNew();
        int? status = null;
        int bytes = 0;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, target.Address)
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            request.Headers.Range = new(0, SampleLimit - 1);
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // The status is recorded before classification, so a later body-read failure still
            // reports it.
            status = (int)response.StatusCode;
            // 3xx responses are reported without reading a body. A 206 Partial Content answer
            // falls into the 2xx success path.
            if (status is >= 300 and < 400)
                return Result(target.Key, "REDIRECT",
                    status, watch, family, bytes);
            if (status is < 200 or >= 300)
                return Result(target.Key, "SITE_HTTP_STATUS",
                    status, watch, family, bytes);
            // The range is a data/connection guard, not the authority. Some
            // sites answer a valid range with 200; an initial body proves the
            // request actually reached the site without reading an unbounded
            // response under the explicit 32 KiB test-data policy.
            using Stream body = await response.Content.ReadAsStreamAsync(timeout.Token);
            // The loop fills the buffer until the limit or end of stream. For example, reads of
            // 16000 and then 16768 bytes reach 32768 and stop without another read.
            byte[] buffer = new byte[SampleLimit];
            while (bytes < SampleLimit)
            {
                int read = await body.ReadAsync(
                    buffer.AsMemory(bytes, SampleLimit - bytes), timeout.Token);
                if (read == 0) break;
                bytes += read;
            }
            // Any received byte gives BODY_RECEIVED. A 2xx response with an empty body gives
            // HTTP_REACHED.
            return Result(target.Key, bytes > 0
                ? "BODY_RECEIVED"
                : "HTTP_REACHED",
                status, watch, family, bytes);
        }
        catch (HttpRequestException exception)
        {
            // The connect callback's "ADDRESS_FAMILY_UNAVAILABLE" arrives here as a
            // name-resolution error (DNS_FAILED), and "ADDRESS_FAMILY_CONNECT_FAILED" as a
            // connection error (TRANSPORT_FAILED).
            string state = exception.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "DNS_FAILED",
                HttpRequestError.SecureConnectionError => "TLS_FAILED",
                HttpRequestError.ConnectionError => "TRANSPORT_FAILED",
                HttpRequestError.HttpProtocolError
                    or HttpRequestError.InvalidResponse
                    or HttpRequestError.ResponseEnded => "HTTP_PROTOCOL_FAILED",
                _ => "REQUEST_FAILED",
            };
            return Result(target.Key, state, status, watch, family, bytes);
        }
        catch (IOException)
        {
            // I/O failures such as a reset while reading the body are reported as transport
            // failures.
            return Result(target.Key, "TRANSPORT_FAILED",
                status, watch, family, bytes);
        }
        catch (OperationCanceledException)
            when (!token.IsCancellationRequested)
        {
            // The filter lets the caller's cancellation propagate. Only the 6-second limit or the
            // client timeout becomes TIMEOUT.
            return Result(target.Key, "TIMEOUT", status, watch,
                family, bytes);
        }
    }

    // Happy Eyeballs is intentionally not used. The selected family is the
    // only transport tried; resolver filtering also prevents a repeat on
    // another socket family when one A/AAAA query returns both families.
    // IPv4-mapped IPv6 is not native IPv6.
    internal static IPAddress[] SelectAddresses(IPAddress[] addresses, AddressFamily family)
        => addresses
            .Where(a => a.AddressFamily == family && !a.IsIPv4MappedToIPv6)
            .Distinct().Take(16).ToArray();

    /// <summary>
    /// Only IPv4 and IPv6 are accepted. The handler disables proxy, cookies and redirects, limits
    /// connects to 4 seconds and allows two connections per server. MaxResponseHeadersLength is
    /// measured in kilobytes, so 32 means 32 KiB.
    /// </summary>
    internal static SocketsHttpHandler CreateTunHandler(AddressFamily family) => family
        is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
        ? throw new ArgumentOutOfRangeException(nameof(family))
        : new()
        {
            UseProxy = false, UseCookies = false, AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(4),
            MaxConnectionsPerServer = 2,
            MaxResponseHeadersLength = 32,
            ConnectCallback = async (context, token) =>
            {
                // The host is resolved on every new connection, and only unique, non-mapped
                // addresses of the chosen family are kept, at most 16.
                var addresses = SelectAddresses(await Dns.GetHostAddressesAsync(
                    context.DnsEndPoint.Host, token), family);
                // Resolving to no address of this family counts as a name-resolution failure.
                if (addresses.Length == 0)
                    throw new HttpRequestException(HttpRequestError.NameResolutionError,
                        "ADDRESS_FAMILY_UNAVAILABLE");
                // Addresses are tried one after another. A SocketException moves on to the next
                // address; any other exception, cancellation included, disposes the socket and
                // rethrows.
                foreach (IPAddress address in addresses)
                {
                    token.ThrowIfCancellationRequested();
                    Socket socket = new(family, SocketType.Stream, ProtocolType.Tcp)
                        { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(new IPEndPoint(
                            address, context.DnsEndPoint.Port), token);
                        // ownsSocket makes disposing the stream close the socket too.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException)
                    {
                        socket.Dispose();
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
                // This is reached only after every address failed with a SocketException.
                throw new HttpRequestException(HttpRequestError.ConnectionError,
                    "ADDRESS_FAMILY_CONNECT_FAILED");
            },
        };

    /// <summary>
    /// The 8-second client timeout sits above the per-request 6-second limit in CheckAsync.
    /// </summary>
    internal static HttpClient CreateTunClient(AddressFamily family)
        => new(CreateTunHandler(family)) { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Elapsed time is capped at 30000 ms, so the cast to int cannot overflow.
    /// </summary>
    private static SiteCheckView Result(string key, string code, int? status, Stopwatch watch,
        string family, int bytes)
        => new(key, code, status,
            (int)Math.Min(watch.ElapsedMilliseconds, 30000L),
            family, bytes);
}
