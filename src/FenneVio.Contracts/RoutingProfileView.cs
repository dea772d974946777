namespace FenneVio.Contracts;

/// <summary>
/// A source's provider routing profile as the UI shows it; Status is "recognized", "compiled" or "error".
/// </summary>
public sealed record RoutingProfileView(string Name, string Status, bool Selected, int RuleCount, string? ErrorCode, string Vendor);
