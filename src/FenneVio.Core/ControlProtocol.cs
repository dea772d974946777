/*
 * Builds the configuration for the local tunnel core from one node and a local plan of ports,
 * passwords and network settings. Build checks the plan, compiles the node's outbound through
 * CoreConfigCompiler and pins it to an already resolved address. When that outbound targets xray,
 * Build turns the node config into a separate xray config that listens on a loopback SOCKS bridge,
 * and the main config reaches the node through that bridge. Build then adds inbounds, ordered
 * route rules, DNS and optional provider routing, and returns the main bytes together with the
 * optional xray bytes. TunnelRequest and TunnelReply are the message shapes exchanged with the
 * broker.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenneVio.Contracts;

namespace FenneVio.Core;

public static class TunnelConfigBuilder
{
    /// <summary>
    /// Every rejected input ends as a ClientFault: the bridge and diagnostic ports must lie in
    /// 1024..65535 and differ, both passwords need at least 24 characters, and the interface name
    /// must keep the protocol prefix, stay within 64 characters and use only ASCII letters, digits
    /// and '-'.
    /// </summary>
    public static TunnelConfigurations Build(Node node, IPAddress endpoint, int bridgePort, string bridgePassword, int diagnosticPort, string diagnosticPassword, bool tun, string interfaceName = TunnelProtocol.InterfaceName, int? systemProxyPort = null, NetworkSettings? networkSettings = null, IReadOnlyList<IPAddress?>? groupEndpoints = null)
    {
        NetworkSettings settings;
        // Any ArgumentException from Checked becomes NETWORK_SETTINGS_INVALID, so callers only
        // ever see ClientFault codes.
        try { settings = (networkSettings ?? new()).Checked(tun); }
        catch (ArgumentException) { throw new ClientFault("NETWORK_SETTINGS_INVALID", "Проверьте сетевые настройки."); }
        if (bridgePort < 1024 || bridgePort > 65535 || diagnosticPort < 1024 || diagnosticPort > 65535 || bridgePort == diagnosticPort || bridgePassword.Length < 24 || diagnosticPassword.Length < 24 || !interfaceName.StartsWith(TunnelProtocol.InterfaceName, StringComparison.Ordinal) || interfaceName.Length > 64 || interfaceName.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new ClientFault("TUNNEL_PLAN_INVALID", "Некорректный внутренний сетевой план.");
        // The optional system proxy port follows the same range rule and must not collide with
        // either internal port.
        if (systemProxyPort is { } proxyPort && (proxyPort < 1024 || proxyPort > 65535 || proxyPort == bridgePort || proxyPort == diagnosticPort)) throw new ClientFault("TUNNEL_PLAN_INVALID", "Некорректный порт системного прокси.");
        // The compiled result is disposed when Build returns, so its content is parsed into a
        // JsonNode straight away.
        using var outbound = CoreConfigCompiler.CompileStatic(node, false);
        var root = JsonNode.Parse(outbound.Content.Span)!.AsObject();
        byte[]? xrayConfiguration = null;
        if (outbound.Core == "xray")
        {
            if (node.AutoSelection is not null)
            {
                // With no resolved addresses given, every candidate shares the single endpoint.
                groupEndpoints ??= Enumerable.Repeat<IPAddress?>(endpoint, node.AutoSelection.Candidates.Count).ToArray();
                if (groupEndpoints.Count != node.AutoSelection.Candidates.Count || groupEndpoints.All(a => a is null)) throw new ClientFault("TUNNEL_PLAN_INVALID", "Не удалось подготовить кандидатов.");
                var array = root["outbounds"]!.AsArray();
                // This walks backwards so that RemoveAt does not shift entries not yet visited;
                // outbound i is taken to match candidate i. With addresses [a, null, c], index 1
                // is removed and the array becomes [candidate 0, candidate 2].
                for (var candidateIndex = array.Count - 1; candidateIndex >= 0; candidateIndex--)
                {
                    if (groupEndpoints[candidateIndex] is not { } address) { array.RemoveAt(candidateIndex); continue; }
                    var candidate = node.AutoSelection.Candidates[candidateIndex];
                    PinXrayEndpoint(array[candidateIndex]!.AsObject(), candidate, address);
                }
                if (groupEndpoints[node.AutoSelection.FallbackIndex] is null) root["routing"]!["balancers"]![0]!["fallbackTag"] = array[0]!["tag"]!.GetValue<string>();
            }
            else
            {
                PinXrayEndpoint(root, node, endpoint);
                // Null placeholders fix the key order as log, inbounds, outbounds; the values are
                // filled in just below.
                root = new() { ["log"] = null, ["inbounds"] = null, ["outbounds"] = new JsonArray(root) };
            }
            root["log"] = JsonSerializer.SerializeToNode(new { loglevel = "none", error = "none", access = "none" });
            // This is the only xray inbound: a password-protected SOCKS listener on loopback with
            // UDP enabled.
            root["inbounds"] = JsonSerializer.SerializeToNode(new[] { new { tag = "seltenia-bridge", listen = "127.0.0.1", port = bridgePort, protocol = "socks", settings = new { auth = "password", accounts = new[] { new { user = "seltenia", pass = bridgePassword } }, udp = true } } });
            // The xray bytes are taken here, before root is reused as the main config's proxy
            // outbound.
            xrayConfiguration = JsonSerializer.SerializeToUtf8Bytes(root);
            // From here on the main config sees only a SOCKS5 client to the bridge, tagged as the
            // proxy that every rule targets.
            root = new()
            {
                ["type"] = "socks", ["tag"] = "seltenia-proxy", ["server"] = "127.0.0.1", ["server_port"] = bridgePort,
                ["version"] = "5", ["username"] = "seltenia", ["password"] = bridgePassword,
            };
        }
        else
        {
            root["server"] = endpoint.ToString();
            // With no explicit server name and a hostname as host, TLS keeps verifying against
            // that name although the server is now an IP.
            if (node.ServerName == "" && !IPAddress.TryParse(node.Host, out _)) root["tls"]!["server_name"] = node.Host;
        }
        var inbounds = new JsonArray();
        // route_exclude_address lists each distinct non-null endpoint as /32 or /128, so traffic
        // to the servers themselves bypasses the TUN; [a, null, a] yields one entry.
        if (tun) inbounds.Add(JsonSerializer.SerializeToNode(new { type = "tun", tag = "seltenia-tun", interface_name = interfaceName, mtu = settings.Mtu, address = new[] { "172.31.253.1/30", "fdfe:6e78:7303::1/126" }, dns_mode = "hijack", dns_servers = new[] { "172.31.253.2", "fdfe:6e78:7303::2" }, auto_route = true, strict_route = true, stack = settings.Stack, route_exclude_address = (groupEndpoints ?? new IPAddress?[] { endpoint }).Where(a => a is not null).Distinct().Select(a => $"{a}{(a!.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "/32" : "/128")}").ToArray() }));
        inbounds.Add(JsonSerializer.SerializeToNode(new { type = "mixed", tag = "seltenia-diagnostic", listen = "127.0.0.1", listen_port = diagnosticPort, users = new[] { new { username = "seltenia", password = diagnosticPassword } } }));
        if (systemProxyPort is int localProxyPort) inbounds.Add(JsonSerializer.SerializeToNode(new { type = "mixed", tag = "seltenia-system-proxy", listen = "127.0.0.1", listen_port = localProxyPort }));
        // Rule order matters: DNS on port 53 is hijacked before any other match.
        var rules = new JsonArray(JsonSerializer.SerializeToNode(new { port = new[] { 53 }, action = "hijack-dns" }));
        if (settings.IpMode == "ipv4")
        {
            // In ipv4 mode, IPv6 traffic is rejected, and the local proxy inbounds resolve names
            // to IPv4 only.
            rules.Add(JsonSerializer.SerializeToNode(new { ip_version = 6, action = "reject", method = "default", no_drop = true }));
            rules.Add(JsonSerializer.SerializeToNode(new { inbound = new[] { "seltenia-diagnostic", "seltenia-system-proxy" }, action = "resolve", strategy = "ipv4_only", server = "seltenia-dns" }));
        }
        // Diagnostic traffic is forced through the proxy before user rules can divert it.
        rules.Add(JsonSerializer.SerializeToNode(new { inbound = new[] { "seltenia-diagnostic" }, action = "route", outbound = "seltenia-proxy" }));
        // Sniffing is added only when domain-based rules or a direct default need the destination
        // name.
        if (settings.Rules.Any(r => r.Kind is "domain" or "domain_suffix") || settings.DefaultAction == "direct") rules.Add(JsonSerializer.SerializeToNode(new { action = "sniff", sniffer = new[] { "tls", "http", "quic" }, timeout = "300ms" }));
        rules.Add(JsonSerializer.SerializeToNode(new { domain = new[] { "www.gstatic.com", "cp.cloudflare.com" }, action = "route", outbound = "seltenia-proxy" }));
        foreach (var rule in settings.Rules)
        {
            // Each user rule becomes a single-value condition keyed by its kind. For example,
            // domain_suffix "x" with action direct becomes
            // {"domain_suffix":["x"],"action":"route","outbound":"seltenia-direct"}, while block
            // becomes a reject with no outbound.
            var condition = new JsonObject { [rule.Kind] = new JsonArray(JsonValue.Create(rule.Value)) };
            condition["action"] = rule.Action == "block" ? "reject" : "route";
            if (rule.Action != "block") condition["outbound"] = rule.Action == "vpn" ? "seltenia-proxy" : "seltenia-direct";
            rules.Add(condition);
        }
        // Any provider value other than the two named ones selects the last tuple.
        var (providerDnsAddress, providerDnsName) = settings.DnsProvider switch { "quad9" => ("9.9.9.9", "dns.quad9.net"), "google" => ("8.8.8.8", "dns.google"), _ => ("1.1.1.1", "cloudflare-dns.com") };
        var outbounds = new JsonArray(root);
        // The direct outbound is added only when the default action or some rule is direct.
        if (settings.DefaultAction == "direct" || settings.Rules.Any(r => r.Action == "direct")) outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "seltenia-direct" });
        var configuration = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true }, ["inbounds"] = inbounds, ["outbounds"] = outbounds,
            ["dns"] = JsonSerializer.SerializeToNode(new { servers = new[] { new { type = "https", tag = "seltenia-dns", server = providerDnsAddress, server_port = 443, path = "/dns-query", tls = new { enabled = true, server_name = providerDnsName }, detour = "seltenia-proxy" } }, final = "seltenia-dns", strategy = settings.IpMode == "ipv4" ? "ipv4_only" : "prefer_ipv4", disable_cache = true }),
            ["route"] = new JsonObject { ["auto_detect_interface"] = true, ["final"] = settings.DefaultAction == "vpn" ? "seltenia-proxy" : "seltenia-direct", ["rules"] = rules },
        };
        // In ipv4 mode, AAAA queries get an empty NOERROR answer instead of being sent upstream.
        if (settings.IpMode == "ipv4") configuration["dns"]!["rules"] = JsonSerializer.SerializeToNode(new[] { new { query_type = new[] { "AAAA" }, action = "predefined", rcode = "NOERROR" } });
        if (settings.ProviderRouting is { } routing) ProviderRoutingCompiler.Apply(configuration, routing, settings.IpMode);
        var config = JsonSerializer.SerializeToUtf8Bytes(configuration);
        // Output larger than 4194304 bytes is refused as invalid settings.
        if (config.Length > 4194304) throw new ClientFault("NETWORK_SETTINGS_INVALID", "Сетевые настройки превышают безопасный размер конфигурации.");
        return new(config, xrayConfiguration);
    }

    /// <summary>
    /// For wireguard, PinXrayEndpoint writes the first peer's endpoint as host:port, with IPv6
    /// hosts in brackets, and returns before the TLS step. Other protocols get the address in
    /// settings.address.
    /// </summary>
    private static void PinXrayEndpoint(JsonObject outbound, Node node, IPAddress address)
    {
        if (node.Protocol == "wireguard")
        {
            var host = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
            outbound["settings"]!["peers"]![0]!["endpoint"] = $"{host}:{node.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            return;
        }
        else outbound["settings"]!["address"] = address.ToString();
        // serverName is set only when a tlsSettings object already exists.
        if (node.Security == "tls" && node.ServerName == "" && !IPAddress.TryParse(node.Host, out _) && outbound["streamSettings"]?["tlsSettings"] is JsonObject tls) tls["serverName"] = node.Host;
    }
}

/// <summary>
/// ToString is redacted so that logging a request never prints the connection URI or lease. Each
/// new request gets a 32-hex-digit id and defaults to a status query over TUN.
/// </summary>
public sealed class TunnelRequest { public int ProtocolVersion { get; set; } = TunnelProtocol.Version; public string RequestId { get; set; } = Guid.NewGuid().ToString("N"); public string Operation { get; set; } = "status"; public string? ConnectionUri { get; set; } public string? LeaseId { get; set; } public bool UseTun { get; set; } = true; public string? StopReason { get; set; } public bool EnableSystemProxy { get; set; } public NetworkSettings? NetworkSettings { get; set; } public override string ToString() => "Tunnel request [redacted]"; }
/// <summary>
/// RequestId links a reply to its request; Code and Status are optional, depending on Ok and the
/// operation.
/// </summary>
public sealed class TunnelReply { public bool Ok { get; set; } public int ProtocolVersion { get; set; } = TunnelProtocol.Version; public string RequestId { get; set; } = ""; public string BrokerVersion { get; set; } = ""; public string? Code { get; set; } public TunnelView? Status { get; set; } }
