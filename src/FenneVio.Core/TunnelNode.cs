/*
 * Checks that a node can run as a local tunnel and turns it into the URI text that the
 * subscription parser reads. Validate rejects unusable nodes and test-compiles them, disposing the
 * compiled result at once. Auto selections are checked through each of their candidates. ToUri
 * validates first, then builds a protocol-specific URI with escaped query pairs sorted by ordinal
 * key. It then parses that URI back and returns it only if the parsed node matches the source
 * fields and passes validation again.
 */
using System.Text;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>Serialises a fully compiled node into the canonical universal parser grammar.</summary>
public static class TunnelNode
{
    /// <summary>Rejects stale/unsupported selections before a local tunnel process is created.</summary>
    public static void Validate(Node node, bool allowHyFingerprintFallback = false)
    {
        // An auto node is judged by its candidates, and each candidate is checked with the
        // Hysteria2 fingerprint fallback allowed, whatever the caller passed.
        if (node.Protocol == "auto" && node.AutoSelection is { } selection)
        {
            AutoSelectionCodec.CheckShape(selection);
            foreach (var candidate in selection.Candidates)
            {
                Validate(candidate, allowHyFingerprintFallback: true);
            }
            // The compiled selection is disposed straight away; only whether compiling throws
            // matters here.
            using (AutoSelectionCodec.Compile(node))
            {
            }

            return;
        }
        // Any one condition rejects the node. Because trailing dots are trimmed first, a host such
        // as "a.invalid." is caught as well.
        if (node.UnsupportedUri.Length > 0 ||
            !ConnectionCompatibility.SupportedProtocols.Contains(node.Protocol) ||
            ConnectionCompatibility.Issues(node, allowHyFingerprintFallback)
                .Any(CompatibilityStatus.IsBlocking) ||
            node.Host.TrimEnd('.').EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ||
            node.Host.Equals("invalid", StringComparison.OrdinalIgnoreCase))
        {
            throw new ClientFault("TUNNEL_NODE_UNSUPPORTED", "Выбранный узел недоступен для реального подключения.");
        }
        // The static compile serves as a final check; its result is disposed when the method
        // returns.
        using var _ = CoreConfigCompiler.CompileStatic(node, allowHyFingerprintFallback);
    }

    public static string ToUri(Node node, bool allowHyFingerprintFallback = false)
    {
        Validate(node, allowHyFingerprintFallback);
        if (node.AutoSelection is not null)
        {
            return AutoSelectionCodec.Encode(node);
        }

        // The browser ClientHello id is left out for Hysteria2 when the
        // fingerprint fallback is allowed.
        var omitBrowserHint = allowHyFingerprintFallback && node.Protocol == "hysteria2";

        // A host containing ':' is taken as an IPv6 literal and bracketed once, so "::1" and
        // "[::1]" both become "[::1]".
        var host = node.Host.Contains(':') ? "[" + node.Host.Trim('[', ']') + "]" : node.Host;
        string uri;
        if (node.Protocol == "shadowsocks")
        {
            var method = node.Parameters.GetValueOrDefault("method", "");
            // The userinfo is base64 of "method:credential" rather than percent-escaped; with no
            // method it encodes ":credential".
            var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(method + ":" + node.Credential));
            uri = $"ss://{userInfo}@{host}:{node.Port}";
        }
        else if (node.Protocol == "tuic")
        {
            var password = node.Parameters.GetValueOrDefault("password", "");
            // The password already sits in the userinfo, so it is left out of the query.
            var query = string.Join('&', node.Parameters
                .Where(p => p.Key != "password")
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            uri = $"tuic://{Uri.EscapeDataString(node.Credential)}:{Uri.EscapeDataString(password)}@{host}:{node.Port}" +
                  (query.Length > 0 ? "?" + query : "");
        }
        else
        {
            if (node.Protocol is "socks" or "http")
            {
                var scheme = node.Protocol == "socks" ? "socks5" : "seltenia-http";
                var user = node.Parameters.GetValueOrDefault("user", "");
                // With no user the userinfo is dropped entirely, so the credential is not written.
                var userInfo = user.Length > 0
                    ? $"{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(node.Credential)}@"
                    : "";
                var query = string.Join('&', node.Parameters
                    .Where(p => p.Key is not "user" and not "pass")
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                uri = $"{scheme}://{userInfo}{host}:{node.Port}" + (query.Length > 0 ? "?" + query : "");
            }
            else
            {
                // The '?' is written even when there are no parameters, and "fp" is dropped only
                // when omitBrowserHint is set.
                uri = $"{node.Protocol}://{Uri.EscapeDataString(node.Credential)}@{host}:{node.Port}?" +
                      string.Join('&', node.Parameters
                          .Where(pair => !omitBrowserHint || pair.Key != "fp")
                          .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                          .Select(pair => Uri.EscapeDataString(pair.Key) + "=" +
                                          Uri.EscapeDataString(pair.Value)));
            }
        }

        // Single throws unless the URI parses to exactly one node.
        var reparsed = SubscriptionParser.Parse(Encoding.UTF8.GetBytes(uri)).Nodes.Single();
        // Preserve equality semantics of the parsed canonical grammar fields.
        if (reparsed.Protocol != node.Protocol ||
            reparsed.Host != node.Host || reparsed.Port != node.Port ||
            reparsed.Credential != node.Credential ||
            reparsed.Transport != node.Transport || reparsed.Security != node.Security ||
            reparsed.ServerName != node.ServerName || reparsed.HttpHost != node.HttpHost ||
            reparsed.Path != node.Path || reparsed.Mode != node.Mode ||
            reparsed.RealityPublicKey != node.RealityPublicKey || reparsed.ShortId != node.ShortId ||
            reparsed.Flow != node.Flow ||
            reparsed.Fingerprint != (omitBrowserHint ? "" : node.Fingerprint) ||
            reparsed.Obfs != node.Obfs ||
            reparsed.ObfsPassword != node.ObfsPassword || reparsed.Alpn != node.Alpn)
        {
            throw new ClientFault("TUNNEL_MODEL_MISMATCH", "Модель подключения повреждена.");
        }
        // The parsed node must pass the same checks, so a URI that only looks right is still
        // refused.
        Validate(reparsed, allowHyFingerprintFallback);
        return uri;
    }
}
