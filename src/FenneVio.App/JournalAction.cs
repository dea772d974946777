namespace FenneVio.App;

/// <summary>
/// The user action an event belongs to. Stored by number in the history file, so new actions are appended only.
/// </summary>
internal enum JournalAction { None, Connect, Disconnect, Import, Refresh, Remove, Routing, Compatibility, Service, Ping }
