namespace FenneVio.App;

/// <summary>
/// Ordered from least to most severe; Off is above every level, so nothing reaches it.
/// </summary>
internal enum JournalLevel { Debug, Information, Warning, Error, Off }
