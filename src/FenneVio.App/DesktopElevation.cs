/*
 * Decides at startup whether the process may continue or must relaunch itself elevated, asking the
 * user through a dialog before starting an elevated copy. EnterInteractive reads the real owner
 * value, admin state and safe-profile flag and passes them to Enter, together with the dialog and
 * the relaunch as delegates, so tests can count or forbid those calls. Enter returns true only
 * when the current process should go on. The elevated copy is recognised by exactly two arguments,
 * the owner marker and an owner value that must match its own. DesktopElevationTests.Verify drives
 * these paths with fake delegates and a real dialog, throwing on the first failed check.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using FenneVio.Contracts;

namespace FenneVio.App;

static class DesktopElevation
{
    /// <summary>
    /// LaunchElevated passes this marker as the first argument, followed by the owner value, and
    /// NeedsElevation accepts it only in that exact two-argument form.
    /// </summary>
    internal const string OwnerArgument = "--elevated-owner";
    internal const string ConfirmationMessage =
        "Для работы FENNEVIO нужны права администратора.\n\nНажмите «ОК», чтобы перезапустить приложение с этими правами. Windows отдельно запросит разрешение. «Отмена» закроет SELTENIA.";

    /// <summary>
    /// Returns true when a relaunch is needed and false when this process may continue, and throws
    /// on inconsistent startup. With no arguments, admin false and safeProfile false it returns
    /// true; with safeProfile true it returns false without elevating.
    /// </summary>
    internal static bool NeedsElevation(string[] args, bool admin, string sid, bool safeProfile)
    {
        if (args.Length == 2 && args[0] == OwnerArgument)
        {
            // Ordinal comparison makes the relaunched process refuse to run when the account
            // approved at consent differs from the one that started the parent.
            if (!string.Equals(args[1], sid, StringComparison.Ordinal))
                throw new InvalidOperationException("ADMIN_OWNER_MISMATCH");
            // A relaunched process that is still not admin throws instead of asking again, so it
            // cannot loop through relaunches.
            if (!admin)
                throw new InvalidOperationException("ADMIN_NOT_GRANTED");
            return false;
        }
        // Any other argument shape is rejected, including the marker alone or with extra values.
        if (args.Length != 0)
            throw new InvalidOperationException("STARTUP_ARGUMENTS_INVALID");
        return !admin && !safeProfile;
    }

    internal static bool EnterInteractive(string[] args)
    {
        // The owner value is read once and captured, so the value checked here is the same one
        // handed to the elevated copy.
        var sid = DesktopInstallation.Owner;
        return Enter(args, DesktopInstallation.Admin, sid, Protocol.IsSafeProfile, Confirm,
            () => LaunchElevated(sid));
    }

    internal static bool Enter(
        string[] args,
        bool admin,
        string sid,
        bool safeProfile,
        Func<MessageBoxResult> confirm,
        Action launch)
    {
        if (!NeedsElevation(args, admin, sid, safeProfile))
            return true;
        if (confirm() != MessageBoxResult.OK)
            return false;
        // Launch exceptions, such as a Win32Exception from a declined consent, propagate to the
        // caller; after a successful start, false tells the caller to exit and leave the work to
        // the elevated copy.
        launch();
        return false;
    }

    internal static SelteniaDialog CreateConfirmation()
    {
        var dialog = new SelteniaDialog(ConfirmationMessage, "Нужны права администратора",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Single throws unless exactly one action is tagged OK; that action gets its label
        // replaced.
        dialog.Actions.Single(action => Equals(action.Tag, MessageBoxResult.OK)).Content = "ОК";
        return dialog;
    }

    static MessageBoxResult Confirm()
    {
        var dialog = CreateConfirmation();
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// With UseShellExecute, the runas verb asks Windows for elevation, and ArgumentList quotes
    /// each entry separately. The returned process handle is disposed at once, so the parent never
    /// waits for the child.
    /// </summary>
    static void LaunchElevated(string sid)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "FENNEVIO.exe");
        // The executable is checked before any consent prompt, so an incomplete bundle fails
        // without asking the user.
        if (!File.Exists(exe))
            throw new InvalidOperationException("APP_BUNDLE_INCOMPLETE");
        var start = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add(OwnerArgument);
        start.ArgumentList.Add(sid);
        using (System.Diagnostics.Process.Start(start)
            ?? throw new InvalidOperationException("APP_ELEVATION_FAILED"))
        {}
    }
}

static class DesktopElevationTests
{
    internal static void Verify()
    {
        // Every response other than OK must return false after one confirmation and no launch; OK
        // launches once and still returns false.
        foreach (var response in new[]
        {
            MessageBoxResult.Cancel, MessageBoxResult.No, MessageBoxResult.None, MessageBoxResult.OK
        })
        {
            int confirmations = 0, launches = 0;
            Check(!DesktopElevation.Enter(Array.Empty<string>(), false,
                    "S-1-5-21-1-2-3-1001", false,
                    () => { confirmations++; return response; },
                    () => launches++)
                && confirmations == 1
                && launches == (response == MessageBoxResult.OK ? 1 : 0));
        }
        // These cases need no elevation, so both delegates throw and any call to them fails the
        // check.
        foreach (var (args, admin, safe) in new[]
        {
            (Array.Empty<string>(), true, false),
            (new[] { "--elevated-owner", "S-1-5-21-1-2-3-1001" }, true, false),
            (Array.Empty<string>(), false, true)
        })
            Check(DesktopElevation.Enter(args, admin, "S-1-5-21-1-2-3-1001", safe,
                () => throw new InvalidOperationException("TEST_ELEVATION_CONSENT_FAILED"),
                () => throw new InvalidOperationException("TEST_ELEVATION_CONSENT_FAILED")));
        // The filter catches only the expected message; Check(false) throws a different message,
        // so that exception escapes and fails the run.
        foreach (var (args, admin, expected) in new[]
        {
            (new[] { "--unknown" }, false, "STARTUP_ARGUMENTS_INVALID"),
            (new[] { "--elevated-owner", "S-1-5-21-1-2-3-1001" }, false, "ADMIN_NOT_GRANTED"),
            (new[] { "--elevated-owner", "S-1-5-21-1-2-3-1002" }, true, "ADMIN_OWNER_MISMATCH")
        })
        {
            try
            {
                DesktopElevation.Enter(args, admin, "S-1-5-21-1-2-3-1001", false,
                    () => throw new InvalidOperationException("TEST_ELEVATION_CONSENT_FAILED"),
                    () => throw new InvalidOperationException("TEST_ELEVATION_CONSENT_FAILED"));
                Check(false);
            }
            catch (InvalidOperationException exception) when (exception.Message == expected) {}
        }
        int attempts = 0;
        try
        {
            // A failing launch must propagate out of Enter, and native error 1223 must map to
            // UAC_CANCELLED.
            DesktopElevation.Enter(Array.Empty<string>(), false, "S-1-5-21-1-2-3-1001",
                false, () => MessageBoxResult.OK,
                () => { attempts++; throw new Win32Exception(1223); });
            Check(false);
        }
        catch (Win32Exception exception)
        {
            Check(attempts == 1 && DesktopErrors.Code(exception) == "UAC_CANCELLED");
        }
        // Client-owned behavior tests must inspect a concrete control; no global
        // Windows mouse/keyboard action is ever simulated here.
        foreach (var result in new[] { MessageBoxResult.Cancel, MessageBoxResult.OK, MessageBoxResult.None })
        {
            var dialog = DesktopElevation.CreateConfirmation();
            // Before it is shown, the dialog must report Cancel, hold two actions, make Cancel the
            // default and show the relabelled OK.
            Check(dialog.Result == MessageBoxResult.Cancel && dialog.Actions.Length == 2
                && dialog.Actions.Single(action => action.IsDefault).Tag is MessageBoxResult mode
                && mode == MessageBoxResult.Cancel
                && (string)dialog.Actions.Single(action => Equals(action.Tag,
                    MessageBoxResult.OK)).Content == "ОК");
            // The click is queued at ApplicationIdle after Loaded, so it runs inside the modal
            // loop; None closes with no button and must still leave Cancel.
            dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
            {
                if (result == MessageBoxResult.None)
                {
                    dialog.Close();
                    return;
                }
                dialog.Actions.Single(action => Equals(action.Tag, result))
                    .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            });
            dialog.ShowDialog();
            Check(dialog.Result == (result == MessageBoxResult.None
                ? MessageBoxResult.Cancel
                : result));
        }
    }

    static void Check(bool passed)
    {
        if (!passed)
            throw new InvalidOperationException("TEST_ELEVATION_CONSENT_FAILED");
    }
}
