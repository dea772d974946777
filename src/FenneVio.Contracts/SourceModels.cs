/*
 * Immutable records describing a source for display, with its refresh timing, flags, nodes and
 * optional routing details, plus a nested usage record carried in the Usage member.
 */
namespace FenneVio.Contracts;

/// <summary>
/// Trailing parameters have defaults, so callers can omit them: the routing parts and Usage become
/// null, RoutingMode becomes "personal" and SubscriptionFormat "auto".
/// </summary>
public sealed record SourceView(
    string Id,
    string Title,
    string Kind,
    string State,
    DateTimeOffset? LastSuccess,
    DateTimeOffset? LastAttempt,
    DateTimeOffset? NextRefresh,
    string? LastErrorCode,
    bool CanRefresh,
    bool AutoRefresh,
    bool SendsDeviceId,
    string? Announcement,
    bool HasSupportLink,
    int Revision,
    IReadOnlyList<NodeView> Nodes,
    bool AllowHysteriaFingerprintFallback = false,
    RoutingProfileView? Routing = null,
    string? RoutingError = null,
    IReadOnlyList<string>? RoutingConflictFields = null,
    IReadOnlyList<RoutingVariantView>? RoutingVariants = null,
    string RoutingMode = "personal",
    SubscriptionUsageView? Usage = null,
    bool HasWebsiteLink = false,
    string SubscriptionFormat = "auto");

/// <summary>
/// Every figure is nullable, so an absent value stays distinct from zero.
/// </summary>
public sealed record SubscriptionUsageView(
    long? Upload,
    long? Download,
    long? Total,
    long? Expire,
    DateTimeOffset? ReceivedAt = null);
