using System.Text.Json.Serialization;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>
/// Complete bounded lifecycle observation. Null telemetry means unknown, not stopped.
/// </summary>
public sealed record TunnelView(
    bool Available,
    string State,
    string Code,
    string? LeaseId = null,
    int? SystemProxyPort = null,
    string? FailureCode = null,
    string CleanupCode = "NOT_REQUIRED",
    string? BrokerVersion = null,
    TunnelLifecycleView? Lifecycle = null,
    long? ConnectedSeconds = null);
