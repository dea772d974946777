/*
 * Immutable records carrying catalog and connection state as display-ready strings, flags and
 * lists, with no behaviour of their own beyond what records provide.
 */
namespace FenneVio.Contracts;

/// <summary>
/// One routing variant: its status, rule count, error code, origins, whether it is selected, and
/// the names of fields where it differs.
/// </summary>
public sealed record RoutingVariantView(
    string Id,
    string Name,
    string Status,
    int RuleCount,
    string ErrorCode,
    string Vendor,
    System.Collections.Generic.IReadOnlyList<string> Origins,
    bool Selected,
    System.Collections.Generic.IReadOnlyList<string> DifferenceFields);

/// <summary>
/// Only the first five parameters are required; a view built with just those reports ConnectionCode
/// "LEGACY", mode "none" and cleanup "NOT_REQUIRED", with every nullable part left null.
/// </summary>
public sealed record CatalogView(
    string Version,
    bool CanConnect,
    string ConnectionState,
    string ConnectionMessage,
    System.Collections.Generic.IReadOnlyList<SourceView> Sources,
    string ConnectionCode = "LEGACY",
    string ConnectionMode = "none",
    string? FailureCode = null,
    string CleanupCode = "NOT_REQUIRED",
    string? BrokerVersion = null,
    string? InstalledServiceVersion = null,
    TunnelLifecycleView? Lifecycle = null,
    string ProxyConfigurationState = "NOT_REQUESTED",
    long? ConnectedSeconds = null,
    bool ConnectionParametersPending = false,
    ActiveConnectionView? ActiveConnection = null);
