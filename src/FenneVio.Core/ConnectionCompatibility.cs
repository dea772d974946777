/*
 * Checks a parsed Node against what the engines accept and returns issues as a code, a parameter
 * path and a message. Issues is the entry point. For an auto-selection group it only recurses into
 * the candidates. For other nodes it checks protocol support, the service notice, parameter keys
 * and insecure TLS, then rules for each protocol, with VLESS, VMess and Trojan sent through
 * StreamIssues. TryGrpcOptions and TryXhttpOptions validate and also build the settings
 * dictionaries, so building those settings and validating apply the same checks.
 */
using System.Globalization;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>
/// The validator of parsed servers. Its result replaces a node's issues at import, and the compiler
/// and tunnel refuse a node while any blocking issue (see CompatibilityStatus) remains.
/// </summary>
public static class ConnectionCompatibility
{
    /// <summary>
    /// Ordinal comparison makes this case-sensitive: a node whose Protocol is "VLESS" counts as
    /// unsupported.
    /// </summary>
    public static IReadOnlySet<string> SupportedProtocols { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "vless", "vmess", "trojan", "shadowsocks", "hysteria2", "tuic", "anytls", "wireguard", "socks", "http" };
    /// <summary>
    /// Membership is exact and case-sensitive; a missing method parameter is looked up as "" and
    /// fails.
    /// </summary>
    public static IReadOnlySet<string> ShadowsocksMethods { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "aes-128-gcm", "aes-256-gcm", "chacha20-poly1305", "chacha20-ietf-poly1305", "xchacha20-poly1305",
        "xchacha20-ietf-poly1305", "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305"
    };
    /// <summary>Known keys the engines do not use; dropping them does not change the connection.</summary>
    private static readonly HashSet<string> IgnoredOptions = new(StringComparer.Ordinal) { "tfo", "udp", "packetEncoding", "fastOpen" };
    /// <summary>Keys that would change the wire format; a connection without them would not match the server.</summary>
    private static readonly HashSet<string> CriticalKeys = new(StringComparer.Ordinal) { "obfs", "obfs-password", "plugin", "fragment", "mux", "certificate" };

    /// <summary>
    /// Issues come back in the order they were added. allowHyFingerprintFallback changes only which
    /// code a Hysteria2 fingerprint produces.
    /// </summary>
    public static IReadOnlyList<IssueView> Issues(Node node, bool allowHyFingerprintFallback = false)
    {
        var issues = new List<IssueView>();
        // Closes over the issues list, and StreamIssues receives it, so both methods append to the
        // same result.
        void Add(string code, string path, string message) => issues.Add(new(code, path, message));
        if (node.AutoSelection is { } group)
        {
            // A group is as good as its shape and its candidates; candidates run without browser hints.
            try { AutoSelectionCodec.CheckShape(group); }
            catch (ClientFault) { return [new("AUTO_PROFILE_UNSUPPORTED", "auto", "Автовыбор содержит неподдерживаемую структуру.")]; }
            // Each candidate is checked with the fallback on, and only blocking issues are kept.
            // DistinctBy keeps the first issue per code, so two candidates with the same bad key
            // give one entry. The group node's own fields are not checked.
            return [.. group.Candidates.SelectMany(c => Issues(c, true)).Where(CompatibilityStatus.IsBlocking).DistinctBy(i => i.Code)];
        }
        // An unsupported entry or protocol yields this single issue and skips every later check.
        if (node.UnsupportedUri.Length > 0 || !SupportedProtocols.Contains(node.Protocol))
            return [new("PROTOCOL_UNSUPPORTED", "protocol", "Протокол не поддерживается.")];
        // A provider's service entry (expired, device or traffic limit) is shown as its notice.
        if (ServicePlaceholder.Issue(node.Host) is { } notice) issues.Add(notice);
        var p = node.Parameters;
        // Keys are visited in ordinal order, so the issue order does not depend on the
        // dictionary's insertion order.
        foreach (var key in p.Keys.Order(StringComparer.Ordinal))
        {
            // A key the parser does not know is split by CriticalKeys: for example, an unknown
            // "mux" becomes UNKNOWN_CRITICAL_PARAMETER and an unknown "foo" becomes
            // UNKNOWN_PARAMETER_IGNORED.
            if (!SubscriptionParser.IsKnownParameter(node.Protocol, key))
                Add(CriticalKeys.Contains(key) ? "UNKNOWN_CRITICAL_PARAMETER" : "UNKNOWN_PARAMETER_IGNORED", "query." + key, CriticalKeys.Contains(key) ? "Параметр меняет соединение, но не поддерживается." : "Неизвестный параметр не используется.");
            else if (IgnoredOptions.Contains(key) && p[key].Length > 0) Add("UNSUPPORTED_OPTION_IGNORED", "query." + key, "Параметр не используется ядром.");
        }
        // Any of the three insecure spellings set to true triggers this. The code depends on the
        // protocol, and so does the path it names.
        if (IsInsecureTls(node))
        {
            // sing-box would honour the flag, Xray configs are always written with verification on.
            if (node.Protocol is "hysteria2" or "tuic" or "anytls") Add("INSECURE_TLS_ENABLED", "query.insecure", "Отключена проверка сертификата сервера.");
            else Add("INSECURE_TLS_REJECTED", "query.allowInsecure", "Отключение проверки сертификата не поддерживается.");
        }
        // Protocols without a case here, such as anytls and http, get only the generic checks
        // above.
        switch (node.Protocol)
        {
            case "vless" or "vmess" or "trojan": StreamIssues(node, Add); break;
            case "hysteria2":
                // An empty security value is accepted; any other value except "tls" is flagged.
                if (p.GetValueOrDefault("security") is { Length: > 0 } hySecurity && hySecurity != "tls") Add("HY2_SECURITY_INVALID", "query.security", "Hysteria2 работает только с TLS.");
                if (node.Obfs != "" && node.Obfs != "salamander") Add("OBFS_UNSUPPORTED", "query.obfs", "Поддерживается только Salamander obfuscation.");
                if (node.Obfs == "salamander" && node.ObfsPassword == "") Add("OBFS_PASSWORD_MISSING", "query.obfs-password", "Отсутствует пароль Salamander.");
                if (p.GetValueOrDefault("pinSHA256") is { Length: > 0 }) Add("HY2_OPTION_PENDING", "query.pinSHA256", "Закрепление сертификата Hysteria2 пока не поддерживается.");
                // QUIC has no browser ClientHello; the fallback drops the hint knowingly.
                if (node.Fingerprint != "")
                {
                    // With the fallback the fingerprint becomes an informational code; without it
                    // the unsupported code is used.
                    if (allowHyFingerprintFallback) Add("HY2_BROWSER_FINGERPRINT_NOT_APPLIED", "query.fp", "Информация: Hysteria2 использует стандартный QUIC/TLS без имитации браузера.");
                    else Add("HY2_BROWSER_FINGERPRINT_UNSUPPORTED", "query.fp", "Hysteria2 не поддерживает имитацию браузера (fp).");
                }
                break;
            case "tuic":
                // The credential must parse as a GUID and the password parameter must be
                // non-empty; either failure gives the same single issue.
                if (!Guid.TryParse(node.Credential, out _) || p.GetValueOrDefault("password", "") == "") Add("TUIC_FIELDS_INVALID", "credential", "TUIC требует UUID и пароль.");
                break;
            case "wireguard":
                // The private key (Credential) and the peer publickey are required. A presharedkey
                // is optional but must be valid when it is non-empty. Because && binds tighter
                // than ||, the psk test applies only to that last clause.
                if (!ValidWireGuardKey(node.Credential) || !ValidWireGuardKey(p.GetValueOrDefault("publickey", "")) || p.GetValueOrDefault("presharedkey") is { Length: > 0 } psk && !ValidWireGuardKey(psk))
                    Add("WIREGUARD_KEY_INVALID", "credential", "Некорректные ключи WireGuard.");
                break;
            case "shadowsocks":
                if (!ShadowsocksMethods.Contains(p.GetValueOrDefault("method", ""))) Add("SHADOWSOCKS_METHOD_INVALID", "query.method", "Метод шифрования Shadowsocks не поддерживается.");
                // A plugin is reported here as well as in the key loop when the parser does not
                // know the key.
                if (p.GetValueOrDefault("plugin") is { Length: > 0 }) Add("UNKNOWN_CRITICAL_PARAMETER", "query.plugin", "Плагины Shadowsocks не поддерживаются.");
                break;
            case "socks":
                // An empty security value or "none" is accepted; anything else is flagged.
                if (p.GetValueOrDefault("security") is { Length: > 0 } socksSecurity && socksSecurity != "none") Add("SECURITY_UNSUPPORTED", "query.security", "SOCKS поддерживается только без TLS.");
                break;
        }
        return issues;
    }

    /// <summary>
    /// Shared stream checks for VLESS, VMess and Trojan: security mode, transport and its options,
    /// header type, REALITY fields, flow and VLESS encryption. Every finding goes through the add
    /// delegate from Issues.
    /// </summary>
    private static void StreamIssues(Node node, Action<string, string, string> add)
    {
        var p = node.Parameters;
        if (node.Security is not ("tls" or "reality" or "none")) add("SECURITY_UNSUPPORTED", "query.security", "Режим безопасности не поддерживается.");
        if (node.Transport == "xhttp")
        {
            // Every XHTTP node gets this informational notice, whether or not its options are
            // valid.
            add("XHTTP_CORE_PENDING", "query.type", "Информация: XHTTP проходит проверку Xray.");
            // ReadExtra fills a throwaway dictionary here; only its verdict and the ignored-field
            // flag are used.
            if (!XhttpMode(node.Mode) || !ReadExtra(node, new(StringComparer.Ordinal), out var ignored)) add("XHTTP_OPTIONS_INVALID", "query.extra", "Некорректные параметры XHTTP.");
            else
            {
                if (node.Mode is not ("" or "auto" or "packet-up")) add("XHTTP_MODE_UNVERIFIED", "query.mode", "Информация: режим XHTTP не проверен.");
                if (p.ContainsKey("extra")) add("XHTTP_EXTRA_UNVERIFIED", "query.extra", "Информация: дополнительные параметры XHTTP не проверены.");
                if (ignored) add("EXTRA_FIELD_IGNORED", "query.extra", "Информация: неизвестные поля extra не используются.");
            }
        }
        else if (node.Transport is not ("tcp" or "ws" or "grpc" or "httpupgrade" or "kcp")) add("TRANSPORT_UNSUPPORTED", "query.type", "Транспорт не поддерживается ядром Xray.");
        else if (p.ContainsKey("extra")) add("UNSUPPORTED_OPTION_IGNORED", "query.extra", "Параметр extra используется только с XHTTP.");
        // gRPC options are validated with the same routine that builds them, and the options it
        // returns are discarded.
        if (node.Transport == "grpc" && !TryGrpcOptions(node, out _)) add("GRPC_OPTIONS_INVALID", "query.serviceName", "Некорректные параметры gRPC.");
        var header = p.GetValueOrDefault("headerType", "");
        // An empty header type or "none" is always accepted. "http" is accepted only on tcp, in
        // any case, and the listed kinds only on kcp. For example, headerType=http on ws is
        // flagged.
        if (header is not ("" or "none") && !(node.Transport == "tcp" && header.Equals("http", StringComparison.OrdinalIgnoreCase)) &&
            !(node.Transport == "kcp" && header is "srtp" or "utp" or "wechat-video" or "dtls" or "wireguard" or "dns"))
            add("HEADER_TYPE_UNSUPPORTED", "query.headerType", "Тип заголовка не поддерживается для этого транспорта.");
        if (node.Security == "reality")
        {
            if (node.Transport is not ("tcp" or "grpc" or "xhttp")) add("SECURITY_UNSUPPORTED", "query.security", "REALITY работает только с TCP, gRPC и XHTTP.");
            // REALITY needs an SNI, a public key that passes SubscriptionParser.ValidKey, and a
            // short ID that matches its pattern; any one failing gives one issue.
            if (node.ServerName == "" || !SubscriptionParser.ValidKey(node.RealityPublicKey) || !SubscriptionParser.ShortId().IsMatch(node.ShortId))
                add("REALITY_FIELDS_INVALID", "security.reality", "Проверьте SNI, public key и short ID у поставщика.");
            if (node.Alpn != "") add("ALPN_IGNORED_ON_REALITY", "query.alpn", "Информация: ALPN не используется с REALITY.");
            // The post-quantum key exchange flag has no place in the engine config, so the handshake would differ.
            if (IsTrue(p.GetValueOrDefault("support-x25519mlkem768"))) add("REALITY_PQ_UNSUPPORTED", "query.support-x25519mlkem768", "Постквантовый обмен ключами REALITY не поддерживается.");
        }
        // Vision needs VLESS directly over TCP with TLS or REALITY; the compiler would drop it elsewhere.
        if (node.Flow != "" && (node.Protocol != "vless" || node.Flow is not ("xtls-rprx-vision" or "xtls-rprx-vision-udp443") || node.Transport != "tcp" || node.Security == "none"))
            add("FLOW_COMBINATION", "query.flow", "Flow не сочетается с этим протоколом, транспортом или защитой.");
        // Only a non-empty value other than "none" raises this notice.
        if (node.Protocol == "vless" && p.GetValueOrDefault("encryption") is { Length: > 0 } encryption && encryption != "none")
            add("VLESS_ENCRYPTION_UNVERIFIED", "query.encryption", "Информация: шифрование VLESS не проверено.");
    }

    /// <summary>
    /// Any one of the three spellings counts, so "insecure=1" alone is enough.
    /// </summary>
    public static bool IsInsecureTls(Node node) =>
        IsTrue(node.Parameters.GetValueOrDefault("allowInsecure")) || IsTrue(node.Parameters.GetValueOrDefault("insecure")) || IsTrue(node.Parameters.GetValueOrDefault("allow_insecure"));

    /// <summary>
    /// Trims and lower-cases the value, then accepts only "1" or "true"; null, "yes" and "on" are
    /// false.
    /// </summary>
    public static bool IsTrue(string? value) => value?.Trim().ToLowerInvariant() is "1" or "true";

    public static bool ValidWireGuardKey(string key) => SubscriptionParser.ValidKey(key);

    /// <summary>
    /// An empty mode is allowed; TryXhttpOptions writes it out as "auto".
    /// </summary>
    public static bool XhttpMode(string mode) => mode is "" or "auto" or "packet-up" or "stream-up" or "stream-one";

    /// <summary>
    /// Returns false as soon as any value is invalid. options always holds at least serviceName,
    /// even on failure.
    /// </summary>
    public static bool TryGrpcOptions(Node node, out Dictionary<string, object?> options)
    {
        var p = node.Parameters;
        var service = p.GetValueOrDefault("serviceName", "");
        options = new(StringComparer.Ordinal) { ["serviceName"] = service };
        // The service name may have at most 1024 characters, and the mode must be empty, "gun" or
        // "multi".
        if (service.Length > 1024 || node.Mode is not ("" or "gun" or "multi")) return false;
        if (p.GetValueOrDefault("authority") is { Length: > 0 } authority)
        {
            // An authority containing '/', a space or '@', or longer than 255 characters, rejects
            // the node.
            if (authority.Length > 255 || authority.Any(c => c is '/' or ' ' or '@')) return false;
            options["authority"] = authority;
        }
        // Multi mode comes from either the multiMode flag or mode=multi.
        if (IsTrue(p.GetValueOrDefault("multiMode")) || node.Mode == "multi") options["multiMode"] = true;
        foreach (var (key, max) in new[] { ("idle_timeout", 86_400), ("health_check_timeout", 3_600), ("initial_windows_size", int.MaxValue) })
        {
            if (p.GetValueOrDefault(key) is not { Length: > 0 } text) continue;
            // NumberStyles.None accepts digits only, with no sign or spaces. Overflow also fails
            // parsing. For example, idle_timeout=90000 exceeds 86400 and rejects the options.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value > max) return false;
            options[key] = value;
        }
        if (IsTrue(p.GetValueOrDefault("permit_without_stream"))) options["permit_without_stream"] = true;
        return true;
    }

    /// <summary>The xhttpSettings object: host, path, mode and the accepted fields of "extra".</summary>
    public static bool TryXhttpOptions(Node node, out Dictionary<string, object?> options)
    {
        // The path defaults to "/" and the mode to "auto"; host is written only when it is
        // non-empty.
        options = new(StringComparer.Ordinal) { ["path"] = node.Path.Length == 0 ? "/" : node.Path, ["mode"] = node.Mode.Length == 0 ? "auto" : node.Mode };
        if (node.HttpHost != "") options["host"] = node.HttpHost;
        return ReadExtra(node, options, out _);
    }

    private static bool ReadExtra(Node node, Dictionary<string, object?> result, out bool ignoredUnknown)
    {
        ignoredUnknown = false;
        // An absent or empty extra is valid and adds nothing.
        if (!node.Parameters.TryGetValue("extra", out var extra) || extra.Length == 0) return true;
        // Length is capped before parsing, so oversized input is never parsed.
        if (extra.Length > 8192) return false;
        try
        {
            // Nesting deeper than 8 levels throws JsonException, which the catch turns into false.
            using var document = JsonDocument.Parse(extra, new JsonDocumentOptions { MaxDepth = 8 });
            // The node's mode and the target dictionary go to XhttpOptions.Read, and its verdict
            // is returned as is.
            return XhttpOptions.Read(document.RootElement, node.Mode, result, out ignoredUnknown);
        }
        catch (JsonException) { return false; }
    }
}
