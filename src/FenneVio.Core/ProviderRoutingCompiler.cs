using System.Text.Json;
using System.Text.Json.Nodes;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>
/// Writes a compiled provider policy into the sing-box document TunnelConfigBuilder has assembled:
/// the provider rules after the built-in ones, the final outbound, the provider's hosts and its
/// DNS-over-HTTPS servers.
/// </summary>
internal static class ProviderRoutingCompiler
{
    private static readonly string[] DomainKinds = ["domain", "domain_suffix", "domain_keyword", "domain_regex"];

    public static void Apply(JsonObject config, ProviderRoutingPolicy policy, string ipMode)
    {
        var route = config["route"]!.AsObject();
        var rules = route["rules"]!.AsArray();
        var outbounds = config["outbounds"]!.AsArray();
        // As for personal rules, host names are sniffed only when domain rules or a direct default
        // need them, and before the fixed www.gstatic.com rule, whose name is known only once sniffed.
        if ((policy.Rules.Any(r => DomainKinds.Contains(r.Kind)) || policy.DefaultAction == "direct") && !rules.Any(r => (string?)r?["action"] == "sniff"))
            rules.Insert(rules.IndexOf(rules.First(r => (string?)r?["domain"]?[0] == "www.gstatic.com")), JsonSerializer.SerializeToNode(new { action = "sniff", sniffer = new[] { "tls", "http", "quic" }, timeout = "300ms" }));
        // AsIs keeps the provider's order. IPIfNonMatch tries every domain rule first, then resolves
        // a name no domain rule matched and lets the IP rules decide.
        var resolveFirst = policy.DomainStrategy == "IPIfNonMatch" && policy.Rules.Any(r => r.Kind == "ip_cidr");
        foreach (var rule in policy.Rules.Where(r => !resolveFirst || r.Kind != "ip_cidr")) rules.Add(Rule(rule));
        if (resolveFirst)
        {
            rules.Add(JsonSerializer.SerializeToNode(new { action = "resolve", strategy = ipMode == "ipv4" ? "ipv4_only" : "prefer_ipv4" }));
            foreach (var rule in policy.Rules.Where(r => r.Kind == "ip_cidr")) rules.Add(Rule(rule));
        }
        route["final"] = policy.DefaultAction == "vpn" ? "seltenia-proxy" : "seltenia-direct";
        if ((policy.DefaultAction == "direct" || policy.Rules.Any(r => r.Action == "direct")) && !outbounds.Any(o => (string?)o?["tag"] == "seltenia-direct"))
            outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "seltenia-direct" });
        var dns = config["dns"]!.AsObject();
        var servers = dns["servers"]!.AsArray();
        // Rules are appended, so the IPv4-mode AAAA answer written before stays first.
        if (dns["rules"] is not JsonArray dnsRules) dns["rules"] = dnsRules = [];
        if (policy.Hosts.Count > 0)
        {
            servers.Add(new JsonObject { ["type"] = "hosts", ["tag"] = "provider-hosts", ["predefined"] = new JsonObject(policy.Hosts.Select(h => KeyValuePair.Create(h.Key, (JsonNode?)h.Value))) });
            dnsRules.Add(new JsonObject { ["domain"] = Values(policy.Hosts.Keys), ["action"] = "route", ["server"] = "provider-hosts" });
        }
        // Policy.Checked admits the two resolvers only as a pair.
        if (policy.RemoteDns is not { } remote || policy.DirectDns is not { } direct) return;
        servers.Add(Server("provider-remote", remote, true));
        servers.Add(Server("provider-direct", direct, false));
        // Names routed away from the default path use the resolver of their own path.
        foreach (var rule in policy.Rules.Where(r => r.Action != "block" && r.Action != policy.DefaultAction && DomainKinds.Contains(r.Kind)))
            dnsRules.Add(new JsonObject { [rule.Kind] = Values(rule.Values), ["action"] = "route", ["server"] = rule.Action == "vpn" ? "provider-remote" : "provider-direct" });
        dns["final"] = policy.DefaultAction == "vpn" ? "provider-remote" : "provider-direct";
    }

    /// <summary>
    /// Same shape as a personal rule: block rejects, vpn and direct route to their outbound.
    /// </summary>
    private static JsonObject Rule(ProviderRoute rule)
    {
        var condition = new JsonObject { [rule.Kind] = Values(rule.Values), ["action"] = rule.Action == "block" ? "reject" : "route" };
        if (rule.Action != "block") condition["outbound"] = rule.Action == "vpn" ? "seltenia-proxy" : "seltenia-direct";
        return condition;
    }

    /// <summary>
    /// The remote resolver is reached through the proxy. The direct one dials out itself, and a
    /// resolver given only by name has that name looked up by the built-in seltenia-dns.
    /// </summary>
    private static JsonObject Server(string tag, ProviderDns resolver, bool throughProxy)
    {
        var server = new JsonObject
        {
            ["type"] = "https", ["tag"] = tag, ["server"] = resolver.Address.Length > 0 ? resolver.Address : resolver.Host, ["server_port"] = 443,
            ["path"] = resolver.Path, ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = resolver.Host },
        };
        if (throughProxy) server["detour"] = "seltenia-proxy";
        else if (resolver.Address.Length == 0) server["domain_resolver"] = "seltenia-dns";
        return server;
    }

    private static JsonArray Values(IEnumerable<string> values) => new([.. values.Select(v => (JsonNode?)JsonValue.Create(v))]);
}
