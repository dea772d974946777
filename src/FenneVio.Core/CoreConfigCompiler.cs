/*
 * Compiles one Node into a single proxy outbound JSON payload for one of two cores: sing-box for
 * hysteria2, tuic and anytls, and xray for the other protocols. CompileStatic is the entry point.
 * It hands auto-selection nodes to AutoSelectionCodec and rejects nodes that are unsupported or
 * have blocking compatibility issues. It then checks port, host, credential and ALPN, and
 * dispatches on protocol to a private builder. Each builder adds optional keys only when their
 * parameters parse and fall in range, then serializes with System.Text.Json into a
 * CompiledOutbound carrying the core name and its version constant. Bad required input throws
 * ClientFault; most bad optional parameters are dropped instead.
 */
using FenneVio.Contracts;
using System.Globalization;
using System.Text.Json;

namespace FenneVio.Core;

public static class CoreConfigCompiler
{
    /// <summary>
    /// Version constants stored in every CompiledOutbound built by the protocol builders here,
    /// paired with the matching core name.
    /// </summary>
    public const string XrayVersion = "v26.9.30";
    public const string SingBoxVersion = "v1.14.1";

    /// <summary>
    /// The auto branch runs before any validation, so auto nodes skip the port, host and ALPN
    /// checks below. The fallback flag only affects which compatibility issues
    /// ConnectionCompatibility reports.
    /// </summary>
    public static CompiledOutbound CompileStatic(Node node, bool allowHyFingerprintFallback = false)
    {
        if (node.Protocol == "auto" && node.AutoSelection is not null) return AutoSelectionCodec.Compile(node);
        // Blocking issues with the code RESERVED_ENDPOINT are ignored here, so such a node still
        // compiles; any other blocking issue stops compilation.
        if (node.UnsupportedUri.Length > 0 ||
            !ConnectionCompatibility.SupportedProtocols.Contains(node.Protocol) ||
            ConnectionCompatibility.Issues(node, allowHyFingerprintFallback).Any(issue => issue.Code != "RESERVED_ENDPOINT" && CompatibilityStatus.IsBlocking(issue)))
            throw new ClientFault("CORE_COMPILE_UNSUPPORTED", "Узел содержит неподдерживаемые или некорректные параметры.");
        // Port 0 or 65536 throws; the builders then emit the port as is.
        if (node.Port is < 1 or > 65535) throw Invalid();
        if (node.Host == "" || node.Host.Any(char.IsControl) || node.Credential.Any(char.IsControl)) throw Invalid();
        // Only socks and http may have an empty credential, because their builders send it only as
        // a password alongside a non-empty user parameter.
        if (node.Protocol is not ("socks" or "http") && node.Credential == "") throw Invalid();
        // For example, "h2, http/1.1" becomes ["h2", "http/1.1"]; an empty Alpn gives an empty
        // array, which every builder treats as "omit alpn".
        var alpn = node.Alpn == "" ? [] : node.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An entry longer than 255 characters, or one containing control characters, rejects the
        // whole node instead of being dropped.
        if (alpn.Any(value => value.Length == 0 || value.Length > 255 || value.Any(char.IsControl))) throw Invalid();
        // Computed once; the sing-box builders write it into tls.insecure.
        var insecure = ConnectionCompatibility.IsInsecureTls(node);
        // The protocol set was already filtered above, so the default arm only guards against a
        // protocol that is supported but has no builder.
        return node.Protocol switch
        {
            "hysteria2" => CompileHysteria2(node, alpn, insecure),
            "tuic" => CompileTuic(node, alpn, insecure),
            "anytls" => CompileAnyTls(node, alpn, insecure),
            "shadowsocks" => CompileShadowsocks(node),
            "wireguard" => CompileWireGuard(node),
            "vless" or "vmess" or "trojan" => CompileStreamProtocol(node, alpn, insecure),
            "http" => CompileHttp(node, alpn, insecure),
            "socks" => CompileSocks(node),
            _ => throw Invalid()
        };
    }

    private static CompiledOutbound CompileHysteria2(Node node, string[] alpn, bool insecure)
    {
        // Hysteria2 only runs over QUIC with TLS, so any other transport or security value means
        // the node was parsed inconsistently.
        if (node.Transport != "quic" || node.Security != "tls") throw Invalid();
        var tls = new Dictionary<string, object?> { ["enabled"] = true, ["insecure"] = insecure };
        if (node.ServerName != "") tls["server_name"] = node.ServerName;
        if (alpn.Length > 0) tls["alpn"] = alpn;
        var outbound = new Dictionary<string, object?>
        {
            ["type"] = "hysteria2",
            ["tag"] = "seltenia-proxy",
            ["server"] = node.Host,
            ["server_port"] = node.Port,
            ["password"] = node.Credential,
            ["tls"] = tls
        };
        // Obfs "salamander" needs a non-empty password. Salamander with an empty password, or any
        // other non-empty obfs name, reaches the else branch and throws.
        if (node.Obfs == "salamander" && node.ObfsPassword != "")
            outbound["obfs"] = new { type = "salamander", password = node.ObfsPassword };
        else if (node.Obfs != "")
            throw Invalid();
        // Bandwidth hints are optional; an unparsable or out-of-range value is simply left out
        // instead of failing the node.
        if (TryParseMbps(node.Parameters.GetValueOrDefault("upmbps"), out var up)) outbound["up_mbps"] = up;
        if (TryParseMbps(node.Parameters.GetValueOrDefault("downmbps"), out var down)) outbound["down_mbps"] = down;
        // Port hopping replaces the single port. For example, mport "20000-20010,443" removes
        // server_port and sets server_ports to ["20000:20010", "443:443"].
        if (TryParsePortRanges(node.Parameters.GetValueOrDefault("mport"), out var ranges))
        {
            outbound.Remove("server_port");
            outbound["server_ports"] = ranges;
            var interval = node.Parameters.GetValueOrDefault("hop_interval");
            // hop_interval is only read when hopping is active, and it is dropped if it is not a
            // duration such as "30s".
            if (interval is { Length: > 0 } && ValidDuration(interval)) outbound["hop_interval"] = interval;
        }
        return new("sing-box", SingBoxVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileTuic(Node node, string[] alpn, bool insecure)
    {
        // Same TLS block as the other sing-box builders, with an extra disable_sni flag read from
        // the parameters.
        var tls = new Dictionary<string, object?> { ["enabled"] = true, ["insecure"] = insecure };
        if (node.ServerName != "") tls["server_name"] = node.ServerName;
        if (alpn.Length > 0) tls["alpn"] = alpn;
        if (ConnectionCompatibility.IsTrue(node.Parameters.GetValueOrDefault("disable_sni"))) tls["disable_sni"] = true;
        var outbound = new Dictionary<string, object?>
        {
            ["type"] = "tuic",
            ["tag"] = "seltenia-proxy",
            ["server"] = node.Host,
            ["server_port"] = node.Port,
            ["uuid"] = node.Credential,
            ["password"] = node.Parameters.GetValueOrDefault("password", ""),
            ["tls"] = tls
        };
        // Matching is case-insensitive: "BBR" is emitted as "bbr", while an unknown algorithm is
        // omitted so the core default applies.
        var congestion = node.Parameters.GetValueOrDefault("congestion_control", "").ToLowerInvariant();
        if (congestion is "bbr" or "cubic" or "new_reno") outbound["congestion_control"] = congestion;
        // udp_over_stream and udp_relay_mode are mutually exclusive: when udp_over_stream is true,
        // any relay mode is ignored.
        var udpOverStream = ConnectionCompatibility.IsTrue(node.Parameters.GetValueOrDefault("udp_over_stream"));
        var relay = node.Parameters.GetValueOrDefault("udp_relay_mode", "").ToLowerInvariant();
        if (udpOverStream) outbound["udp_over_stream"] = true;
        else if (relay is "native" or "quic") outbound["udp_relay_mode"] = relay;
        if (ConnectionCompatibility.IsTrue(node.Parameters.GetValueOrDefault("zero_rtt_handshake"))) outbound["zero_rtt_handshake"] = true;
        var heartbeat = node.Parameters.GetValueOrDefault("heartbeat");
        // The heartbeat is kept only if ValidDuration accepts it, for example "10s"; otherwise the
        // key is absent.
        if (heartbeat is { Length: > 0 } && ValidDuration(heartbeat)) outbound["heartbeat"] = heartbeat;
        return new("sing-box", SingBoxVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileAnyTls(Node node, string[] alpn, bool insecure)
    {
        var tls = new Dictionary<string, object?> { ["enabled"] = true, ["insecure"] = insecure };
        if (node.ServerName != "") tls["server_name"] = node.ServerName;
        if (alpn.Length > 0) tls["alpn"] = alpn;
        var outbound = new Dictionary<string, object?>
        {
            ["type"] = "anytls",
            ["tag"] = "seltenia-proxy",
            ["server"] = node.Host,
            ["server_port"] = node.Port,
            ["password"] = node.Credential,
            ["tls"] = tls
        };
        // Both idle-session timings are optional and are checked with ValidDuration, so "30s"
        // passes and "30 s" is dropped.
        var interval = node.Parameters.GetValueOrDefault("idle_session_check_interval");
        if (interval is { Length: > 0 } && ValidDuration(interval)) outbound["idle_session_check_interval"] = interval;
        var timeout = node.Parameters.GetValueOrDefault("idle_session_timeout");
        if (timeout is { Length: > 0 } && ValidDuration(timeout)) outbound["idle_session_timeout"] = timeout;
        var minimum = node.Parameters.GetValueOrDefault("min_idle_session");
        // NumberStyles.None rejects signs and whitespace, so "-1" and " 5" are dropped, as is 2000
        // for being above 1024.
        if (minimum is { Length: > 0 } && int.TryParse(minimum, NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count is >= 0 and <= 1024)
            outbound["min_idle_session"] = count;
        return new("sing-box", SingBoxVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileShadowsocks(Node node)
    {
        // A missing method becomes an empty string and must still be in the allowed cipher set,
        // otherwise the node is rejected.
        var method = node.Parameters.GetValueOrDefault("method", "");
        if (!ConnectionCompatibility.ShadowsocksMethods.Contains(method)) throw Invalid();
        var settings = new { address = node.Host, port = node.Port, method, password = node.Credential };
        var outbound = new { tag = "seltenia-proxy", protocol = "shadowsocks", settings };
        return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileWireGuard(Node node)
    {
        // The credential is the local private key (sent as secretKey), and publickey is the peer's
        // key; both must be valid WireGuard keys.
        var peerPublicKey = node.Parameters.GetValueOrDefault("publickey", "");
        if (!ConnectionCompatibility.ValidWireGuardKey(node.Credential) || !ConnectionCompatibility.ValidWireGuardKey(peerPublicKey))
            throw Invalid();
        var peer = new Dictionary<string, object?>
        {
            ["publicKey"] = peerPublicKey,
            ["endpoint"] = (node.Host.Contains(':') ? $"[{node.Host}]" : node.Host) + ":" + node.Port.ToString(CultureInfo.InvariantCulture)
        };
        // An invalid preshared key rejects the node, unlike keepalive, mtu and reserved, which are
        // silently dropped when invalid.
        if (node.Parameters.GetValueOrDefault("presharedkey") is { Length: > 0 } preShared)
        {
            if (!ConnectionCompatibility.ValidWireGuardKey(preShared)) throw Invalid();
            peer["preSharedKey"] = preShared;
        }
        // Keepalive is in seconds and must be 1 to 3600; "0" or "25s" leaves it unset.
        if (node.Parameters.GetValueOrDefault("keepalive") is { Length: > 0 } keepAlive
            && int.TryParse(keepAlive, NumberStyles.None, CultureInfo.InvariantCulture, out var interval)
            && interval is > 0 and <= 3600)
            peer["keepAlive"] = interval;
        var addresses = node.Parameters.GetValueOrDefault("address", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no address parameter, the interface falls back to the single fixed address so that
        // xray still receives a non-empty list.
        if (addresses.Length == 0) addresses = ["10.0.0.2/32"];
        var settings = new Dictionary<string, object?>
        {
            ["secretKey"] = node.Credential,
            ["address"] = addresses,
            ["peers"] = new[] { peer },
            ["noKernelTun"] = true
        };
        // MTU values outside 576..9000 are omitted instead of clamped.
        if (node.Parameters.GetValueOrDefault("mtu") is { Length: > 0 } mtu
            && int.TryParse(mtu, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is >= 576 and <= 9000)
            settings["mtu"] = value;
        // Reserved bytes accept either "1,2,3" or base64 of exactly three bytes; see
        // TryParseReserved.
        if (node.Parameters.GetValueOrDefault("reserved") is { Length: > 0 } reserved
            && TryParseReserved(reserved, out var bytes))
            settings["reserved"] = bytes;
        var outbound = new { tag = "seltenia-proxy", protocol = "wireguard", settings };
        return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileSocks(Node node)
    {
        // Authentication is sent only when a user is present; otherwise the credential, which may
        // be empty, is not emitted at all.
        var user = node.Parameters.GetValueOrDefault("user", "");
        var settings = new Dictionary<string, object?> { ["address"] = node.Host, ["port"] = node.Port };
        if (user.Length > 0) { settings["user"] = user; settings["pass"] = node.Credential; }
        var outbound = new { tag = "seltenia-proxy", protocol = "socks", settings };
        return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileHttp(Node node, string[] alpn, bool insecure)
    {
        var user = node.Parameters.GetValueOrDefault("user", "");
        var settings = new Dictionary<string, object?> { ["address"] = node.Host, ["port"] = node.Port };
        if (user.Length > 0) { settings["user"] = user; settings["pass"] = node.Credential; }
        var outbound = new Dictionary<string, object?> { ["tag"] = "seltenia-proxy", ["protocol"] = "http", ["settings"] = settings };
        // Only security "tls" adds stream settings; any other value yields a plain HTTP proxy
        // outbound.
        if (node.Security == "tls")
        {
            // Certificate checks stay on; pinning and name verification are added only when pcs or
            // vcn are given.
            var tls = new Dictionary<string, object?> { ["allowInsecure"] = false };
            if (node.ServerName != "") tls["serverName"] = node.ServerName;
            if (alpn.Length > 0) tls["alpn"] = alpn;
            if (node.Parameters.GetValueOrDefault("pcs") is { Length: > 0 } pcs) tls["pinnedPeerCertSha256"] = pcs;
            if (node.Parameters.GetValueOrDefault("vcn") is { Length: > 0 } vcn) tls["verifyPeerCertByName"] = vcn;
            outbound["streamSettings"] = new Dictionary<string, object?> { ["network"] = "tcp", ["security"] = "tls", ["tlsSettings"] = tls };
        }
        return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(outbound));
    }

    private static CompiledOutbound CompileStreamProtocol(Node node, string[] alpn, bool insecure)
    {
        // Security is limited to the three values handled below; "none" adds neither tlsSettings
        // nor realitySettings.
        if (node.Security is not ("tls" or "reality" or "none")) throw Invalid();
        // "raw" is mapped to xray's "tcp" network name, so the tcp case below also covers raw
        // nodes.
        var network = node.Transport == "raw" ? "tcp" : node.Transport;
        var stream = new Dictionary<string, object?> { ["network"] = network, ["security"] = node.Security };
        if (node.Security == "tls")
        {
            var tls = new Dictionary<string, object?> { ["allowInsecure"] = false };
            if (node.ServerName != "") tls["serverName"] = node.ServerName;
            if (node.Fingerprint != "") tls["fingerprint"] = node.Fingerprint;
            if (alpn.Length > 0) tls["alpn"] = alpn;
            if (node.Parameters.GetValueOrDefault("ech") is { Length: > 0 } ech) tls["echConfigList"] = ech;
            if (node.Parameters.GetValueOrDefault("pcs") is { Length: > 0 } pcs) tls["pinnedPeerCertSha256"] = pcs;
            if (node.Parameters.GetValueOrDefault("vcn") is { Length: > 0 } vcn) tls["verifyPeerCertByName"] = vcn;
            stream["tlsSettings"] = tls;
        }
        else if (node.Security == "reality")
        {
            // REALITY cannot work without a server name and public key; an empty shortId is
            // allowed and passed through.
            if (node.ServerName == "" || node.RealityPublicKey == "") throw Invalid();
            var reality = new Dictionary<string, object?>
            {
                ["serverName"] = node.ServerName,
                ["publicKey"] = node.RealityPublicKey,
                ["shortId"] = node.ShortId
            };
            if (node.Fingerprint != "") reality["fingerprint"] = node.Fingerprint;
            // TryGetValue means spiderX is included even when empty, unlike pqv, which needs a
            // non-empty value.
            if (node.Parameters.TryGetValue("spx", out var spiderX)) reality["spiderX"] = spiderX;
            if (node.Parameters.GetValueOrDefault("pqv") is { Length: > 0 } pqv) reality["mldsa65Verify"] = pqv;
            stream["realitySettings"] = reality;
        }
        switch (network)
        {
            case "tcp":
                // Only an explicit "http" header type, in any letter case, adds tcpSettings; the
                // default "none" leaves plain TCP.
                if (node.Parameters.GetValueOrDefault("headerType", "none").Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    var headers = new Dictionary<string, object?>();
                    // Comma-separated hosts become a list: "a.example, b.example" gives
                    // ["a.example", "b.example"].
                    if (!string.IsNullOrEmpty(node.HttpHost)) headers["Host"] = node.HttpHost.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // An empty path defaults to ["/"]; otherwise each comma-separated path becomes
                    // a separate entry.
                    var request = new Dictionary<string, object?> { ["path"] = string.IsNullOrEmpty(node.Path) ? new[] { "/" } : node.Path.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };
                    if (headers.Count > 0) request["headers"] = headers;
                    stream["tcpSettings"] = new { header = new { type = "http", request } };
                }
                break;
            case "ws":
                // ws and httpupgrade pass host and path through unchanged, including empty
                // strings.
                stream["wsSettings"] = new { host = node.HttpHost, path = node.Path };
                break;
            case "httpupgrade":
                stream["httpupgradeSettings"] = new { host = node.HttpHost, path = node.Path };
                break;
            case "grpc":
                // gRPC and xhttp options are built by ConnectionCompatibility; if building fails,
                // the whole node is rejected.
                if (!ConnectionCompatibility.TryGrpcOptions(node, out var grpc)) throw Invalid();
                stream["grpcSettings"] = grpc;
                break;
            case "xhttp":
                if (!ConnectionCompatibility.XhttpMode(node.Mode) || !ConnectionCompatibility.TryXhttpOptions(node, out var xhttp))
                    throw Invalid();
                stream["xhttpSettings"] = xhttp;
                break;
            case "kcp":
                var kcp = new Dictionary<string, object?>();
                // An absent headerType becomes "none", but an explicitly empty value leaves header
                // out of kcpSettings.
                var kcpHeader = node.Parameters.GetValueOrDefault("headerType", "none");
                if (kcpHeader.Length > 0) kcp["header"] = new { type = kcpHeader };
                if (node.Parameters.GetValueOrDefault("seed") is { Length: > 0 } seed) kcp["seed"] = seed;
                stream["kcpSettings"] = kcp;
                break;
            default:
                // Any transport not listed above is rejected, so every successful result has a
                // known network.
                throw Invalid();
        }
        if (node.Protocol == "vless")
        {
            // Flow is kept only on tcp and only for the two vision values; for example, a ws node
            // with "xtls-rprx-vision" is sent with an empty flow.
            var flow = network == "tcp" && node.Flow is "xtls-rprx-vision" or "xtls-rprx-vision-udp443" ? node.Flow : "";
            var encryption = node.Parameters.GetValueOrDefault("encryption", "none");
            // A missing or empty encryption parameter both become "none".
            if (string.IsNullOrEmpty(encryption)) encryption = "none";
            var settings = new { address = node.Host, port = node.Port, id = node.Credential, encryption, flow };
            return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(new { tag = "seltenia-proxy", protocol = "vless", settings, streamSettings = stream }));
        }
        if (node.Protocol == "vmess")
        {
            // A missing or empty scy both become "auto" for VMess user security.
            var security = node.Parameters.GetValueOrDefault("scy", "auto");
            if (string.IsNullOrEmpty(security)) security = "auto";
            var settings = new { address = node.Host, port = node.Port, id = node.Credential, security };
            return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(new { tag = "seltenia-proxy", protocol = "vmess", settings, streamSettings = stream }));
        }
        // Dispatch in CompileStatic sends only vless, vmess and trojan here, so reaching this line
        // means trojan.
        var trojan = new { address = node.Host, port = node.Port, password = node.Credential };
        return new("xray", XrayVersion, JsonSerializer.SerializeToUtf8Bytes(new { tag = "seltenia-proxy", protocol = "trojan", settings = trojan, streamSettings = stream }));
    }

    /// <summary>
    /// Takes the first space-separated token and strips a case-insensitive "mbps" suffix: "100
    /// mbps" and "100Mbps" both give 100, while "0" and "100001" fail.
    /// </summary>
    private static bool TryParseMbps(string? raw, out int mbps)
    {
        mbps = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var digits = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (digits.EndsWith("mbps", StringComparison.OrdinalIgnoreCase)) digits = digits[..^4];
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out mbps) && mbps is > 0 and <= 100000;
    }

    /// <summary>
    /// Each item may be "a-b", "a:b" or a single port, normalized to "start:end"; for example,
    /// "443,5000-5010" gives ["443:443", "5000:5010"].
    /// </summary>
    private static bool TryParsePortRanges(string? raw, out string[] ranges)
    {
        ranges = [];
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var values = new List<string>();
        foreach (var item in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = item.Split(new[] { '-', ':' }, 2);
            if (!int.TryParse(pieces[0], NumberStyles.None, CultureInfo.InvariantCulture, out var start) ||
                start is < 1 or > 65535)
                return false;
            var end = start;
            // A reversed range such as "5010-5000", or a bad end value, fails the whole list
            // instead of skipping the item.
            if (pieces.Length == 2 && (!int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out end) || end < start || end > 65535))
                return false;
            values.Add(start.ToString(CultureInfo.InvariantCulture) + ":" + end.ToString(CultureInfo.InvariantCulture));
            // The count is checked after adding, so up to 32 ranges pass and a 33rd fails the
            // whole list.
            if (values.Count > 32) return false;
        }
        if (values.Count == 0) return false;
        ranges = [.. values];
        return true;
    }

    /// <summary>
    /// Accepts three decimal values from 0 to 255 or base64 that decodes to exactly three bytes,
    /// returning them as ints. For example, "1,2,3" gives [1, 2, 3].
    /// </summary>
    private static bool TryParseReserved(string raw, out int[] reserved)
    {
        reserved = [];
        var decimalParts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (decimalParts.Length == 3)
        {
            var values = new int[3];
            for (var index = 0; index < 3; index++)
                if (!int.TryParse(decimalParts[index], NumberStyles.None, CultureInfo.InvariantCulture, out values[index]) ||
                    values[index] is < 0 or > 255)
                    return false;
            reserved = values;
            return true;
        }
        // Input without exactly three comma parts falls through to base64; text such as "1,2" is
        // not valid base64 and ends in the FormatException branch.
        try
        {
            var bytes = Convert.FromBase64String(raw);
            if (bytes.Length != 3) return false;
            reserved = [bytes[0], bytes[1], bytes[2]];
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only length (2 to 16) and the character set (ASCII digits plus h, m and s) are checked, so
    /// "30s" and "1h30m" pass.
    /// </summary>
    private static bool ValidDuration(string value)
    {
        if (value.Length is < 2 or > 16) return false;
        return value.All(c => char.IsAsciiDigit(c) || c is 'h' or 'm' or 's');
    }

    /// <summary>
    /// Shares the fault code used in CompileStatic, so callers see one code for every compile
    /// rejection, whatever the message.
    /// </summary>
    private static ClientFault Invalid()
        => new("CORE_COMPILE_UNSUPPORTED", "Комбинация параметров не поддерживается ядром.");
}
