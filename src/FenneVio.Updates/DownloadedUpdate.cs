/*
 * Ties a verified release to its downloaded installer file and package folder.
 */
namespace FenneVio.Updates;

public sealed record DownloadedUpdate(UpdateRelease Release, string InstallerPath, string Directory);
