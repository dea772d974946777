/*
 * Runs the setup operations "check", "prepare" and "remove" and reports each result as a process
 * exit code. RunAsync validates the operation and refuses while another app process is running;
 * "check" stops there. The other two operations go on to verify the install location, reject
 * reparse points, check the tree, require admin rights and then call
 * DesktopInstallation.ManageAsync. Any exception thrown after the operation check is converted by
 * DesktopErrors.ExitCode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenneVio.App;

internal static class SetupCommands
{
    /// <summary>
    /// After full-path normalization, root must equal programFiles32\FENNEVIO\App, compared
    /// case-insensitively. Trailing separators are trimmed from root, so "...\App\" matches too.
    /// </summary>
    internal static void ValidateRoot(string root, string programFiles32)
    {
        string expected = Path.GetFullPath(
            Path.Combine(programFiles32, "FENNEVIO", "App"));
        if (!Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Equals(
            expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SETUP_PATH_INVALID");
    }

    /// <summary>
    /// Excluding ownPid keeps the running setup process from counting itself when it has one of
    /// these names.
    /// </summary>
    internal static bool HasClient(int ownPid)
    {
        foreach (string name in new[]
        {
            "FENNEVIO",
            "FenneVio.App",
            "FenneVio.Service",
        })
        {
            Process[] processes = Process.GetProcessesByName(name);
            // The finally block disposes every returned Process object, including when the loop
            // returns early.
            try { if (processes.Any(p => p.Id != ownPid && !p.HasExited)) return true; }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
        return false;
    }

    internal static async Task<int> RunAsync(string operation)
    {
        if (operation is not ("check" or "prepare" or "remove"))
            return 23;
        try
        {
            using Process self = Process.GetCurrentProcess();
            // Exit code 10 means another client process is running. For "check", 0 means none was
            // found.
            if (HasClient(self.Id)) return 10;
            if (operation == "check") return 0;
            ValidateRoot(AppContext.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            // Both ProgramFiles(x86) and the parent of the app folder (the FENNEVIO folder) must
            // be real directories. A reparse point on either returns 22.
            foreach (string inspected in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(
                    Path.DirectorySeparatorChar))!,
            })
                if (File.GetAttributes(inspected).HasFlag(FileAttributes.ReparsePoint))
                    return 22;
            DesktopInstallation.SafeTree(AppContext.BaseDirectory);
            if (!DesktopInstallation.Admin) return 20;
            // "prepare" is passed to ManageAsync as "install". "remove" is passed through
            // unchanged.
            await DesktopInstallation.ManageAsync(operation == "prepare" ? "install" : "remove",
                DesktopInstallation.Owner);
            // prepare has a fixed postcondition; remove's exit only means that
            // its requested work finished.
            if (operation == "prepare" && !DesktopInstallation.Ready())
                return 21;
            return 0;
        }
        catch (Exception exception)
        {
            // This also covers a failed path validation, which throws SETUP_PATH_INVALID.
            return DesktopErrors.ExitCode(exception);
        }
    }
}
