/*
 * Builds a diagnostic report from a catalog view by reducing every free-form string to a fixed
 * vocabulary. Values on a hard-coded list pass through unchanged; anything else collapses to a
 * placeholder such as "UNCLASSIFIED_ERROR", "unknown", "unrecognized", "other" or null, and
 * numbers are clamped to set ranges. Create is the main entry point: it maps each source and its
 * routing, groups nodes into counted structure buckets, and maps the connection, cleanup, version
 * and lifecycle fields. The public helpers can also be called on their own, and SafeEventCode
 * chains several of the code mappers. The only shared state is two read-only static sets, so no
 * call order is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FenneVio.Contracts;

/// <summary>
/// Each member returns either the input unchanged or a fixed placeholder, so a caller can tell a
/// listed value from an unlisted one but never sees the unlisted text.
/// </summary>
public static class SafeDiagnosticReport
{
    /// <summary>
    /// Issue codes allowed in node issue lists, matched case-sensitively; SafeIssue uses this set,
    /// and SafeSourceError falls back to it.
    /// </summary>
    private static readonly HashSet<string> IssueCodes = new(new[]
    {
        "UNKNOWN_CRITICAL_PARAMETER", "UNKNOWN_PARAMETER_IGNORED", "EXTRA_FIELD_IGNORED", "UNSUPPORTED_OPTION_IGNORED",
        "INSECURE_TLS_ENABLED", "ALPN_IGNORED_ON_REALITY", "XHTTP_MODE_UNVERIFIED", "XHTTP_EXTRA_UNVERIFIED",
        "XHTTP_OPTIONS_INVALID", "XHTTP_CORE_PENDING", "GRPC_OPTIONS_INVALID", "AUTO_PROFILE_UNSUPPORTED",
        "LOCAL_SOURCE_REQUIRED", "LOCAL_ROUTING_UNSUPPORTED", "SUBSCRIPTION_FORMAT_INVALID", "LABEL_REQUIRED",
        "CONFIG_FIELD_UNSUPPORTED", "CONFIG_PARSE", "REALITY_PQ_UNSUPPORTED", "REALITY_FIELDS_INVALID",
        "HY2_SECURITY_INVALID", "HY2_BROWSER_FINGERPRINT_UNSUPPORTED", "HY2_BROWSER_FINGERPRINT_NOT_APPLIED",
        "PROTOCOL_UNSUPPORTED", "INSECURE_TLS_REJECTED", "VLESS_ENCRYPTION_UNVERIFIED", "SECURITY_UNSUPPORTED",
        "TRANSPORT_UNSUPPORTED", "FLOW_COMBINATION", "HEADER_TYPE_UNSUPPORTED", "OBFS_UNSUPPORTED",
        "OBFS_PASSWORD_MISSING", "HY2_OPTION_PENDING", "RESERVED_ENDPOINT", "WIREGUARD_KEY_INVALID",
        "SHADOWSOCKS_METHOD_INVALID", "TUIC_FIELDS_INVALID", "SUBSCRIPTION_EXPIRED_NOTICE", "DEVICE_LIMIT_NOTICE",
        "TRAFFIC_LIMIT_NOTICE"
    }, StringComparer.Ordinal);

    /// <summary>
    /// Network inspection codes accepted by both SafeCleanupCode and SafeConnectionCode, so the
    /// same code passes through either path.
    /// </summary>
    private static readonly HashSet<string> NetworkInspectionCodes = new(new[]
    {
        "NETWORK_NATIVE_PLATFORM", "NETWORK_ROUTE_READ_FAILED", "NETWORK_METRIC_READ_FAILED",
        "NETWORK_NATIVE_TABLE_LIMIT", "NETWORK_NATIVE_TABLE_INVALID", "NETWORK_INTERFACE_CHANGED",
        "NETWORK_INSPECTION_FAILED", "NETWORK_BINDING_READ_FAILED"
    }, StringComparer.Ordinal);

    /// <summary>
    /// Null stays null. Time is copied as is, an operation outside IsImportOperation becomes
    /// "unknown", and the code goes through SafeEventCode.
    /// </summary>
    public static ImportFailureView? SafeImportFailure(ImportFailureView? value) => value is null ? null :
        new ImportFailureView(value.Time, IsImportOperation(value.Operation) ? value.Operation : "unknown",
            SafeEventCode(value.Code));

    /// <summary>The operations that import or change servers; the app records their failures.</summary>
    public static bool IsImportOperation(string? operation) => operation is "preview" or "local-create" or "local-append-preview" or
            "local-remove-node-preview" or "compatibility-preview" or "commit";

    /// <summary>
    /// Listed engine and IPC codes are returned directly. Any other code goes to all four mappers
    /// (connection, source, routing, cleanup), and the first result that is neither null nor
    /// "UNCLASSIFIED_ERROR" wins. For example, "ROUTING_NOT_READY" fails the connection and source
    /// mappers but matches the routing one and is kept. "CONFIG_PARSE" is kept through
    /// SafeSourceError's fallback to the issue codes. If nothing matches, the result is
    /// "UNCLASSIFIED_ERROR".
    /// </summary>
    public static string SafeEventCode(string value) => value is "IPC_TIMEOUT" or "IPC_DISCONNECTED" or
        "IPC_RESPONSE_INVALID" or "ENGINE_INPUT_INVALID" or "ENGINE_EVENT_INVALID" or "ENGINE_LAUNCH_FAILED" or
        "ENGINE_START_TIMEOUT" or "IPC_ACCESS_DENIED" or "JOB_CREATE_FAILED" or "JOB_CONFIG_FAILED" or
        "JOB_ASSIGN_FAILED" or
        "ENGINE_CONFIG_INVALID" or "PROCESS_CREATE_FAILED" or "ENGINE_CONSTRUCTOR_FAILED" or "ENGINE_PIPE_FAILED"
            ? value
            : new[]
            {
                SafeConnectionCode(value), SafeSourceError(value), SafeRoutingError(value), SafeCleanupCode(value)
            }.FirstOrDefault(code => code is not null and not "UNCLASSIFIED_ERROR") ?? "UNCLASSIFIED_ERROR";

    /// <summary>
    /// Only the first 8 entries are looked at, and an entry that fails any check is dropped, not
    /// replaced by a later one. An entry survives only if every field is in range. For example,
    /// ElapsedMs 30001 or SampleBytes 32769 drops it, while a null HttpStatus is allowed. A null
    /// list gives null, and an empty list gives an empty array.
    /// </summary>
    public static IReadOnlyList<SiteCheckView>? SafeSites(IReadOnlyList<SiteCheckView>? sites) => sites?
        .Take(8).Where(s =>
            s.Site is "fast" or "speedtest" or "speedtest_cdn" or "speedtest_asset" &&
            s.Result is "BODY_RECEIVED" or "IPV6_DISABLED" or "REDIRECT" or "HTTP_REACHED" or "SITE_HTTP_STATUS" or
                "TRANSPORT_FAILED" or
                "DNS_FAILED" or "TLS_FAILED" or "HTTP_PROTOCOL_FAILED" or "REQUEST_FAILED" or "TIMEOUT" &&
            (s.HttpStatus is null or >= 100 and <= 599) &&
            s.ElapsedMs is >= 0 and <= 30000 &&
            s.AddressFamily is "auto" or "ipv4" or "ipv6" &&
            s.SampleBytes is >= 0 and <= 32 * 1024).ToArray();

    /// <summary>
    /// Case-sensitive lookup in IssueCodes.
    /// </summary>
    private static string SafeIssue(string code) => IssueCodes.Contains(code) ? code : "UNCLASSIFIED_ERROR";

    /// <summary>
    /// Subscription and parse errors are accepted directly. Anything else falls back to SafeIssue,
    /// so listed issue codes also pass, and all other values become "UNCLASSIFIED_ERROR".
    /// </summary>
    private static string SafeSourceError(string code) => new[]
        {
            "SUBSCRIPTION_URL_INVALID", "PRIVATE_ADDRESS_BLOCKED", "SUBSCRIPTION_TIMEOUT", "SUBSCRIPTION_FETCH_FAILED",
            "SUBSCRIPTION_DNS_FAILED", "SUBSCRIPTION_TLS_FAILED", "SUBSCRIPTION_CONNECT_FAILED",
            "SUBSCRIPTION_RESPONSE_INTERRUPTED", "SUBSCRIPTION_EXPIRED", "BS_TRAFFIC_LIMIT_REACHED",
            "SUBSCRIPTION_SERVICE_BLOCKED", "SUBSCRIPTION_HTTP_FAILED", "REDIRECT_LIMIT", "CROSS_ORIGIN_REDIRECT",
            "BODY_LIMIT", "NO_COMPATIBLE_UPDATE", "INVALID_UTF8", "DUPLICATE_FIELD", "DUPLICATE_PARAMETER",
            "URI_INVALID", "CONFIG_SHAPE", "CONFIG_AMBIGUOUS", "CONFIG_UNSUPPORTED", "MANIFEST_VERSION", "NODE_LIMIT",
            "LINE_LIMIT", "COMPATIBILITY_LIMIT", "YAML_REFERENCE_UNSUPPORTED", "HYSTERIA1_UNSUPPORTED",
            "DEVICE_ID_REQUIRED", "DEVICE_ID_INVALID", "UNEXPECTED_304", "HWID_LIMIT_REACHED"
        }.Contains(code, StringComparer.Ordinal)
            ? code
            : SafeIssue(code);

    /// <summary>
    /// All or nothing: if any label, query key or extra field is off its list, the whole structure
    /// becomes null rather than being partly kept. When every check passes, the same instance is
    /// returned.
    /// </summary>
    private static CompatibilityView? SafeStructure(CompatibilityView? value)
    {
        if (value is null)
            return null;
        // Allowed query key names. The string is split on single spaces, so each concatenated
        // piece must end with a space to keep neighbouring names apart. Both sets are rebuilt on
        // every call.
        var keys = new HashSet<string>(
            ("encryption security type sni host path mode flow pbk sid fp alpn serviceName authority multiMode " +
             "headerType spx extra "
                 + "allowInsecure insecure allow_insecure obfs obfs-password mport upmbps downmbps up down " +
                 "hop_interval pinSHA256 ports peer auth protocol remarks name udp tfo congestion congestion_control " +
                 "udp_relay_mode udp_over_stream zero_rtt_handshake reduce_rtt heartbeat disable_sni fastOpen " +
                 "packetEncoding fragment padding mux plugin ech echConfigList pqv mldsa65Verify pcs " +
                 "pinnedPeerCertSha256 certificate pinSHA256Cert password username user pass method scy aid seed mtu " +
                 "publickey presharedkey address reserved keepalive idle_timeout health_check_timeout " +
                 "permit_without_stream initial_windows_size download upload support-x25519mlkem768 x_padding_bytes"
            ).Split(' '), StringComparer.Ordinal);
        // Allowed names for fields of the extra object, including dotted xmux sub-names. The check
        // is on names only; field values are never inspected.
        var fields = new HashSet<string>(
            ("host path mode headers xPaddingBytes noGRPCHeader noSSEHeader scMaxEachPostBytes scMinPostsIntervalMs " +
             "scMaxBufferedPosts scStreamUpServerSecs xmux downloadSettings extra xmux.maxConcurrency xmux.maxConnections " +
             "xmux.cMaxReuseTimes xmux.hMaxRequestTimes xmux.hMaxReusableSecs xmux.hKeepAlivePeriod xPaddingObfsMode " +
             "xPaddingKey xPaddingHeader xPaddingPlacement xPaddingMethod uplinkHTTPMethod sessionIDPlacement " +
             "sessionIDKey sessionPlacement sessionKey sessionIDTable sessionIDLength seqPlacement seqKey " +
             "uplinkDataPlacement uplinkDataKey uplinkChunkSize serverMaxHeaderBytes").Split(' '), StringComparer.Ordinal);
        // The checks cover entry kind, protocol, transport, security and mode labels, every
        // supported and unsupported query key, the extra state, and each extra field's name and
        // JSON type. The first failure returns null.
        if (!Has(value.EntryKind, "connection unclassified") || !Has(value.Protocol,
                "vless vmess trojan shadowsocks hysteria2 tuic anytls wireguard socks http auto unclassified " +
                "unrecognized")
            || !Has(value.Transport,
                "tcp raw ws grpc httpupgrade xhttp kcp quic udp leastPing default not_applicable unrecognized")
            || !Has(value.Security, "tls reality none mixed default not_applicable unrecognized")
            || !Has(value.Mode, "auto stream-one stream-up packet-up multi gun default not_applicable unrecognized")
            || value.QueryKeys.Any(k => !keys.Contains(k)) || value.UnsupportedQueryKeys.Any(k => !keys.Contains(k))
            || !Has(value.Extra.State, "absent size_limit non_object field_limit object " +
                                       "invalid_or_too_deep not_inspected")
            || value.Extra.Fields.Any(f => !fields.Contains(f.Name) || !Has(f.Type,
                "object array string number boolean null")))
            return null;
        // Passing all checks means every string in the structure already comes from a fixed
        // vocabulary.
        return value;
    }

    /// <summary>
    /// Splits the space-separated vocabulary and tests exact, case-sensitive membership, so "TLS"
    /// does not match "tls".
    /// </summary>
    internal static bool Has(string label, string vocabulary) =>
        vocabulary.Split(' ').Contains(label, StringComparer.Ordinal);

    /// <summary>
    /// Assembles the report from the catalog. Every string is mapped through an allowlist or
    /// helper, and node details appear only as counts and grouped structures.
    /// </summary>
    public static DiagnosticReport Create(CatalogView catalog)
    {
        // Read once, so the report carries a single UTC timestamp.
        var now = DateTimeOffset.UtcNow;
        // For each source it gives kind and state (unlisted values become "unrecognized"),
        // revision, and node counts. The counts are: all nodes, connection nodes, non-connection
        // nodes, connection nodes with blocking issues, and connection nodes with only
        // non-blocking issues. It also gives the sorted distinct issue codes and the mapped last
        // error. Nodes are then grouped: each becomes a group with Count 1 and its serialized JSON
        // is the grouping key. Three nodes with identical structure and issue sets give one group
        // with Count 3. Issue arrays are sorted and deduplicated first, so issue order does not
        // split groups.
        var sources = catalog.Sources.Select(s => new DiagnosticSource(
            s.Kind is "vpn" or "whitelist" ? s.Kind : "unrecognized",
            s.State is "ready" or "unsupported" or "expired" or "device_limit" or "traffic_limit" or "service_blocked"
                ? s.State
                : "unrecognized",
            s.Revision, s.Nodes.Count, s.Nodes.Count(CompatibilityStatus.IsConnection),
            s.Nodes.Count(n => !CompatibilityStatus.IsConnection(n)),
            s.Nodes.Count(n => CompatibilityStatus.IsConnection(n) && CompatibilityStatus.HasBlockingIssues(n)),
            s.Nodes.Count(n => CompatibilityStatus.IsConnection(n) && !CompatibilityStatus.HasBlockingIssues(n) &&
                               n.Issues.Count > 0),
            s.Nodes.SelectMany(n => n.Issues).Select(i => SafeIssue(i.Code)).Distinct().Order().ToArray(),
            s.LastErrorCode is null ? null : SafeSourceError(s.LastErrorCode),
            s.Nodes.Select(n => new DiagnosticGroup(1, SafeStructure(n.Compatibility),
                    n.Issues.Where(CompatibilityStatus.IsBlocking).Select(i => SafeIssue(i.Code))
                        .Distinct().Order().ToArray(),
                    n.Issues.Where(i => !CompatibilityStatus.IsBlocking(i)).Select(i => SafeIssue(i.Code))
                        .Distinct().Order().ToArray()))
                .GroupBy(g => JsonSerializer.Serialize(g, Protocol.Json), StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.First() with { Count = g.Count() })
                .ToArray(),
            s.AllowHysteriaFingerprintFallback, SafeRouting(s))).ToArray();
        // Connection code, failure code and event code use the same mapper, so they share one
        // vocabulary.
        var connection = SafeConnectionCode(catalog.ConnectionCode);
        // Any mode outside the three listed ones is reported as "none".
        var mode = catalog.ConnectionMode is "tun" or "tun_proxy" or "system_proxy" ? catalog.ConnectionMode : "none";
        // A null failure code stays null, meaning no failure, instead of becoming
        // "UNCLASSIFIED_ERROR".
        var failure = catalog.FailureCode is null ? null : SafeConnectionCode(catalog.FailureCode);
        var cleanup = SafeCleanupCode(catalog.CleanupCode);
        // Each version string that fails the pattern in SafeVersion is reported as null.
        var version = SafeVersion(catalog.Version);
        var brokerVersion = SafeVersion(catalog.BrokerVersion);
        var installedVersion = SafeVersion(catalog.InstalledServiceVersion);
        var lifecycle = SafeLifecycle(catalog.Lifecycle);
        // Unlisted proxy configuration states become "UNCLASSIFIED_ERROR".
        var proxyState = catalog.ProxyConfigurationState is "NOT_REQUESTED" or "WINDOWS_CONFIG_CONFIRMED" or "NOT_OWNED" or
            "RESTORED"
            ? catalog.ProxyConfigurationState
            : "UNCLASSIFIED_ERROR";
        // Connection state falls back to "unavailable". The literal sentence records what the
        // report leaves out. Several positional arguments are fixed constants (false or null). The
        // final flag is true only while connected or connecting and parameters are pending.
        return new DiagnosticReport(4, now, Protocol.AppVersion, Protocol.Version, catalog.CanConnect,
            catalog.ConnectionState is "connected" or "connecting" or "disconnecting" or "disconnected" or "faulted" or
                "unavailable"
                ? catalog.ConnectionState
                : "unavailable", sources,
            "No IDs, names, URLs, credentials, endpoints, device identifiers, parameter values or arbitrary field names. "
                +
                "Structures grouped by constant allowlisted labels.",
            connection,
            mode,
            failure, cleanup, version, brokerVersion, installedVersion, false, null, lifecycle, null,
            proxyState, null,
            catalog.ConnectionState is "connected" or "connecting" &&
            catalog.ConnectionParametersPending, null);
    }

    /// <summary>
    /// Reduces a source's routing profile to labels and clamped counts.
    /// </summary>
    private static RoutingDiagnosticView SafeRouting(SourceView source)
    {
        var profile = source.Routing;
        // Status rules: no profile and no error gives "none"; no profile but an error gives
        // "error"; a profile with a listed status keeps it; any other profile status gives
        // "unknown".
        var status = profile is null ? source.RoutingError is null ? "none" : "error" :
            profile.Status is "recognized" or "compiled" or "error" ? profile.Status : "unknown";
        var selected = profile?.Selected ?? false;
        // The rule count is clamped to 0..8192, and a missing profile counts as 0.
        var rules = Math.Clamp(profile?.RuleCount ?? 0, 0, 8192);
        // The source-level error takes precedence over the profile's own error code. If both are
        // null, the result is null.
        var error = SafeRoutingError(source.RoutingError ?? profile?.ErrorCode);
        var vendor = profile?.Vendor is "incy" or "happ" ? profile.Vendor : "unknown";
        // Conflict field names are reduced through SafeRoutingFields, so unknown names appear only
        // as "other".
        var conflicts = SafeRoutingFields(source.RoutingConflictFields);
        // The variant count is clamped to 0..18, and a null list counts as 0.
        var variants = Math.Clamp(source.RoutingVariants?.Count ?? 0, 0, 18);
        var mode = source.RoutingMode is "all_vpn" or "provider" or "personal" ? source.RoutingMode : "unknown";
        return new(status, selected, rules, error, vendor, conflicts, variants, mode);
    }

    /// <summary>
    /// Null stays null, a listed routing code is kept, and anything else becomes
    /// "UNCLASSIFIED_ERROR".
    /// </summary>
    public static string? SafeRoutingError(string? code) => code is null ? null :
        code is "ROUTING_PAYLOAD_INVALID" or "ROUTING_DUPLICATE_FIELD" or "ROUTING_GEODATA_INVALID" or
        "ROUTING_GEO_TAG_MISSING" or "ROUTING_HEADER_CONFLICT" or "ROUTING_DNS_UNSUPPORTED" or
        "ROUTING_SIZE_LIMIT" or "ROUTING_FIELD_UNSUPPORTED" or "ROUTING_ORDER_UNSUPPORTED" or
        "ROUTING_ASSET_FAILED" or "ROUTING_ASSET_TIMEOUT" or "ROUTING_PROFILE_CONFLICT" or
        "ROUTING_REMOTE_UNSUPPORTED" or "ROUTING_FAKEDNS_UNSUPPORTED" or "ROUTING_STRATEGY_UNSUPPORTED" or
        "ROUTING_OPERATION_UNSUPPORTED" or "ROUTING_NOT_READY"
            ? code
            : "UNCLASSIFIED_ERROR";

    /// <summary>
    /// Exact, case-sensitive match against known routing field names, which is why both
    /// "UseChunkFiles" and "useChunkFiles" are listed. Unmatched names become "other".
    /// </summary>
    public static string SafeRoutingField(string name) => new[]
    {
        "Name", "GlobalProxy", "UseChunkFiles", "useChunkFiles", "RemoteDns", "DomesticDns", "RemoteDNSType",
        "RemoteDNSDomain", "RemoteDNSIP", "DomesticDNSType", "DomesticDNSDomain", "DomesticDNSIP", "Geoipurl",
        "Geositeurl", "DnsHosts", "RouteOrder", "routeOrder", "DirectSites", "DirectIp", "ProxySites", "ProxyIp",
        "BlockSites", "BlockIp", "DomainStrategy", "FakeDNS"
    }.Contains(name, StringComparer.Ordinal) ? name : "other";

    /// <summary>
    /// A null list is treated as empty. Only the first 40 names are mapped, then deduplicated and
    /// sorted ordinally, so several unknown names collapse into one "other".
    /// </summary>
    private static string[] SafeRoutingFields(IReadOnlyList<string>? fields) => (fields ?? [])
        .Take(40).Select(SafeRoutingField).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Null stays null. Each label field is checked against its own list, the stop states go
    /// through SafeStop, and the release block uses the cleanup vocabulary. Numeric fields are
    /// bounded: attempts to 0..3, removal error to 0..65535, and start failure error to at least 0.
    /// </summary>
    public static TunnelLifecycleView? SafeLifecycle(TunnelLifecycleView? value)
    {
        if (value is null)
            return null;
        var singStop = SafeStop(value.SingBoxStop);
        var coreStop = SafeStop(value.XrayStop);
        var attempted = value.AdapterRecoveryAttempted;
        // For example, a reported 5 attempts becomes 3 and -1 becomes 0.
        var attempts = Math.Clamp(value.AdapterRecoveryAttempts, 0, 3);
        var result = value.AdapterRecoveryResult is "NOT_ATTEMPTED" or "RUNNING" or "REMOVE_ACCEPTED" or
            "REMOVE_NOT_CONFIRMED" or "REMOVE_FAILED"
            ? value.AdapterRecoveryResult
            : "UNCLASSIFIED_ERROR";
        // A null release block stays null, and any other value goes through SafeCleanupCode.
        var block = value.LastReleaseBlock is null ? null : SafeCleanupCode(value.LastReleaseBlock);
        var stage = value.AdapterRemovalStage is "NOT_ATTEMPTED" or "IDENTITY_REJECTED" or "ENUMERATION_LIMIT" or
            "IDENTITY_CONFIRMED" or "REMOVE_CALL_FAILED" or "DEVICE_ENUMERATION_FAILED" or "TARGET_NOT_FOUND" or
            "IDENTITY_CHANGED" or "NATIVE_EXCEPTION" or "REMOVE_PARAMS_FAILED" or "REMOVE_ACCEPTED"
            ? value.AdapterRemovalStage
            : "UNCLASSIFIED_ERROR";
        // Clamped to the unsigned 16-bit range, so larger values become 65535.
        var error = Math.Clamp(value.AdapterRemovalWin32Error, 0, ushort.MaxValue);
        var close = value.AdapterCloseWait is "NOT_REQUESTED" or "RELEASED" or "PENDING" or "INSPECTION_FAILED"
            ? value.AdapterCloseWait
            : "UNCLASSIFIED_ERROR";
        var publication = value.AdapterPublication is "NOT_INSPECTED" or "IP_INTERFACE_PRESENT" or
            "UNBOUND_PLACEHOLDER" or "ABSENT"
            ? value.AdapterPublication
            : "UNCLASSIFIED_ERROR";
        var failureCore = value.StartFailureCore is "none" or "singbox" or "xray"
            ? value.StartFailureCore
            : "unknown";
        var failureStage =
            value.StartFailureStage is "NOT_FAILED" or "JOB_CREATE_FAILED" or "JOB_CONFIG_FAILED" or
                "JOB_ASSIGN_FAILED" or
                "PROCESS_CREATE_FAILED" or "ENGINE_CONFIG_INVALID" or "ENGINE_PIPE_FAILED" or
                "ENGINE_START_TIMEOUT" or "ENGINE_INPUT_INVALID" or "ENGINE_EVENT_INVALID" or "ENGINE_LAUNCH_FAILED" or
                "ENGINE_CONSTRUCTOR_FAILED" or "ENGINE_START_FAILED"
                ? value.StartFailureStage
                : "UNCLASSIFIED_ERROR";
        // Unlisted compatibility states become "UNCLASSIFIED_ERROR".
        var compatibility = value.ZapretCompatibilityState is "NOT_REQUESTED" or "FORCED_SYSTEM" or
            "PROXY_UNCHANGED" or "DETECTED_SYSTEM" or
            "DISABLED" or "INSPECTION_UNAVAILABLE_SYSTEM" or "NOT_DETECTED"
            ? value.ZapretCompatibilityState
            : "UNCLASSIFIED_ERROR";
        // Unlisted stacks become "unknown".
        var stack = value.EffectiveTunStack is "none" or "system" or "mixed" or "gvisor"
            ? value.EffectiveTunStack
            : "unknown";
        // The start failure Win32 error has only a lower bound of 0, unlike the removal error
        // above.
        return new TunnelLifecycleView(singStop, coreStop, attempted, attempts, result, block, stage, error, close,
            publication, failureCore, failureStage, compatibility, stack,
            Math.Max(0, value.StartFailureWin32Error));
    }

    /// <summary>
    /// Shared by both engine stop fields.
    /// </summary>
    private static string SafeStop(string value) =>
        value is "NOT_STARTED" or "RUNNING" or "GRACEFUL" or "FORCED" or "CLOSE_UNCONFIRMED"
            ? value
            : "UNCLASSIFIED_ERROR";

    /// <summary>
    /// An MTU outside 1280..9000 is replaced by 1400 rather than clamped, so 10000 becomes 1400,
    /// not 9000. The rule count is clamped to 0..128. The compatibility mode is reported twice: as
    /// a flag that is true for "auto" or "on", and as its label.
    /// </summary>
    public static NetworkProfileView SafeProfile(NetworkSettings settings) => new(settings.Mtu is >= 1280 and <= 9000
            ? settings.Mtu
            : 1400,
        settings.Stack is "system" or "mixed" or "gvisor" ? settings.Stack : "unknown",
        settings.DnsProvider is "cloudflare" or "quad9" or "google" ? settings.DnsProvider : "unknown",
        settings.DefaultAction is "vpn" or "direct" ? settings.DefaultAction : "unknown",
        Math.Clamp(settings.Rules?.Length ?? 0, 0, 128),
        settings.IpMode is "ipv4" or "dual" ? settings.IpMode : "unknown",
        settings.ZapretCompatibilityMode is "auto" or "on",
        settings.ZapretCompatibilityMode is "auto" or "on" or "off" ? settings.ZapretCompatibilityMode : "unknown",
        settings.PingTestMethod is "proxy_get" or "tcp" ? settings.PingTestMethod : "unknown",
        settings.PingProxyMode is "keep_alive" or "fresh" ? settings.PingProxyMode : "unknown");

    private static string? SafeVersion(string? value) =>
        value is not null && value.Length <= 24 &&
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{1,3}\.\d{1,3}\.\d{1,3}(-safe)?$")
            ? value
            : null;

    /// <summary>
    /// Accepts network inspection codes plus the listed cleanup states; anything else becomes
    /// "UNCLASSIFIED_ERROR".
    /// </summary>
    public static string SafeCleanupCode(string code) => NetworkInspectionCodes.Contains(code) ||
                                                         code is "NOT_REQUIRED" or "PENDING" or "SETTLING" or
                                                             "RELEASED" or "OWN_ADAPTER_REMAINS" or
                                                             "OWN_ROUTES_REMAIN" or "INSPECTION_FAILED" or
                                                             "ENGINE_STOP_FAILED" or "RELEASE_CHECK_TIMEOUT"
        ? code
        : "UNCLASSIFIED_ERROR";

    /// <summary>
    /// Tests the value against several lists in turn, and every match returns the input unchanged.
    /// An unmatched value ends as "UNCLASSIFIED_ERROR".
    /// </summary>
    private static string SafeConnectionCode(string value)
    {
        if (NetworkInspectionCodes.Contains(value))
            return value;
        if (value is "SOURCE_PARAMETERS_CHANGED" or "SOURCE_NOT_FOUND" or "NODE_NOT_FOUND" or "SUBSCRIPTION_EXPIRED" or
            "SUBSCRIPTION_BLOCKED" or "TUNNEL_NODE_UNSUPPORTED" or "TUNNEL_MODEL_MISMATCH" or
            "CORE_COMPILE_UNSUPPORTED" or
            "SOURCE_SESSION_CHECK_FAILED")
            return value;
        if (value is "CONNECTION_MODE_INVALID" or "PROXY_LISTENER_NOT_READY" or "SYSTEM_SERVICE_UPGRADE_REQUIRED" or
            "SYSTEM_SERVICE_STOPPED" or "NETWORK_SETTINGS_INVALID")
            return value;
        if (value is "PROXY_EFFECTIVE_CONFIG_MISMATCH" or "PROXY_EFFECTIVE_READ_FAILED")
            return value;
        // General connection, tunnel and proxy states, matched ordinally.
        if (new[]
            {
                "READY", "STARTING", "CONNECTED", "DISCONNECTED", "STOPPING", "LEGACY", "SAFE_TEST_MODE", "IMPORT_ONLY",
                "CONNECT_CANCELLED", "CLEANUP_INCOMPLETE", "FOREIGN_TUNNEL_ACTIVE", "UNEXPECTED_SELTENIA_ADAPTER",
                "SYSTEM_SERVICE_MISSING", "SYSTEM_SERVICE_UNAVAILABLE", "TUN_ROUTE_NOT_READY", "TUN_DNS_NOT_READY",
                "ENGINE_START_FAILED", "ENGINE_EXITED", "TUNNEL_START_FAILED", "TUNNEL_LOST", "LEASE_EXPIRED",
                "SOURCE_SESSION_INVALIDATED", "ENDPOINT_RESOLVE_FAILED", "ENDPOINT_ADDRESS_BLOCKED", "TUN_ADDRESS_CONFLICT",
                "PROXY_PORT_INVALID", "PROXY_RECOVERY_REQUIRED", "PROXY_RESTORE_CONFLICT", "PROXY_APPLY_FAILED",
                "PROXY_RESTORE_FAILED", "PROXY_READ_FAILED", "PROXY_POLICY_UNSUPPORTED"
            }.Contains(value, StringComparer.Ordinal))
            return value;
        // Accepts each probe prefix joined with each suffix, 18 exact codes in all.
        // "TUN_PROBE_HTTP_STATUS" passes, but "TUN_PROBE_HTTP_STATUS_404" does not, because only
        // whole-string equality counts.
        foreach (var prefix in new[] { "REMOTE_PROBE_", "TUN_PROBE_" })
            foreach (var suffix in new[]
                     {
                         "FAILED", "TIMEOUT", "TLS_FAILED", "DNS_FAILED", "PROXY_TUNNEL_FAILED",
                         "PROXY_AUTH_FAILED", "TRANSPORT_FAILED", "PROTOCOL_FAILED", "HTTP_STATUS"
                     })
                if (value == prefix + suffix)
                    return value;
        // Reached only when no list or prefix and suffix pair matched.
        return "UNCLASSIFIED_ERROR";
    }
}
