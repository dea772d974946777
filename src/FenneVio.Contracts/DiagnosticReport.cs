namespace FenneVio.Contracts;

using System.Text.Json.Serialization;

/// <summary>Immutable non-secret diagnostic bundle. Secret-shaped fields are unrepresentable.</summary>
public sealed record DiagnosticReport(
    int SchemaVersion, DateTimeOffset GeneratedAt, string AppVersion, int IpcVersion,
    bool ConnectCapability, string ConnectionState, IReadOnlyList<DiagnosticSource> Sources,
    string Redaction, string ConnectionCode = "LEGACY", string ConnectionMode = "none",
    string? FailureCode = null, string CleanupCode = "NOT_REQUIRED", string? HostVersion = null,
    string? BrokerVersion = null, string? InstalledServiceVersion = null, bool PersistentKillSwitch = false,
    // Omitted on schema-1 reports so older hosts parse newer clients unchanged.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<SiteCheckView>? SiteChecks = null,
    TunnelLifecycleView? Lifecycle = null, NetworkProfileView? NetworkProfile = null,
    string ProxyConfigurationState = "NOT_REQUESTED", MaintenanceHistoryView? Maintenance = null,
    bool ConnectionParametersPending = false,
    // Omitted when no import failure is remembered so older reports keep their shape.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ImportFailureView? LastImportFailure = null);

/// <summary>The failure class of the most recent failed import, for diagnostics.</summary>
public sealed record ImportFailureView(DateTimeOffset Time, string Operation, string Code);
