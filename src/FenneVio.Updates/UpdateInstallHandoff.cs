/*
 * Launches a hidden Windows PowerShell helper and passes it the verified installer's details and
 * the current process's identity. It returns an object through which the caller signals that it is
 * shutting down. Start rechecks the package folder and the installer's size and hash, then starts
 * the helper. BuildStartInfo packs the parameters and an embedded script into one encoded command.
 * ConfirmShutdown writes a flag file whose path the helper received.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace FenneVio.Updates;

public sealed class UpdateInstallHandoff
{
    private readonly string ready;

    private UpdateInstallHandoff(string ready)
    {
        this.ready = ready;
    }

    public void ConfirmShutdown()
    {
        File.WriteAllText(ready, "SELTENIA_SHUTDOWN_CONFIRMED", Encoding.ASCII);
    }

    public static UpdateInstallHandoff Start(DownloadedUpdate update, string appExe)
    {
        UpdateCache.ValidatePackage(update.Directory);
        // The stream opened here denies other writers access to the installer until the helper has
        // started. It is released when Start returns.
        using var _ = WindowsUpdateClient.OpenVerified(update);
        appExe = Path.GetFullPath(appExe);
        // The file name is compared with ordinal case sensitivity, so a differently cased
        // executable name is rejected.
        if (!File.Exists(appExe) || Path.GetFileName(appExe) != "FENNEVIO.exe")
        {
            throw new UpdateFault("UPDATE_APP_PATH_INVALID");
        }
        var ready = Path.Combine(update.Directory, "shutdown-confirmed.flag");
        using var parent = Process.GetCurrentProcess();
        // The helper's process handle is disposed right away, and the process it started keeps
        // running independently.
        using var helper = Process.Start(BuildStartInfo(update, appExe, parent.Id,
            parent.StartTime.ToUniversalTime().Ticks, ready))
            ?? throw new UpdateFault("UPDATE_HANDOFF_FAILED");
        return new UpdateInstallHandoff(ready);
    }

    internal static ProcessStartInfo BuildStartInfo(DownloadedUpdate update, string appExe, int parentId,
        long parentStartTicks, string ready)
    {
        using var stream = typeof(UpdateInstallHandoff).Assembly.GetManifestResourceStream("FenneVio.InstallVerifiedUpdate")!;
        using var reader = new StreamReader(stream);
        var script = reader.ReadToEnd();
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // The values go through JSON and then Base64, so they can hold any characters without
        // breaking the single-quoted literal below, because Base64 contains no quotes.
        var parameters = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Installer = update.InstallerPath,
            Size = update.Release.Size,
            Sha256 = update.Release.Sha256,
            ParentId = parentId,
            ParentStartTicks = parentStartTicks,
            Ready = ready,
            AppExe = appExe,
        }));
        // The $$ raw string keeps single braces literal, and only {{parameters}} is interpolated.
        // The prefix assigns typed variables before the embedded script text.
        var wrapper = $$"""
$p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{{parameters}}'))|ConvertFrom-Json;$Installer=[string]$p.Installer;$Size=[long]$p.Size;$Sha256=[string]$p.Sha256;$ParentId=[int]$p.ParentId;$ParentStartTicks=[long]$p.ParentStartTicks;$Ready=[string]$p.Ready;$AppExe=[string]$p.AppExe;
""" + "\n" + script;
        // -EncodedCommand expects Base64 of UTF-16LE text. The 30,000-character cap keeps the
        // whole command line under the Windows limit of 32,767 characters.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapper));
        if (encoded.Length > 30_000)
        {
            throw new UpdateFault("UPDATE_HANDOFF_FAILED");
        }
        // ArgumentList quotes each argument separately. Bypass lets the inline command run
        // whatever execution policy the machine sets.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded })
        {
            startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }
}
