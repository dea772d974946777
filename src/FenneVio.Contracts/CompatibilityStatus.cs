namespace FenneVio.Contracts;

/// <summary>
/// Classifies entries and issues: informational issues (service notices, pending or unverified
/// checks, ignored options) do not block a connection, every other issue does.
/// </summary>
public static class CompatibilityStatus
{
    private static readonly HashSet<string> Informational = new(StringComparer.Ordinal)
    {
        "SUBSCRIPTION_EXPIRED_NOTICE", "DEVICE_LIMIT_NOTICE", "TRAFFIC_LIMIT_NOTICE", "XHTTP_CORE_PENDING",
        "HY2_BROWSER_FINGERPRINT_NOT_APPLIED", "UNKNOWN_PARAMETER_IGNORED", "EXTRA_FIELD_IGNORED",
        "UNSUPPORTED_OPTION_IGNORED", "ALPN_IGNORED_ON_REALITY", "XHTTP_MODE_UNVERIFIED", "XHTTP_EXTRA_UNVERIFIED",
        "VLESS_ENCRYPTION_UNVERIFIED", "INSECURE_TLS_ENABLED"
    };

    public static bool IsBlocking(IssueView issue) => !Informational.Contains(issue.Code);

    public static bool HasBlockingIssues(NodeView node) => node.Issues.Any(IsBlocking);

    /// <summary>Preserved unsupported entries are not connections.</summary>
    public static bool IsConnection(NodeView node) =>
        node.Protocol != "unsupported" && node.Compatibility?.EntryKind is null or "connection";

    public static bool IsServiceNotice(NodeView node) => NoticeState(node) is not null;

    /// <summary>The subscription state a service notice reports, as its status text; empty for other entries.</summary>
    public static string EntryState(NodeView node) => NoticeState(node) is { } state ? SubscriptionStatus.Text(state) : "";

    private static string? NoticeState(NodeView node) => node.Issues.Select(i => i.Code switch
    {
        "SUBSCRIPTION_EXPIRED_NOTICE" => "expired",
        "DEVICE_LIMIT_NOTICE" => "device_limit",
        "TRAFFIC_LIMIT_NOTICE" => "traffic_limit",
        _ => null
    }).FirstOrDefault(s => s is not null);
}
