namespace FenneVio.Updates;

/// <summary>
/// One release as the signed manifest describes it. Published is the ISO 8601 date text as given.
/// </summary>
public sealed record UpdateRelease(string Version, string Url, long Size, string Sha256, string Published, IReadOnlyList<string> Changelog);
