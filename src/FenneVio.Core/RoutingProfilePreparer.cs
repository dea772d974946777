/*
 * Validates a provider routing profile's JSON against a fixed field list and compiles it into a
 * ProviderRoutingPolicy. PrepareAsync walks the site and IP lists in the configured route order,
 * turning plain entries into domain, suffix or CIDR rules and collecting geosite/geoip references.
 * Each referenced geo asset kind is then downloaded once, hashed and expanded through
 * GeoDataReader. Rules are merged per action and kind, DNS and hosts settings are added, and a
 * copy of the input profile marked compiled is returned; rejected input ends in a routing fault
 * code.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.Core;

public sealed class RoutingProfilePreparer : IRoutingProfilePreparer {
    /// <summary>
    /// Optional download override for geo assets; when null, RoutingAssetFetcher.GetAsync is used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<byte[]>>? assetFetcher;
    public RoutingProfilePreparer(Func<string, CancellationToken, Task<byte[]>>? assetFetcher = null) { this.assetFetcher = assetFetcher; }
    public async Task<ProviderRoutingProfile> PrepareAsync(ProviderRoutingProfile profile, CancellationToken token) {
        // MaxDepth 8 makes parsing fail on more deeply nested input.
        using var doc = JsonDocument.Parse(profile.Json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = doc.RootElement;
        // Names are matched ordinally, so casing must be exact; only the chunk-file flag and route
        // order are accepted in two casings.
        var allowed = "Name GlobalProxy UseChunkFiles useChunkFiles RemoteDns DomesticDns RemoteDNSType RemoteDNSDomain RemoteDNSIP DomesticDNSType DomesticDNSDomain DomesticDNSIP Geoipurl Geositeurl LastUpdated DnsHosts RouteOrder routeOrder DirectSites DirectIp ProxySites ProxyIp BlockSites BlockIp DomainStrategy FakeDNS".Split(' ');
        if (root.EnumerateObject().Any(p => !allowed.Contains(p.Name, StringComparer.Ordinal))) throw SubscriptionRoutingReader.Fault("ROUTING_FIELD_UNSUPPORTED");
        if (Toggle("FakeDNS", false)) throw SubscriptionRoutingReader.Fault("ROUTING_FAKEDNS_UNSUPPORTED");
        // The chunk-file flags are only type-checked, so a malformed value still rejects the
        // profile.
        _ = Toggle("UseChunkFiles", false); _ = Toggle("useChunkFiles", false);
        var strategy = Text("DomainStrategy", "AsIs");
        if (strategy is not ("AsIs" or "IPIfNonMatch")) throw SubscriptionRoutingReader.Fault("ROUTING_STRATEGY_UNSUPPORTED");
        // Both spellings at once are rejected rather than letting one win.
        if (root.TryGetProperty("RouteOrder", out _) && root.TryGetProperty("routeOrder", out _)) throw SubscriptionRoutingReader.Fault("ROUTING_DUPLICATE_FIELD");
        // Example: "proxy-direct-block" passes, while "proxy-proxy-direct" fails the Distinct
        // check and "block-proxy" fails the length check.
        var order = Text("RouteOrder", Text("routeOrder", "block-proxy-direct")).Split('-');
        if (order.Length != 3 || order.Distinct().Count() != 3 || order.Any(x => x is not ("block" or "proxy" or "direct"))) throw SubscriptionRoutingReader.Fault("ROUTING_ORDER_UNSUPPORTED");
        var rules = new List<ProviderRoute>();
        var geo = new List<(string Kind, string Tag, string Action)>();
        // Counts entries across all six lists, so 8192 caps the whole profile while each single
        // list is capped at 4096.
        int count = 0;
        foreach (var section in order) {
            var prefix = section == "proxy" ? "Proxy" : section == "block" ? "Block" : "Direct";
            foreach (var key in new[] { prefix + "Sites", prefix + "Ip" }) {
                if (!root.TryGetProperty(key, out var arr)) continue;
                if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() > 4096) throw SubscriptionRoutingReader.Fault("ROUTING_SIZE_LIMIT");
                foreach (var entry in arr.EnumerateArray()) {
                    if (++count > 8192 || entry.ValueKind != JsonValueKind.String) throw SubscriptionRoutingReader.Fault("ROUTING_SIZE_LIMIT");
                    var raw = entry.GetString()!; var action = section == "proxy" ? "vpn" : section;
                    if (raw.StartsWith("geosite:", StringComparison.Ordinal) || raw.StartsWith("geoip:", StringComparison.Ordinal)) {
                        // Needs exactly one colon and a 1–80 character tag of ASCII letters,
                        // digits, '-' or '_'; geoip may only appear in an Ip list and geosite only
                        // in a Sites list.
                        var parts = raw.Split(':'); if (parts.Length != 2 || parts[1].Length>80 || parts[1].Length==0 || parts[1].Any(c=>!char.IsAsciiLetterOrDigit(c) && c!='-'&&c!='_') || key.EndsWith("Ip", StringComparison.Ordinal)!=(parts[0]=="geoip")) throw SubscriptionRoutingReader.Fault("ROUTING_FIELD_UNSUPPORTED");
                        geo.Add((parts[0], parts[1].ToLowerInvariant(), action));
                    } else {
                        string kind; if (raw.StartsWith("domain:",StringComparison.Ordinal)) {kind="domain_suffix";raw=raw[7..];} else if(raw.StartsWith("full:",StringComparison.Ordinal)){kind="domain";raw=raw[5..];} else if(raw.Contains('/')) kind="ip_cidr"; else if(IPAddress.TryParse(raw,out var literal)){kind="ip_cidr";raw+=literal.GetAddressBytes().Length==4?"/32":"/128";} else throw SubscriptionRoutingReader.Fault("ROUTING_FIELD_UNSUPPORTED");
                        // The kind must match the list: ip_cidr only in Ip lists and domain kinds
                        // only in Sites lists.
                        if (key.EndsWith("Ip", StringComparison.Ordinal) != (kind == "ip_cidr")) throw SubscriptionRoutingReader.Fault("ROUTING_FIELD_UNSUPPORTED"); rules.Add(new ProviderRoute(kind, action, [raw]));
                    }
                }
            }
        }
        var hashes = new Dictionary<string,string>();
        // One 10-second budget, linked to the caller's token, covers every asset download in this
        // call.
        using var assetDeadline = CancellationTokenSource.CreateLinkedTokenSource(token); assetDeadline.CancelAfter(TimeSpan.FromSeconds(10));
        foreach (var kind in geo.Select(g => g.Kind).Distinct()) {
            var url = Text(kind == "geoip" ? "Geoipurl" : "Geositeurl", ""); SubscriptionFetcher.ValidateUrl(url);
            // Cancellation by the caller propagates as is; any other cancellation is reported as
            // an asset timeout.
            byte[] bytes; try { bytes = await (assetFetcher ?? RoutingAssetFetcher.GetAsync)(url, assetDeadline.Token); } catch(OperationCanceledException) when(!token.IsCancellationRequested) { throw SubscriptionRoutingReader.Fault("ROUTING_ASSET_TIMEOUT"); }
            // Applies to custom fetchers too, so empty or oversized data is rejected whichever
            // fetcher ran.
            if (bytes.Length is 0 or > 32 * 1024 * 1024) throw SubscriptionRoutingReader.Fault("ROUTING_SIZE_LIMIT");
            // Stores an uppercase hex SHA-256 per asset kind, returned as GeoHashes.
            hashes[kind] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            var tags = GeoDataReader.Read(bytes, kind, geo.Where(g => g.Kind == kind).Select(g => g.Tag).Distinct().ToArray());
            // Each entry of a requested tag's result supplies a rule kind as its key and the
            // rule's values; these geo rules follow the plain rules in the list.
            foreach (var g in geo.Where(g => g.Kind == kind)) foreach (var r in tags[g.Tag]) rules.Add(new ProviderRoute(r.Key, g.Action, r.Value));
        }
        // Rules are emitted per action in route order, then grouped by kind with values
        // deduplicated ordinally; for example direct domain_suffix ["a.com"] and ["a.com","b.com"]
        // merge into one rule ["a.com","b.com"].
        var compiled = order.SelectMany(action => rules.Where(r => r.Action == (action == "proxy" ? "vpn" : action)).GroupBy(r => r.Kind).Select(group => new ProviderRoute(group.Key, action == "proxy" ? "vpn" : action, group.SelectMany(r => r.Values).Distinct(StringComparer.Ordinal).ToArray()))).ToArray();
        // JsonDocument keeps repeated property names, so TryAdd catches duplicate hosts; a
        // non-string value faults with the same code.
        var hosts = new Dictionary<string,string>(); if (root.TryGetProperty("DnsHosts", out var hostElement)) { if (hostElement.ValueKind != JsonValueKind.Object) throw SubscriptionRoutingReader.Fault("ROUTING_PAYLOAD_INVALID"); foreach (var host in hostElement.EnumerateObject()) { var value = host.Value; if (value.ValueKind != JsonValueKind.String || !hosts.TryAdd(host.Name, value.GetString()!)) throw SubscriptionRoutingReader.Fault("ROUTING_DUPLICATE_FIELD"); } }
        // The IP comes from the DNSIP field, else the short Dns field; with neither IP nor
        // DNSDomain no resolver is set. Otherwise the type must be DoH and the URL must use port
        // 443 with no query, and brackets are stripped from an IPv6 host.
        ProviderDns? Dns(string prefix) { var ip = Text(prefix + "DNSIP", Text(prefix + "Dns","")); if (ip.Length == 0 && !root.TryGetProperty(prefix + "DNSDomain", out _)) return null; if (Text(prefix + "DNSType","DoH") != "DoH") throw SubscriptionRoutingReader.Fault("ROUTING_DNS_UNSUPPORTED"); var url = SubscriptionFetcher.ValidateUrl(Text(prefix + "DNSDomain","")); if (url.Query.Length != 0 || url.Port != 443) throw SubscriptionRoutingReader.Fault("ROUTING_DNS_UNSUPPORTED"); return new ProviderDns(ip, url.IdnHost.Trim('[', ']'), url.AbsolutePath); }
        // GlobalProxy defaults to true, giving a default action of vpn; ArgumentException raised
        // inside this block becomes ROUTING_PAYLOAD_INVALID.
        ProviderRoutingPolicy policy; try { policy = new ProviderRoutingPolicy { DefaultAction = Toggle("GlobalProxy", true) ? "vpn" : "direct", DomainStrategy = strategy, Rules = compiled, RemoteDns = Dns("Remote"), DirectDns = Dns("Domestic"), Hosts = hosts }.Checked();
            // Rejects a policy whose serialized form exceeds 2 MiB.
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(policy, Protocol.Json).Length > 2_097_152) throw SubscriptionRoutingReader.Fault("ROUTING_SIZE_LIMIT");
            // Identity fields and the raw Json are carried over; RuleCount is the number of list
            // entries read, not the number of compiled rules.
            return new ProviderRoutingProfile { Id=profile.Id,Origins=profile.Origins,Name=profile.Name,Vendor=profile.Vendor,Hash=profile.Hash,Json=profile.Json,ProviderVersion=profile.ProviderVersion,Status="compiled",Policy=policy,GeoHashes=hashes,RuleCount=count };
        } catch (ArgumentException) { throw SubscriptionRoutingReader.Fault("ROUTING_PAYLOAD_INVALID"); }
        // Accepts JSON booleans or the exact strings "true" and "false"; an absent key gives the
        // fallback and any other value faults.
        bool Toggle(string key, bool fallback) { if (!root.TryGetProperty(key, out var v)) return fallback; return v.ValueKind switch { JsonValueKind.True => true,JsonValueKind.False => false,JsonValueKind.String when v.GetString()=="true"=>true,JsonValueKind.String when v.GetString()=="false"=>false,_=>throw SubscriptionRoutingReader.Fault("ROUTING_PAYLOAD_INVALID")}; }
        // An absent key gives the fallback but a present non-string faults, so nested calls such
        // as the route order lookup also type-check the inner key.
        string Text(string key,string fallback=""){if(root.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String)return v.GetString()!;if(root.TryGetProperty(key,out _))throw SubscriptionRoutingReader.Fault("ROUTING_PAYLOAD_INVALID");return fallback;}
    }
}

/// <summary>Routing asset downloader: rejects decompression, redirects and non-public destinations.
/// Downloads are capped at 32 MiB and bounded by a 20 s budget.</summary>
internal static class RoutingAssetFetcher {
    internal static async Task<byte[]> GetAsync(string url, CancellationToken token) {
        // Client faults pass through unchanged, HTTP, IO and argument errors become
        // ROUTING_ASSET_FAILED, and cancellation not requested by the caller becomes
        // ROUTING_ASSET_TIMEOUT.
        try {
            var endpoint = SubscriptionFetcher.ValidateUrl(url);
            // MaxResponseHeadersLength is measured in kilobytes, so headers are limited to 16 KiB;
            // connecting must finish within 8 seconds.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectCallback = SubscriptionFetcher.ConnectPublicAsync, ConnectTimeout = TimeSpan.FromSeconds(8), MaxResponseHeadersLength = 16, AutomaticDecompression = DecompressionMethods.None };
            // The client timeout is disabled so only the linked deadline token bounds the request.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(20));
            // Reading only headers first lets status and declared length be checked before the
            // body is downloaded.
            using var response = await client.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A missing Content-Length passes here and is caught by the read loop instead.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 32L*1024*1024 || response.Content.Headers.ContentEncoding.Count > 0) throw SubscriptionRoutingReader.Fault("ROUTING_ASSET_FAILED");
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var output = new MemoryStream(); var buffer = new byte[16 * 1024];
            // The cap is checked before writing, so the buffer never grows past 32 MiB.
            while (true) { var read = await stream.ReadAsync(buffer, deadline.Token); if (read == 0) break; if (output.Length + read > 32L*1024*1024) throw SubscriptionRoutingReader.Fault("ROUTING_SIZE_LIMIT"); output.Write(buffer, 0, read); }
            if (output.Length == 0) throw SubscriptionRoutingReader.Fault("ROUTING_ASSET_FAILED"); return output.ToArray();
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw SubscriptionRoutingReader.Fault("ROUTING_ASSET_TIMEOUT"); } catch (ClientFault) { throw; } catch (Exception ex) when (ex is HttpRequestException or IOException or ArgumentException) { throw SubscriptionRoutingReader.Fault("ROUTING_ASSET_FAILED"); }
    }
}
