using System.Text.RegularExpressions;
using System.Windows;
using FenneVio.Contracts;

namespace FenneVio.App;

/// <summary>Window state shared by the MainWindow parts.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Latency results are cached by source id; a purely numeric key is a list position, never a
    /// source id, so it is dropped whenever the selection changes.
    /// </summary>
    private static readonly Regex latencyIndexKey = new("^[0-9]+$", RegexOptions.CultureInvariant);
    private readonly WindowMotion windowMotion;
    private CatalogView? catalog;
    private string? sourceFingerprint;
    private string? selectedSourceId;
    private string? selectedNodeId;
    private string? lastConnectionText;
    private IReadOnlyList<SiteCheckView>? siteChecks;
    private bool busy;
    private bool polling;
    private bool closingUi;
    private bool designPreview;
    private bool invalidNetworkSettings;
    private bool activityActive;
    private bool motionEnabled;
    private bool fullScreen;
    private int requestEpoch;
    private WindowState previousWindowState;
    private WindowState visibleState = WindowState.Normal;
    private WindowState beforeFullScreen = WindowState.Normal;
    private ResizeMode beforeFullScreenResize = ResizeMode.CanResize;

    /// <summary>
    /// The label names the active server and exactly the listed row with the same subscription and
    /// node id carries the marker.
    /// </summary>
    internal void VerifyActiveConnectionPresentation()
    {
        var active = catalog?.ActiveConnection;
        var rows = NodeList.Items.Cast<NodeRow>().ToArray();
        if (active is null || ActiveServerText.Visibility != Visibility.Visible || ActiveServerText.Label != active.Name
            || rows.Count(row => row.IsActive) != 1
            || rows.Any(row => row.IsActive != (row.SourceId == active.SourceId && row.Node.Id == active.NodeId)))
            throw new InvalidOperationException("TEST_ACTIVE_SERVER_PRESENTATION_FAILED");
    }
}
