/*
 * Turns three kinds of proxy client configuration text into newline-separated connection URI
 * lines. Xray and SingBox parse JSON through Document, which caps depth, element count, key and
 * string sizes and refuses duplicate keys. Mihomo builds a plain tree from YAML under similar
 * limits in YamlNode, then serializes it into a JsonDocument so every format shares the same JSON
 * helpers. Per-format extractors map each outbound or proxy onto a scheme, credential, host, port,
 * query dictionary and name, and most of them finish in UriLine, which checks characters and
 * length. Most refusals are raised as a ClientFault built by Fault that carries a short code.
 */
namespace FenneVio.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

// ConfigSubscriptionReader: читает Xray JSON, sing-box JSON и Mihomo YAML без исполнения raw config;
// outbounds приводятся к строкам подключения, неподдерживаемые параметры отклоняются.
internal static class ConfigSubscriptionReader
{
    /// <summary>
    /// User-facing summary of what an import keeps. Connections and supported auto-selection groups
    /// are taken, while DNS, routes, rules and local listeners in the file are not applied.
    /// </summary>
    public const string Notice = "Импортированы подключения и поддерживаемые группы автовыбора. DNS, маршруты, правила и локальные слушатели из файла не применяются; профиль сайтов выбирается в SELTENIA.";

    /// <summary>
    /// Builds the refusal for a failed import. Only the default code gets the message about
    /// unsupported connection parameters that are never executed. Every other code, such as
    /// CONFIG_SHAPE or PORT_INVALID, shares one message about malformed or over-limit JSON/YAML.
    /// </summary>
    private static ClientFault Fault(string code = "CONFIG_FIELD_UNSUPPORTED")
        => new(code, code == "CONFIG_FIELD_UNSUPPORTED"
            ? "Конфигурация содержит неподдерживаемые параметры подключения. Raw config не исполняется."
            : "Некорректный или превышающий безопасные ограничения JSON/YAML профиль.");

    /// <summary>Elements (JSON) or nodes (YAML) one whole document may hold.</summary>
    private const int Budget = 200_000;

    /// <summary>
    /// One Xray profile or an array of them. Each proxy outbound becomes one connection line named
    /// by the profile's remarks or, failing that, its tag; a profile with balancers becomes one
    /// auto-selection link over its proxy outbounds. freedom, blackhole, dns and loopback are
    /// skipped, and any other unsupported protocol refuses the whole import.
    /// </summary>
    public static string Xray(string text)
    {
        // Document both parses and validates. The using disposes it when the method returns or
        // throws, and every JsonElement read below depends on it staying alive until then.
        using var document = Document(text);
        var root = document.RootElement;
        var lines = new List<string>();
        try
        {
            // A top-level array is treated as several profiles and anything else as a single one.
            // Lines from all profiles are collected in order into one result.
            foreach (var profile in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToArray() : new[] { root })
            {
                // An absent remarks field yields an empty title, which makes the tag the name
                // below. A remarks value that is an object or array throws CONFIG_SHAPE.
                var title = String(profile, "remarks", "");
                // Only the presence of routing.balancers is tested here, whatever its value.
                var balanced = profile.TryGetProperty("routing", out var routing) && routing.ValueKind == JsonValueKind.Object && routing.TryGetProperty("balancers", out _);
                var found = new List<(string Tag, string Uri)>();
                // Every profile must carry an outbounds array; otherwise the whole import fails
                // with CONFIG_SHAPE.
                foreach (var outbound in Required(profile, "outbounds", JsonValueKind.Array).EnumerateArray())
                {
                    var protocol = String(outbound, "protocol", ""); var tag = String(outbound, "tag", "");
                    // Naming example: with remarks "Home" and no balancers, outbounds tagged "a"
                    // and "b" both become lines named "Home". With balancers, or with no remarks,
                    // they are named "a" and "b", the tags that are also stored beside each URI.
                    var line = ExtractXrayOutbound(outbound, protocol, balanced || title.Length == 0 ? tag : title);
                    // A null from the extractor means the protocol is not converted. The four
                    // listed protocols are skipped silently, and any other protocol stops the
                    // import with the exception from SubscriptionDiagnostics.Config.
                    if (line is not null) found.Add((tag, line));
                    else if (protocol is not ("freedom" or "blackhole" or "dns" or "loopback")) throw SubscriptionDiagnostics.Config(protocol, false);
                }
                // A balanced profile contributes exactly one line, the one
                // AutoSelectionCodec.FromXray returns for the profile and the collected (tag, URI)
                // pairs, instead of the individual connection lines.
                if (balanced) lines.Add(AutoSelectionCodec.FromXray(profile, found));
                else lines.AddRange(found.Select(f => f.Uri));
            }
        }
        // FromXray reads required members with GetProperty and GetString.
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException) { throw Fault("CONFIG_SHAPE"); }
        // Lines are joined with a bare newline. An input whose outbounds are all skipped yields an
        // empty string rather than an error.
        return string.Join('\n', lines);
    }

    /// <summary>A sing-box config: each supported outbound becomes one line named by its tag.</summary>
    public static string SingBox(string text)
    {
        using var document = Document(text);
        var lines = new List<string>();
        // Unlike Xray, no type here refuses the import: an outbound the extractor cannot convert
        // returns null and is dropped. The type is lowercased first, so "VLESS" and "vless" match
        // alike.
        foreach (var outbound in Required(document.RootElement, "outbounds", JsonValueKind.Array).EnumerateArray())
            if (ExtractSingBoxOutbound(outbound, String(outbound, "type", "").ToLowerInvariant(), String(outbound, "tag", "")) is { } line) lines.Add(line);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// A Mihomo (Clash) YAML document: each entry of "proxies" becomes one line named by its name. A
    /// proxy with a server whose type is not read here refuses the whole import.
    /// </summary>
    public static string Mihomo(string text)
    {
        // Holds the YAML as nested dictionaries, lists and strings, a shape JsonSerializer can
        // turn back into JSON.
        object? tree;
        try
        {
            var parser = new Parser(new System.IO.StringReader(text));
            var budget = Budget;
            // The stream must open with a document. Consume throws a YamlException on any other
            // event, which the catch below turns into CONFIG_PARSE.
            parser.Consume<StreamStart>(); parser.Consume<DocumentStart>();
            // Depth starts at 0, and the budget is shared by every node, key and value of the
            // document.
            tree = YamlNode(parser, 0, ref budget);
            // A second document in the same stream is a shape error.
            parser.Consume<DocumentEnd>(); if (!parser.TryConsume<StreamEnd>(out _)) throw Fault("CONFIG_SHAPE");
        }
        catch (YamlException) { throw Fault("CONFIG_PARSE"); }
        // Round-tripping through JSON lets proxies be read with the same String, Bool, PortField
        // and MapIfPresent helpers as the JSON formats. Because YamlNode returns every scalar as a
        // string, a YAML port: 443 arrives as the JSON string "443", which PortField still
        // accepts, and booleans reach Bool as text.
        using var document = JsonSerializer.SerializeToDocument(tree);
        var lines = new List<string>();
        foreach (var proxy in Required(document.RootElement, "proxies", JsonValueKind.Array).EnumerateArray())
        {
            var type = String(proxy, "type", "").ToLowerInvariant();
            // An entry the extractor does not convert is skipped only when it has no server. An
            // entry with a server and an unhandled type refuses the whole import.
            if (ExtractMihomoProxy(proxy, type, String(proxy, "name", "")) is { } line) lines.Add(line);
            else if (String(proxy, "server", "").Length > 0) throw SubscriptionDiagnostics.Config(type, true);
        }
        return string.Join('\n', lines);
    }

    /// <summary>Parses JSON and walks it once under the shared budget.</summary>
    private static JsonDocument Document(string text)
    {
        JsonDocument document;
        // MaxDepth 16 lets System.Text.Json reject deep nesting while parsing. The element, key,
        // array and string limits are then applied by ValidateTree in one pass.
        try { document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { throw Fault("CONFIG_PARSE"); }
        // If validation throws, the document is disposed here before rethrowing, since the
        // caller's using never receives it.
        try { var budget = Budget; ValidateTree(document.RootElement, ref budget); return document; }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Maps one Xray outbound to a connection line, or returns null for a protocol it does not
    /// convert, so that Xray can choose between skipping and refusing. hysteria, wireguard, socks,
    /// http and shadowsocks go to their own builders. vless, vmess and trojan share the path below,
    /// which collects query parameters and ends in UriLine.
    /// </summary>
    private static string? ExtractXrayOutbound(JsonElement outbound, string protocol, string title)
    {
        // hysteria is handled before the settings check because XrayHysteria requires settings and
        // streamSettings itself.
        if (protocol == "hysteria")
            return XrayHysteria(outbound, title);
        if (protocol is not ("vless" or "vmess" or "socks" or "trojan" or "shadowsocks" or "wireguard" or "http"))
            return null;
        // Every other convertible protocol needs a settings object, and its absence refuses the
        // import with CONFIG_SHAPE.
        var settings = Required(outbound, "settings", JsonValueKind.Object);
        if (protocol == "wireguard")
            return XrayWireGuard(settings, title);
        if (protocol == "socks" || protocol == "http")
            return XrayProxyOutbound(settings, outbound, protocol, title);
        if (protocol == "shadowsocks")
            return XrayShadowsocks(settings, title);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        string? address; int port; string? id;
        if (protocol == "trojan")
        {
            // Trojan accepts either a servers array, of which only the first entry is used, or
            // address, port and password placed directly in settings.
            JsonElement server = settings;
            if (settings.TryGetProperty("servers", out var servers) && servers.ValueKind == JsonValueKind.Array && servers.GetArrayLength() > 0)
                server = servers[0];
            address = String(server, "address"); port = Port(server); id = String(server, "password");
        }
        else
        {
            // Without a non-empty vnext array, settings itself supplies address, port and id. With
            // one, only vnext[0] and its first user are read, and an empty users array refuses the
            // import.
            JsonElement vnext = settings; JsonElement user = settings;
            if (settings.TryGetProperty("vnext", out var vn) && vn.ValueKind == JsonValueKind.Array && vn.GetArrayLength() > 0)
            {
                vnext = vn[0];
                var users = Required(vnext, "users", JsonValueKind.Array);
                if (users.GetArrayLength() == 0) throw Fault("CONFIG_SHAPE");
                user = users[0];
            }
            address = String(vnext, "address"); port = Port(vnext); id = String(user, "id");
            if (protocol == "vless")
            {
                // VLESS always carries encryption, defaulting to none. flow is added only when it
                // is non-empty.
                query["encryption"] = String(user, "encryption", "none");
                var flow = String(user, "flow", "");
                if (!string.IsNullOrEmpty(flow)) query["flow"] = flow;
            }
            else
            {
                // For VMess, scy holds the user's cipher, or auto when absent. aid keeps a numeric
                // alterId verbatim, so 0 stays "0", while a string is passed through String and a
                // null becomes "0".
                query["scy"] = String(user, "security", "auto");
                if (user.TryGetProperty("alterId", out var aid))
                    query["aid"] = aid.ValueKind == JsonValueKind.Number ? aid.GetRawText() : String(user, "alterId", "0");
            }
        }
        // Without streamSettings the line is plain TCP, and security defaults to tls for trojan
        // and none for the others.
        if (outbound.TryGetProperty("streamSettings", out var stream) && stream.ValueKind == JsonValueKind.Object)
            ExtractXrayStreamSettings(stream, query);
        else { query["type"] = "tcp"; query["security"] = protocol == "trojan" ? "tls" : "none"; }
        // address and id cannot be null here, because String without a fallback throws instead of
        // returning null.
        return UriLine(protocol, id!, address!, port, query, title);
    }

    /// <summary>
    /// Translates Xray streamSettings into URI query parameters in place: transport type, security,
    /// TLS or REALITY options, and per-transport settings. MapIfPresent leaves keys already in
    /// query alone, so the first source to supply a key wins.
    /// </summary>
    private static void ExtractXrayStreamSettings(JsonElement stream, Dictionary<string, string> query)
    {
        // network falls back to method and then to tcp. Aliases are folded to the URI names: raw
        // becomes tcp, splithttp becomes xhttp, websocket becomes ws and mkcp becomes kcp. Any
        // other value passes through lowercased.
        var network = String(stream, "network", String(stream, "method", "tcp")).ToLowerInvariant();
        var type = network is "raw" ? "tcp" : network is "splithttp" ? "xhttp" : network is "websocket" ? "ws" : network is "mkcp" ? "kcp" : network;
        query["type"] = type;
        var security = String(stream, "security", "none").ToLowerInvariant();
        // An empty security string is written as none; a missing one has already defaulted to none
        // above.
        query["security"] = string.IsNullOrEmpty(security) ? "none" : security;
        // tlsSettings are read only when security is tls, so a tlsSettings block beside security
        // none adds nothing.
        if (stream.TryGetProperty("tlsSettings", out var tls) && tls.ValueKind == JsonValueKind.Object && security == "tls")
        {
            // Local certificate, key and key-log file fields cannot be carried in a connection
            // line. Their mere presence refuses the import with the unsupported-parameter fault.
            if (tls.TryGetProperty("certificateFile", out _) || tls.TryGetProperty("keyFile", out _) || tls.TryGetProperty("masterKeyLog", out _))
                throw Fault();
            MapIfPresent(tls, query, ("serverName", "sni"), ("fingerprint", "fp"), ("echConfigList", "ech"),
                ("pinnedPeerCertSha256", "pcs"), ("verifyPeerCertByName", "vcn"));
            // StringList returns empty for a malformed list, and in that case alpn is omitted
            // rather than refused.
            var alpn = StringList(tls, "alpn"); if (alpn.Length > 0) query["alpn"] = alpn;
            if (Bool(tls, "allowInsecure", false)) query["allowInsecure"] = "true";
        }
        if (stream.TryGetProperty("realitySettings", out var reality) && reality.ValueKind == JsonValueKind.Object && security == "reality")
        {
            MapIfPresent(reality, query, ("serverName", "sni"), ("fingerprint", "fp"), ("publicKey", "pbk"),
                ("shortId", "sid"), ("spiderX", "spx"), ("mldsa65Verify", "pqv"));
            // When publicKey is absent, a non-empty password field is used for pbk instead. A
            // publicKey mapped above always wins.
            if (!query.ContainsKey("pbk") && reality.TryGetProperty("password", out var pass)
                && pass.ValueKind == JsonValueKind.String && pass.GetString() is { Length: > 0 } p)
                query["pbk"] = p;
        }
        // For TCP, the rawSettings block is preferred, and tcpSettings is read only when
        // rawSettings is missing. Only a header object produces parameters.
        if (type == "tcp" && (stream.TryGetProperty("rawSettings", out var tcp) || stream.TryGetProperty("tcpSettings", out tcp))
            && tcp.ValueKind == JsonValueKind.Object && tcp.TryGetProperty("header", out var header)
            && header.ValueKind == JsonValueKind.Object)
        {
            var headerType = String(header, "type", "none"); if (headerType != "none") query["headerType"] = headerType;
            if (header.TryGetProperty("request", out var request) && request.ValueKind == JsonValueKind.Object)
            {
                // Only the first request path and the first Host header value are kept, since each
                // query key holds a single value.
                if (request.TryGetProperty("path", out var paths) && paths.ValueKind == JsonValueKind.Array && paths.GetArrayLength() > 0
                    && paths[0].ValueKind == JsonValueKind.String)
                    query["path"] = paths[0].GetString()!;
                if (request.TryGetProperty("headers", out var requestHeaders) && requestHeaders.ValueKind == JsonValueKind.Object
                    && requestHeaders.TryGetProperty("Host", out var hostValue))
                {
                    if (hostValue.ValueKind == JsonValueKind.Array && hostValue.GetArrayLength() > 0
                        && hostValue[0].ValueKind == JsonValueKind.String) query["host"] = hostValue[0].GetString()!;
                    else if (hostValue.ValueKind == JsonValueKind.String) query["host"] = hostValue.GetString()!;
                }
            }
        }
        // Exactly one transport block is read, chosen by the normalized type, so grpcSettings
        // beside type ws is ignored.
        if (type == "grpc" && stream.TryGetProperty("grpcSettings", out var grpc) && grpc.ValueKind == JsonValueKind.Object)
        {
            MapIfPresent(grpc, query, ("serviceName", "serviceName"));
            if (grpc.TryGetProperty("authority", out var auth) && auth.ValueKind == JsonValueKind.String) query["authority"] = auth.GetString()!;
            if (grpc.TryGetProperty("multiMode", out var m) && m.ValueKind is JsonValueKind.True or JsonValueKind.False) query["multiMode"] = m.GetBoolean() ? "true" : "false";
            // These numeric options are kept only when they fit an Int32 and are positive. Zero,
            // negatives, fractions and strings are dropped silently.
            foreach (var field in new[] { "idle_timeout", "health_check_timeout", "initial_windows_size" })
                if (grpc.TryGetProperty(field, out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var value) && value > 0) query[field] = value.ToString(CultureInfo.InvariantCulture);
            if (Bool(grpc, "permit_without_stream", false)) query["permit_without_stream"] = "true";
        }
        else if (type == "xhttp" && (stream.TryGetProperty("xhttpSettings", out var xh) || stream.TryGetProperty("splithttpSettings", out xh)) && xh.ValueKind == JsonValueKind.Object)
        {
            MapIfPresent(xh, query, ("host", "host"), ("path", "path"), ("mode", "mode"));
            // An explicit extra object is serialized whole as JSON text. Only without one are the
            // top-level fields listed in XhttpOptions.Fields gathered into a new extra object, and
            // nothing is written when none are present.
            if (xh.TryGetProperty("extra", out var extra) && extra.ValueKind == JsonValueKind.Object) query["extra"] = JsonSerializer.Serialize(extra);
            else
            {
                // Clone copies each value out of the document before it goes into the dictionary
                // that is serialized.
                var known = xh.EnumerateObject().Where(p => XhttpOptions.Fields.Contains(p.Name, StringComparer.Ordinal)).ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal);
                if (known.Count > 0) query["extra"] = JsonSerializer.Serialize(known);
            }
        }
        else if ((type == "ws" && stream.TryGetProperty("wsSettings", out var ws) || type == "httpupgrade" && stream.TryGetProperty("httpupgradeSettings", out ws)) && ws.ValueKind == JsonValueKind.Object)
        {
            MapIfPresent(ws, query, ("host", "host"), ("path", "path"));
            // A Host header, matched case-insensitively, is a fallback used only when no host
            // field was mapped.
            if (ws.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object
                && headers.EnumerateObject().FirstOrDefault(p => p.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } hostPair
                && !query.ContainsKey("host")) query["host"] = hostPair.Value.GetString()!;
        }
        else if (type == "kcp" && stream.TryGetProperty("kcpSettings", out var kcp) && kcp.ValueKind == JsonValueKind.Object)
        {
            MapIfPresent(kcp, query, ("seed", "seed"));
            if (kcp.TryGetProperty("header", out var kcpHeader) && kcpHeader.ValueKind == JsonValueKind.Object)
            {
                // A kcp header type of none or an empty string is omitted; any other value becomes
                // headerType.
                var value = String(kcpHeader, "type", "none");
                if (value.Length > 0 && value != "none") query["headerType"] = value;
            }
        }
    }

    /// <summary>
    /// Builds a shadowsocks line without UriLine. Method and password are joined with a colon and
    /// Base64-encoded as user info, so method aes-128-gcm with password pw becomes the Base64 of
    /// "aes-128-gcm:pw". Host applies the same character check that UriLine applies.
    /// </summary>
    private static string? XrayShadowsocks(JsonElement settings, string title)
    {
        JsonElement server = settings;
        if (settings.TryGetProperty("servers", out var servers)
            && servers.ValueKind == JsonValueKind.Array && servers.GetArrayLength() > 0) server = servers[0];
        var host = Host(server, "address"); var port = Port(server);
        var method = String(server, "method"); var password = String(server, "password");
        var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{method}:{password}"));
        // A host holding a colon that parses as an IP address is wrapped in brackets, so
        // 2001:db8::1 becomes [2001:db8::1]. Existing brackets are trimmed first and not doubled.
        var uriHost = host.Contains(':') && IPAddress.TryParse(host.Trim('[', ']'), out _)
            ? $"[{host.Trim('[', ']')}]" : host;
        return $"ss://{userInfo}@{uriHost}:{port}#{Uri.EscapeDataString(title)}";
    }

    /// <summary>
    /// Builds a wireguard line from the private key and the first peer's endpoint and public key,
    /// plus optional peer and interface parameters. An empty peers array refuses the import.
    /// </summary>
    private static string XrayWireGuard(JsonElement settings, string title)
    {
        var privateKey = String(settings, "secretKey");
        var peers = Required(settings, "peers", JsonValueKind.Array);
        if (peers.GetArrayLength() == 0) throw Fault("CONFIG_SHAPE");
        var peer = peers[0];
        var endpoint = String(peer, "endpoint");
        // The endpoint is split at its last colon so IPv6 endpoints work. "[2001:db8::1]:51820"
        // gives host 2001:db8::1 after the brackets are trimmed and port 51820, and UriLine puts
        // the brackets back. No colon, or a colon at position 0, gives PORT_INVALID.
        var split = endpoint.LastIndexOf(':');
        if (split <= 0) throw Fault("PORT_INVALID");
        var host = endpoint[..split].Trim('[', ']');
        // NumberStyles.None refuses signs, spaces and separators, so "+51820" fails just as a
        // value outside 1 to 65535 does.
        if (!int.TryParse(endpoint[(split + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var endpointPort)
            || endpointPort is < 1 or > 65535) throw Fault("PORT_INVALID");
        var query = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["publickey"] = String(peer, "publicKey"),
        };
        var psk = String(peer, "preSharedKey", "");
        if (psk.Length > 0) query["presharedkey"] = psk;
        // keepAlive, mtu and reserved are optional and are written only when their JSON types
        // match. A keepAlive or mtu of zero or below is omitted.
        if (peer.TryGetProperty("keepAlive", out var keepAlive) && keepAlive.ValueKind == JsonValueKind.Number && keepAlive.TryGetInt32(out var keepAliveSeconds) && keepAliveSeconds > 0)
            query["keepalive"] = keepAliveSeconds.ToString(CultureInfo.InvariantCulture);
        if (settings.TryGetProperty("address", out var addresses) && addresses.ValueKind == JsonValueKind.Array)
            query["address"] = string.Join(",", addresses.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()));
        if (settings.TryGetProperty("mtu", out var mtuValue) && mtuValue.ValueKind == JsonValueKind.Number && mtuValue.TryGetInt32(out var mtu) && mtu > 0)
            query["mtu"] = mtu.ToString(CultureInfo.InvariantCulture);
        // Numeric reserved entries are joined by their raw text, so [1, 2, 3] becomes "1,2,3", and
        // non-number entries are dropped.
        if (settings.TryGetProperty("reserved", out var reserved) && reserved.ValueKind == JsonValueKind.Array)
            query["reserved"] = string.Join(",", reserved.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetRawText()));
        return UriLine("wireguard", privateKey, host, endpointPort, query, title);
    }

    private static string? XrayProxyOutbound(JsonElement settings, JsonElement outbound, string protocol, string title)
    {
        // socks and http outbounds may keep credentials flat in settings or nested under
        // servers[0].users[0]. When the nested pair is present, it replaces the flat one.
        JsonElement server = settings; var username = String(settings, "user", ""); var password = String(settings, "pass", "");
        if (settings.TryGetProperty("servers", out var servers) && servers.ValueKind == JsonValueKind.Array && servers.GetArrayLength() > 0)
        {
            server = servers[0];
            // Xray SOCKS5/HTTP переносят учётные данные в servers[].users[].
            if (server.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array && users.GetArrayLength() > 0)
            {
                username = String(users[0], "user", "");
                password = String(users[0], "pass", "");
            }
        }
        var host = Host(server, "address"); var port = Port(server);
        // socks maps to the socks5 scheme and http to the custom HTTP scheme. Only http reads
        // streamSettings, which can add TLS and transport parameters.
        var scheme = protocol == "socks" ? "socks5" : "seltenia-http";
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (protocol == "http" && outbound.TryGetProperty("streamSettings", out var stream) && stream.ValueKind == JsonValueKind.Object)
            ExtractXrayStreamSettings(stream, query);
        var uriHost = host.Contains(':') && IPAddress.TryParse(host.Trim('[', ']'), out _) ? $"[{host.Trim('[', ']')}]" : host;
        // User info is written only when a username exists, so a password without a username is
        // not carried. The query part is left out entirely when empty, unlike UriLine, which
        // always writes '?'.
        var userInfo = username.Length > 0 ? $"{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password)}@" : "";
        var queryString = query.Count > 0 ? "?" + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))) : "";
        return $"{scheme}://{userInfo}{uriHost}:{port}{queryString}#{Uri.EscapeDataString(title)}";
    }

    /// <summary>
    /// Converts a hysteria outbound into a hysteria2 line. A numeric version other than 2 refuses
    /// with HYSTERIA1_UNSUPPORTED, while an absent version is accepted. streamSettings,
    /// hysteriaSettings and tlsSettings are all required.
    /// </summary>
    private static string? XrayHysteria(JsonElement outbound, string name)
    {
        var settings = Required(outbound, "settings", JsonValueKind.Object);
        if (settings.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Number && version.GetInt32() != 2)
            throw Fault("HYSTERIA1_UNSUPPORTED");
        var stream = Required(outbound, "streamSettings", JsonValueKind.Object);
        var hysteria = Required(stream, "hysteriaSettings", JsonValueKind.Object);
        var tls = Required(stream, "tlsSettings", JsonValueKind.Object);
        // security is fixed to tls because this path always requires tlsSettings.
        var query = new Dictionary<string, string>(StringComparer.Ordinal) { ["security"] = "tls" };
        MapIfPresent(tls, query, ("serverName", "sni"), ("fingerprint", "fp"));
        var alpn = StringList(tls, "alpn"); if (alpn.Length > 0) query["alpn"] = alpn;
        if (Bool(tls, "allowInsecure", false)) query["allowInsecure"] = "true";
        if (stream.TryGetProperty("finalmask", out var mask) && mask.ValueKind == JsonValueKind.Object && mask.TryGetProperty("udp", out var udp)
            && udp.ValueKind == JsonValueKind.Array && udp.GetArrayLength() > 0 && String(udp[0], "type", "") == "salamander"
            && udp[0].TryGetProperty("settings", out var salamander))
        {
            query["obfs"] = "salamander"; query["obfs-password"] = String(salamander, "password", "");
        }
        // The credential comes from hysteriaSettings.auth, while address and port come from
        // settings, which Required has already confirmed is an object.
        return UriLine("hysteria2", String(hysteria, "auth"), String(outbound.GetProperty("settings"), "address"),
            Port(outbound.GetProperty("settings")), query, name);
    }

    /// <summary>
    /// Maps one sing-box outbound to a line, or returns null when the type is not converted or no
    /// server is given. wireguard is handled first. Every other type then shares the server, port,
    /// TLS and transport handling before reaching its own branch.
    /// </summary>
    private static string? ExtractSingBoxOutbound(JsonElement outbound, string type, string name)
    {
        // WireGuard хранит endpoint/key/peer отдельно от UDP-сервера; до общей
        // проверки server/server_port обязательно отдельно закрывается structural case.
        if (type == "wireguard")
        {
            var host = String(outbound, "server");
            // Here server_port is required, and PortField throws PORT_INVALID when it is missing,
            // unlike the other types below.
            var endpointPort = PortField(outbound, "server_port");
            var query = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["publickey"] = String(outbound, "peer_public_key"),
            };
            var psk = String(outbound, "pre_shared_key", "");
            if (psk.Length > 0) query["presharedkey"] = psk;
            if (outbound.TryGetProperty("local_address", out var addresses) && addresses.ValueKind == JsonValueKind.Array)
                query["address"] = string.Join(",", addresses.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()));
            if (outbound.TryGetProperty("mtu", out var mtuValue) && mtuValue.ValueKind == JsonValueKind.Number && mtuValue.TryGetInt32(out var mtu) && mtu > 0)
                query["mtu"] = mtu.ToString(CultureInfo.InvariantCulture);
            if (outbound.TryGetProperty("reserved", out var reserved) && reserved.ValueKind == JsonValueKind.Array)
                query["reserved"] = string.Join(",", reserved.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetRawText()));
            return UriLine("wireguard", String(outbound, "private_key"), host, endpointPort, query, name);
        }
        // An absent or empty server returns null, so SingBox drops such an outbound instead of
        // refusing it.
        var server = Host(outbound, "server", ""); if (string.IsNullOrEmpty(server)) return null;
        // A missing server_port defaults to 443, while a present but invalid one still refuses
        // with PORT_INVALID.
        var port = outbound.TryGetProperty("server_port", out _) ? PortField(outbound, "server_port") : 443;
        var q = new Dictionary<string, string>(StringComparer.Ordinal);

        if (type == "shadowsocks")
        {
            var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{String(outbound, "method")}:{String(outbound, "password")}"));
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            return $"ss://{userInfo}@{host}:{port}#{Uri.EscapeDataString(name)}";
        }
        // TLS options are read only when tls.enabled is true. utls counts as enabled when its flag
        // is missing. An enabled reality block overrides security to reality and keeps the TLS
        // fields already mapped.
        if (outbound.TryGetProperty("tls", out var tls) && tls.ValueKind == JsonValueKind.Object && Bool(tls, "enabled", false))
        {
            q["security"] = "tls"; MapIfPresent(tls, q, ("server_name", "sni"));
            var alpn = StringList(tls, "alpn"); if (alpn.Length > 0) q["alpn"] = alpn;
            if (Bool(tls, "insecure", false)) q["allowInsecure"] = "true";
            if (Bool(tls, "disable_sni", false)) q["disable_sni"] = "true";
            if (tls.TryGetProperty("utls", out var u) && u.ValueKind == JsonValueKind.Object && Bool(u, "enabled", true)) MapIfPresent(u, q, ("fingerprint", "fp"));
            if (tls.TryGetProperty("reality", out var r) && r.ValueKind == JsonValueKind.Object && Bool(r, "enabled", false))
            {
                q["security"] = "reality"; MapIfPresent(r, q, ("public_key", "pbk"), ("short_id", "sid"));
            }
        }
        if (outbound.TryGetProperty("transport", out var t) && t.ValueKind == JsonValueKind.Object)
        {
            // The transport type defaults to tcp and is written lowercased. grpc reads only
            // service_name; every other transport reads path and host, with a case-insensitive
            // Host header as fallback.
            var tt = String(t, "type", "tcp").ToLowerInvariant(); q["type"] = tt;
            if (tt == "grpc") MapIfPresent(t, q, ("service_name", "serviceName"));
            else { MapIfPresent(t, q, ("path", "path"), ("host", "host"));
                if (!q.ContainsKey("host") && t.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object
                    && headers.EnumerateObject().FirstOrDefault(p => p.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } hp) q["host"] = hp.Value.GetString()!; }
        }
        if (type == "hysteria2")
        {
            if (outbound.TryGetProperty("up_mbps", out var up) && up.ValueKind == JsonValueKind.Number && up.TryGetInt32(out var upMbps) && upMbps > 0) q["upmbps"] = upMbps.ToString(CultureInfo.InvariantCulture);
            if (outbound.TryGetProperty("down_mbps", out var down) && down.ValueKind == JsonValueKind.Number && down.TryGetInt32(out var downMbps) && downMbps > 0) q["downmbps"] = downMbps.ToString(CultureInfo.InvariantCulture);
            // Port ranges are rewritten from colon to dash form, so "20000:30000" becomes
            // "20000-30000", and several ranges are joined with commas into mport.
            if (outbound.TryGetProperty("server_ports", out var ports) && ports.ValueKind == JsonValueKind.Array)
                q["mport"] = string.Join(",", ports.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!.Replace(':', '-')));
            MapIfPresent(outbound, q, ("hop_interval", "hop_interval"));
            if (outbound.TryGetProperty("obfs", out var obfs) && obfs.ValueKind == JsonValueKind.Object) MapIfPresent(obfs, q, ("type", "obfs"), ("password", "obfs-password"));
            return UriLine("hysteria2", String(outbound, "password"), server, port, q, name);
        }
        // tuic is written without UriLine because its user info holds both uuid and password. The
        // '?' is emitted even when no parameters were collected, and the password may be empty.
        if (type == "tuic")
        {
            MapIfPresent(outbound, q, ("congestion_control", "congestion_control"), ("udp_relay_mode", "udp_relay_mode"), ("heartbeat", "heartbeat"));
            if (Bool(outbound, "udp_over_stream", false)) q["udp_over_stream"] = "true"; if (Bool(outbound, "zero_rtt_handshake", false)) q["zero_rtt_handshake"] = "true";
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            var query = string.Join('&', q.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return $"tuic://{Uri.EscapeDataString(String(outbound, "uuid"))}:{Uri.EscapeDataString(String(outbound, "password", ""))}@{host}:{port}?{query}#{Uri.EscapeDataString(name)}";
        }
        if (type == "anytls")
        {
            MapIfPresent(outbound, q, ("idle_session_check_interval", "idle_session_check_interval"), ("idle_session_timeout", "idle_session_timeout"));
            if (outbound.TryGetProperty("min_idle_session", out var min) && min.ValueKind == JsonValueKind.Number && min.TryGetInt32(out var minimum) && minimum > 0) q["min_idle_session"] = minimum.ToString(CultureInfo.InvariantCulture);
            return UriLine("anytls", String(outbound, "password"), server, port, q, name);
        }
        // vless, vmess and trojan fill in type and security only when the transport and TLS steps
        // above left them unset; trojan defaults to tls and the others to none. For vmess, scy
        // takes the outbound's security field, which is separate from the TLS security parameter.
        if (type == "vless") { q["encryption"] = "none"; MapIfPresent(outbound, q, ("flow", "flow")); if (!q.ContainsKey("type")) q["type"] = "tcp"; if (!q.ContainsKey("security")) q["security"] = "none"; return UriLine("vless", String(outbound, "uuid"), server, port, q, name); }
        if (type == "vmess") { q["scy"] = String(outbound, "security", "auto"); if (!q.ContainsKey("type")) q["type"] = "tcp"; if (!q.ContainsKey("security")) q["security"] = "none"; return UriLine("vmess", String(outbound, "uuid"), server, port, q, name); }
        if (type == "trojan") { if (!q.ContainsKey("type")) q["type"] = "tcp"; if (!q.ContainsKey("security")) q["security"] = "tls"; return UriLine("trojan", String(outbound, "password"), server, port, q, name); }
        // socks maps to socks5 and http to the custom HTTP scheme. Any TLS or transport parameters
        // gathered above are kept in the query.
        if (type == "socks" || type == "http")
        {
            var user = String(outbound, "username", ""); var pass = String(outbound, "password", "");
            var scheme = type == "socks" ? "socks5" : "seltenia-http";
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            var userInfo = user.Length > 0 ? $"{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass)}@" : "";
            var query = q.Count > 0 ? "?" + string.Join('&', q.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))) : "";
            return $"{scheme}://{userInfo}{host}:{port}{query}#{Uri.EscapeDataString(name)}";
        }
        // Any other type yields null and is skipped by SingBox.
        return null;
    }

    /// <summary>
    /// Maps one Mihomo proxy entry to a line, or returns null when it has no server or its type is
    /// not converted. Every value arrives as a string from the YAML tree, so String and PortField
    /// read text and Bool parses "true" and "false".
    /// </summary>
    private static string? ExtractMihomoProxy(JsonElement proxy, string type, string name)
    {
        var server = Host(proxy, "server", ""); if (string.IsNullOrEmpty(server)) return null;
        var port = Port(proxy); var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // alpn and skip-cert-verify are collected for every type before branching. The ss branch
        // builds its line without the query, so they have no effect there.
        var alpn = StringList(proxy, "alpn"); if (alpn.Length > 0) query["alpn"] = alpn;
        if (Bool(proxy, "skip-cert-verify", false)) query["allowInsecure"] = "true";

        if (type is "ss" or "shadowsocks")
        {
            var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{String(proxy, "cipher")}:{String(proxy, "password")}"));
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            return $"ss://{userInfo}@{host}:{port}#{Uri.EscapeDataString(name)}";
        }
        if (type == "wireguard")
        {
            query["publickey"] = String(proxy, "public-key"); var psk = String(proxy, "pre-shared-key", ""); if (psk.Length > 0) query["presharedkey"] = psk;
            // Unlike in the JSON formats, ip and mtu are taken as single strings and copied
            // unchanged.
            var address = String(proxy, "ip", ""); if (address.Length > 0) query["address"] = address;
            var mtu = String(proxy, "mtu", ""); if (mtu.Length > 0) query["mtu"] = mtu;
            return UriLine("wireguard", String(proxy, "private-key"), server, port, query, name);
        }
        if (type == "hysteria2")
        {
            // Keys are renamed to the query names the other formats use, for example ports to
            // mport and hop-interval to hop_interval.
            MapIfPresent(proxy, query, ("sni", "sni"), ("obfs", "obfs"), ("obfs-password", "obfs-password"),
                ("client-fingerprint", "fp"), ("ports", "mport"), ("up", "upmbps"), ("down", "downmbps"),
                ("hop-interval", "hop_interval"));
            return UriLine("hysteria2", String(proxy, "password"), server, port, query, name);
        }
        if (type == "tuic")
        {
            MapIfPresent(proxy, query, ("sni", "sni"), ("congestion-controller", "congestion_control"), ("udp-relay-mode", "udp_relay_mode"),
                ("heartbeat-interval", "heartbeat"));
            if (Bool(proxy, "reduce-rtt", false)) query["zero_rtt_handshake"] = "true"; if (Bool(proxy, "disable-sni", false)) query["disable_sni"] = "true";
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            var queryString = string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return $"tuic://{Uri.EscapeDataString(String(proxy, "uuid"))}:{Uri.EscapeDataString(String(proxy, "password", ""))}@{host}:{port}?{queryString}#{Uri.EscapeDataString(name)}";
        }
        if (type == "anytls")
        {
            MapIfPresent(proxy, query, ("sni", "sni"), ("client-fingerprint", "fp"), ("idle-session-check-interval", "idle_session_check_interval"),
                ("idle-session-timeout", "idle_session_timeout"), ("min-idle-session", "min_idle_session"));
            return UriLine("anytls", String(proxy, "password"), server, port, query, name);
        }
        if (type is "socks5" or "http")
        {
            var user = String(proxy, "username", ""); var pass = String(proxy, "password", ""); var scheme = type == "socks5" ? "socks5" : "seltenia-http";
            // tls is honoured only for http, while sni is mapped for both types.
            if (type == "http" && Bool(proxy, "tls", false)) query["security"] = "tls"; MapIfPresent(proxy, query, ("sni", "sni"));
            var host = server.Contains(':') && IPAddress.TryParse(server.Trim('[', ']'), out _) ? $"[{server.Trim('[', ']')}]" : server;
            var userInfo = user.Length > 0 ? $"{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass)}@" : "";
            var queryString = query.Count > 0 ? "?" + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))) : "";
            return $"{scheme}://{userInfo}{host}:{port}{queryString}#{Uri.EscapeDataString(name)}";
        }
        if (type is not ("vless" or "vmess" or "trojan")) return null;
        var id = type == "trojan" ? String(proxy, "password") : String(proxy, "uuid");
        // trojan assumes TLS unless tls is false, while vless and vmess assume no TLS unless tls
        // is true. reality-opts then overrides either to reality.
        var security = type == "trojan" ? (Bool(proxy, "tls", true) ? "tls" : "none") : (Bool(proxy, "tls", false) ? "tls" : "none");
        if (proxy.TryGetProperty("reality-opts", out var reality) && reality.ValueKind == JsonValueKind.Object)
        {
            security = "reality"; MapIfPresent(reality, query, ("public-key", "pbk"), ("short-id", "sid"));
            // The x25519mlkem768 flag is written explicitly as true or false whenever the key
            // exists, so a false value still reaches the line.
            if (reality.TryGetProperty("support-x25519mlkem768", out _)) query["support-x25519mlkem768"] = Bool(reality, "support-x25519mlkem768", false) ? "true" : "false";
        }
        query["security"] = security;
        // type comes from network, defaulting to tcp, and is not inferred from which *-opts block
        // is present.
        var network = String(proxy, "network", "tcp").ToLowerInvariant();
        query["type"] = network;
        if (type == "vless") { query["encryption"] = String(proxy, "encryption", "none"); MapIfPresent(proxy, query, ("flow", "flow")); }
        if (type == "vmess") query["scy"] = String(proxy, "cipher", "auto");
        // servername is tried before sni, so when both are present servername wins, because
        // MapIfPresent never overwrites.
        MapIfPresent(proxy, query, ("servername", "sni"), ("sni", "sni"), ("client-fingerprint", "fp"));
        // Option groups are visited in this order, and every present group is read. Since existing
        // keys are kept, host, path and mode from an earlier group win over a later one.
        foreach (var groupName in new[] { ("xhttp-opts", "xhttp"), ("splithttp-opts", "xhttp"), ("ws-opts", "ws"), ("grpc-opts", "grpc"), ("httpupgrade-opts", "httpupgrade") })
            if (proxy.TryGetProperty(groupName.Item1, out var group) && group.ValueKind == JsonValueKind.Object)
            {
                if (groupName.Item2 == "grpc") MapIfPresent(group, query, ("grpc-service-name", "serviceName"), ("authority", "authority"));
                else { MapIfPresent(group, query, ("host", "host"), ("path", "path"), ("mode", "mode"));
                    if (groupName.Item2 == "xhttp" && group.TryGetProperty("extra", out var extra) && extra.ValueKind == JsonValueKind.Object)
                        query["extra"] = JsonSerializer.Serialize(extra);
                    if (group.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object
                        && headers.EnumerateObject().FirstOrDefault(p => p.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } hostPair && !query.ContainsKey("host"))
                        query["host"] = hostPair.Value.GetString()!; }
            }
        // The proxy type itself is the scheme, so here it is vless, vmess or trojan.
        return UriLine(type, id, server, port, query, name);
    }

    /// <summary>
    /// Reads one YAML node into a string, list or dictionary, recursing for nested content. The
    /// parser must sit on the node's first event, and it is left just past the node's last event.
    /// </summary>
    private static object? YamlNode(IParser parser, int depth, ref int budget)
    {
        // Depth grows by one per nested level and for each mapping key. A node deeper than 16, or
        // one beyond the node budget, fails with CONFIG_LIMIT.
        if (depth > 16 || --budget < 0) throw Fault("CONFIG_LIMIT");
        // Any anchor, alias or explicit tag is refused, so values can never be shared or retyped
        // through references.
        if (parser.Current is AnchorAlias || parser.Current is NodeEvent { Anchor.IsEmpty: false } or NodeEvent { Tag.IsEmpty: false }) throw Fault("YAML_REFERENCE_UNSUPPORTED");
        if (parser.TryConsume<Scalar>(out var scalar))
        {
            if (scalar.Value.Length > 16_384) throw Fault("CONFIG_LIMIT");
            // Every scalar is returned as its text whatever its YAML type, so 443, true and null
            // all become strings.
            return scalar.Value;
        }
        if (parser.TryConsume<SequenceStart>(out _))
        {
            var result = new List<object?>(); while (!(parser.Current is SequenceEnd))
            {
                // A sequence may hold at most 2,048 items, checked before each add.
                if (result.Count >= 2_048) throw Fault("CONFIG_LIMIT"); result.Add(YamlNode(parser, depth + 1, ref budget));
            }
            parser.Consume<SequenceEnd>(); return result;
        }
        if (parser.TryConsume<MappingStart>(out _))
        {
            var result = new Dictionary<string, object?>(StringComparer.Ordinal); while (!(parser.Current is MappingEnd))
            {
                // A mapping may hold at most 256 keys. Keys must be scalars of 1 to 128
                // characters. A nested key comes back as a list or dictionary, fails the cast and
                // is refused, and the merge key << is refused too.
                if (result.Count >= 256) throw Fault("CONFIG_LIMIT");
                var key = YamlNode(parser, depth + 1, ref budget) as string;
                if (key is null || key.Length is 0 or > 128 || key == "<<") throw Fault("CONFIG_SHAPE");
                // A repeated key refuses the import instead of letting the later value replace the
                // earlier one.
                if (result.ContainsKey(key)) throw Fault("DUPLICATE_FIELD");
                result.Add(key, YamlNode(parser, depth + 1, ref budget));
            }
            parser.Consume<MappingEnd>(); return result;
        }
        // Any other event here, such as a closing event where a node was expected, is a shape
        // error.
        throw Fault("CONFIG_SHAPE");
    }

    /// <summary>
    /// Walks a parsed JSON value once, charging one budget unit per element, so {"a":[1,2]} costs
    /// four: the object, the array and its two numbers. Objects are limited to 256 distinct
    /// property names of 1 to 128 characters, arrays to 2,048 items and strings to 16,384
    /// characters.
    /// </summary>
    private static void ValidateTree(JsonElement value, ref int budget)
    {
        if (--budget < 0) throw Fault("CONFIG_LIMIT");
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // The count is checked before the new name is added, so the 257th property fails.
                if (property.Name.Length is 0 or > 128 || names.Count >= 256) throw Fault("CONFIG_LIMIT");
                // A repeated property name refuses the document.
                if (!names.Add(property.Name)) throw Fault("DUPLICATE_FIELD");
                ValidateTree(property.Value, ref budget);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            if (value.GetArrayLength() > 2_048) throw Fault("CONFIG_LIMIT"); foreach (var item in value.EnumerateArray()) ValidateTree(item, ref budget);
        }
        else if (value.ValueKind == JsonValueKind.String && value.GetString()!.Length > 16_384) throw Fault("CONFIG_LIMIT");
    }

    /// <summary>
    /// Returns the named child only when value is an object and the child has the expected kind;
    /// otherwise it throws CONFIG_SHAPE.
    /// </summary>
    private static JsonElement Required(JsonElement value, string key, JsonValueKind kind)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var child) || child.ValueKind != kind) throw Fault("CONFIG_SHAPE");
        return child;
    }
    /// <summary>
    /// Reads a scalar as text: strings as they are, numbers by raw text so 1.50 stays "1.50", and
    /// booleans as "true" or "false". A missing key or a JSON null returns the fallback when one is
    /// given. Without a fallback, and for objects or arrays, it throws CONFIG_SHAPE.
    /// </summary>
    private static string String(JsonElement value, string key, string? fallback = null)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Fault("CONFIG_SHAPE");
        if (!value.TryGetProperty(key, out var child)) return fallback ?? throw Fault("CONFIG_SHAPE");
        if (child.ValueKind == JsonValueKind.String) return child.GetString()!;
        if (child.ValueKind == JsonValueKind.Number) return child.GetRawText();
        if (child.ValueKind is JsonValueKind.True or JsonValueKind.False) return child.GetBoolean() ? "true" : "false";
        if (child.ValueKind == JsonValueKind.Null && fallback is not null) return fallback;
        throw Fault("CONFIG_SHAPE");
    }
    /// <summary>
    /// Reads a flag leniently: JSON booleans, strings that bool.TryParse accepts such as "True",
    /// and integers, where non-zero is true. Anything else, including "yes" or a missing key,
    /// yields the fallback instead of failing.
    /// </summary>
    private static bool Bool(JsonElement value, string key, bool fallback)
    {
        if (!value.TryGetProperty(key, out var child)) return fallback;
        if (child.ValueKind is JsonValueKind.True or JsonValueKind.False) return child.GetBoolean();
        if (child.ValueKind == JsonValueKind.String && bool.TryParse(child.GetString(), out var boolean)) return boolean;
        if (child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out var integer)) return integer != 0;
        return fallback;
    }
    /// <summary>
    /// A server address for the lines written without UriLine, refused as UriLine refuses a host.
    /// </summary>
    private static string Host(JsonElement value, string key, string? fallback = null)
        => String(value, key, fallback) is var host && UnsafeHost(host) ? throw Fault("CONFIG_SHAPE") : host;
    /// <summary>
    /// A host is refused if it has any control character, or any of /, \, @, ?, # or a space,
    /// characters that would change where the parts of a URI line begin and end.
    /// </summary>
    private static bool UnsafeHost(string host) => host.Any(char.IsControl) || host.IndexOfAny(['/', '\\', '@', '?', '#', ' ']) >= 0;
    private static int Port(JsonElement value) => PortField(value, "port");
    /// <summary>
    /// The port may be a JSON number or a numeric string. Missing, fractional, signed or
    /// out-of-range values all fail with PORT_INVALID, so 443 and "443" pass while 443.0 and "0" do
    /// not.
    /// </summary>
    private static int PortField(JsonElement value, string fieldName)
    {
        if (!value.TryGetProperty(fieldName, out var child)) throw Fault("PORT_INVALID");
        var text = child.ValueKind == JsonValueKind.Number ? child.GetRawText() : child.ValueKind == JsonValueKind.String ? child.GetString()! : "";
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535) throw Fault("PORT_INVALID");
        return port;
    }
    /// <summary>
    /// Flattens a list to comma-joined text, so ["h2","http/1.1"] gives "h2,http/1.1", and a plain
    /// string passes unchanged. A list longer than 16, or one with a non-string item or an item
    /// containing a comma, gives empty, which callers treat as absent.
    /// </summary>
    private static string StringList(JsonElement value, string key)
    {
        if (!value.TryGetProperty(key, out var child)) return "";
        if (child.ValueKind == JsonValueKind.String) return child.GetString()!;
        if (child.ValueKind != JsonValueKind.Array || child.GetArrayLength() > 16 || child.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String || v.GetString()!.Contains(',')))
            return "";
        return string.Join(",", child.EnumerateArray().Select(v => v.GetString()));
    }
    /// <summary>
    /// Copies each present string or numeric field into query under its new name. Empty strings are
    /// skipped, and a key already set is never replaced, so earlier pairs and earlier calls take
    /// precedence.
    /// </summary>
    private static void MapIfPresent(JsonElement value, Dictionary<string, string> query, params (string Source, string Query)[] pairs)
    {
        foreach (var pair in pairs)
            if (value.TryGetProperty(pair.Source, out var item) && item.ValueKind is JsonValueKind.String or JsonValueKind.Number && !query.ContainsKey(pair.Query))
            {
                var s = item.ValueKind == JsonValueKind.String ? item.GetString()! : item.GetRawText();
                if (s.Length > 0) query[pair.Query] = s;
            }
    }
    private static string UriLine(string scheme, string credential, string host, int port, Dictionary<string, string> query, string name)
    {
        if (credential.Any(char.IsControl) || UnsafeHost(host) || query.Values.Any(v => v.Any(char.IsControl))) throw Fault("CONFIG_SHAPE");
        if (host.Contains(':') && IPAddress.TryParse(host.Trim('[', ']'), out _)) host = $"[{host.Trim('[', ']')}]";
        var result = $"{scheme}://{Uri.EscapeDataString(credential)}@{host}:{port}?" + string.Join('&', query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))) + "#" + Uri.EscapeDataString(name);
        // A line longer than 16,384 characters refuses the import with LINE_LIMIT.
        if (result.Length > 16_384) throw Fault("LINE_LIMIT");
        return result;
    }
}
