namespace FenneVio.App;

/// <summary>
/// Kinds of journal events. Stored by number in the history file, so new kinds are appended only.
/// </summary>
internal enum JournalKind
{
    Started, Exiting, ExitFailed, ActionStarted, ActionCompleted, ActionFailed, Connecting, Connected, Disconnecting, Disconnected,
    Interrupted, ConnectionFailed, ServiceUnavailable, SourceFailed, CompatibilityWarning, RoutingWarning, StatusChecked,
    CommunicationFailed, SettingsFailed, RecoveredHistory, MaintenanceStarted, MaintenanceCompleted, MaintenanceFailed,
    PingStarted, PingCompleted, PingFailed
}
