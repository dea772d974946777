/*
 * Defines the messages exchanged between the UI and the service: a Request names an operation and
 * carries the optional fields that operation uses, and a Reply carries a status plus whichever
 * view fits the result. Both stamp Protocol.Version by default.
 */
using System.Collections.Generic;

namespace FenneVio.Contracts;

public sealed record RouteRule(string Kind, string Value, string Action)
{
    /// <summary>
    /// Fixed text, so printing or interpolating a rule shows none of its Kind, Value or Action.
    /// </summary>
    public override string ToString() => "Route rule [redacted]";
}

/// <summary>Request from an ordinary Windows user.</summary>
public sealed class Request
{
    public int ProtocolVersion { get; set; } = Protocol.Version;
    /// <summary>
    /// Each new Request gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string RequestId { get; set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// An unset operation falls back to "status".
    /// </summary>
    public string Operation { get; set; } = "status";

    public string? SourceId { get; set; }
    public string? NodeId { get; set; }
    public string? PreviewId { get; set; }
    public string? Content { get; set; }
    public string? Url { get; set; }
    public string? Kind { get; set; }
    public string? Label { get; set; }
    public string? SubscriptionFormat { get; set; }
    public bool SendDeviceId { get; set; }
    public bool AutoRefresh { get; set; }
    public bool PreserveUnsupportedUris { get; set; }
    /// <summary>
    /// Nullable, so an absent value stays null and can be told apart from an explicit false.
    /// </summary>
    public bool? AllowHysteriaFingerprintFallback { get; set; }
    public bool EnableSystemProxy { get; set; }
    /// <summary>
    /// Defaults to true, so JSON that omits this property still yields true.
    /// </summary>
    public bool UseTun { get; set; } = true;
    public NetworkSettings? NetworkSettings { get; set; }
    public bool? UseProviderRouting { get; set; }
    public string? RoutingVariantId { get; set; }
    public string? RoutingMode { get; set; }
    public string? LatencyRunId { get; set; }
    public string? LatencyMethod { get; set; }
    public string? LatencyProxyMode { get; set; }

    /// <summary>
    /// Exposes only the operation name, keeping Content, Url and the other fields out of logs.
    /// </summary>
    public override string ToString() => "IPC " + Operation;
}

/// <summary>Reply sent by the SYSTEM service.</summary>
public sealed class Reply
{
    public int ProtocolVersion { get; set; } = Protocol.Version;
    /// <summary>
    /// Unlike Request, no identifier is generated here, so it stays empty unless assigned.
    /// </summary>
    public string RequestId { get; set; } = "";
    public bool Ok { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public CatalogView? Catalog { get; set; }
    public PreviewView? Preview { get; set; }
    public string? SupportUrl { get; set; }
    public string? WebsiteUrl { get; set; }
    public ServerLatencyBatchView? Latency { get; set; }
}

/// <summary>
/// Milliseconds stays null when no time is recorded, and ProxyMode defaults to "keep_alive".
/// </summary>
public sealed record ServerLatencyView(
    string NodeId,
    string Method,
    string State,
    int? Milliseconds = null,
    string ProxyMode = "keep_alive");

public sealed record ServerLatencyBatchView(
    string RunId,
    bool Running,
    IReadOnlyList<ServerLatencyView> Results);

/// <summary>Client summary for one validation/import issue.</summary>
public sealed record IssueView(string Code, string Path, string Message);

/// <summary>Client summary of one imported server.</summary>
public sealed record NodeView(
    string Id,
    string Name,
    string Protocol,
    string Details,
    IReadOnlyList<IssueView> Issues,
    CompatibilityView? Compatibility = null);
