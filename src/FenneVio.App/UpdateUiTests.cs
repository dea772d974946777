/*
 * Checks MainWindow's update flow end to end without real network access. An HTTP handler that
 * reports no release is used to run a feed check, and the test then expects the "no updates"
 * status, an enabled check button and a written state.json. Next it builds update dialogs and
 * checks that only the Install click sets Accepted. A per-run directory under "preview" holds the
 * client's files and is deleted afterwards, but only after its path is validated.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenneVio.Updates;

namespace FenneVio.App;

internal static class UpdateUiTests
{
    internal static async Task VerifyAsync(MainWindow window)
    {
        if (window.CheckUpdatesButton.Content?.ToString() != "Проверить обновления" ||
            !window.CheckUpdatesButton.IsEnabled) throw new InvalidOperationException("TEST_UPDATES_SETTINGS_BUTTON_REQUIRED");
        // A fresh GUID-named directory per run keeps runs from sharing state.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "preview", "update-ui-" + Guid.NewGuid().ToString("N")));
        using var client = new WindowsUpdateClient(root, new EmptyFeed());
        try
        {
            await window.VerifyUpdateFeedUi(client);
            if (!window.CheckUpdatesButton.IsEnabled || window.UpdateStatusText.Text != "Новых обновлений нет." ||
                !File.Exists(Path.Combine(root, "state.json"))) throw new InvalidOperationException("TEST_UPDATES_EMPTY_FEED_UI_FAILED");
            // This release is used only to build the dialogs; nothing is downloaded.
            var release = new UpdateRelease("0.6.99", WindowsUpdateManifest.InstallerUrl("0.6.99"), 100, new string('0', 64), "2026-11-25T00:00:00Z", new[] { "Синтетический пример обновления" });
            var notice = new UpdateAvailableWindow(release);
            // Install must not be IsDefault, so Enter alone can never accept an update.
            if (notice.Install.Content?.ToString() != "Обновить" || notice.Later.Content?.ToString() != "Позже" || !notice.Later.IsCancel || notice.Install.IsDefault)
                throw new InvalidOperationException("TEST_UPDATES_OPT_IN_ACTIONS_REQUIRED");
            // RaiseEvent runs the Click handlers without showing the window.
            notice.Later.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (notice.Accepted) throw new InvalidOperationException("TEST_UPDATES_LATER_MUST_NOT_INSTALL");
            var accepted = new UpdateAvailableWindow(release);
            accepted.Install.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!accepted.Accepted) throw new InvalidOperationException("TEST_UPDATES_EXPLICIT_ACCEPT_REQUIRED");
        }
        finally
        {
            var preview = Path.Combine(AppContext.BaseDirectory, "preview");
            // The recursive delete runs only when root sits directly inside "preview" and carries
            // the test prefix; otherwise the test throws instead. An exception thrown here
            // replaces any failure from the try block.
            if (Path.GetDirectoryName(root) != preview ||
                !Path.GetFileName(root).StartsWith("update-ui-", StringComparison.Ordinal))
                throw new InvalidOperationException("TEST_UPDATES_CLEANUP_PATH_REQUIRED");
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    private sealed class EmptyFeed : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Any request other than the expected manifest address throws, so the test fails if
            // the client contacts anything else.
            if (request.RequestUri?.AbsoluteUri != "https://fennevio.example/updates/windows/latest.json")
                throw new InvalidOperationException("TEST_UPDATES_UNEXPECTED_HTTP");
            // The manifest has a null release and a null signature, which the test expects to show
            // as "no updates".
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent("{\"schemaVersion\":1,\"release\":null,\"signature\":null}", Encoding.UTF8, "application/json") });
        }
    }
}
