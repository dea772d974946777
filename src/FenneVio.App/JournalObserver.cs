using System.IO;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.App;

/// <summary>
/// Turns the window's requests, replies and status into journal events: one entry per action and
/// per change of state, never one per poll above the debug level. Only allowlisted codes are kept.
/// </summary>
internal sealed class JournalObserver(AppJournal journal)
{
    private string? connectionState;
    private bool disconnectRequested, serviceWarned;
    private JournalAction previewAction = JournalAction.Import;
    private readonly Dictionary<string, string?> sourceErrors = [];
    private readonly Dictionary<string, int> compatibilityWarned = [], routingWarned = [];

    /// <summary>Operations outside the list (links, shutdown) are not journaled.</summary>
    private JournalAction? ActionOf(Request request) => request.Operation switch
    {
        "status" => JournalAction.None,
        "connect" => JournalAction.Connect,
        "disconnect" => JournalAction.Disconnect,
        "preview" => request.SourceId is null ? JournalAction.Import : JournalAction.Refresh,
        "local-create" or "local-append-preview" => JournalAction.Import,
        "compatibility-preview" => JournalAction.Compatibility,
        // A commit saves whatever the last preview prepared.
        "commit" => previewAction,
        "remove" or "local-remove-node-preview" => JournalAction.Remove,
        "routing-select" => JournalAction.Routing,
        _ => null
    };

    internal void Request(Request request)
    {
        if (ActionOf(request) is not { } action) return;
        if (request.Operation.EndsWith("preview", StringComparison.Ordinal)) previewAction = action;
        if (action == JournalAction.Connect) disconnectRequested = false;
        if (action == JournalAction.Disconnect) disconnectRequested = true;
        journal.Add(JournalKind.ActionStarted, action, null);
    }

    internal void Reply(Request request, Reply reply)
    {
        if (ActionOf(request) is not { } action) return;
        var mode = reply.Catalog?.ConnectionMode ?? "none";
        if (!reply.Ok) journal.Add(JournalKind.ActionFailed, action, reply.Code ?? "UNCLASSIFIED_ERROR", mode);
        else journal.Add(action == JournalAction.None ? JournalKind.StatusChecked : JournalKind.ActionCompleted, action, null, mode);
    }

    internal void CommunicationFailed(Exception exception) => journal.Add(JournalKind.CommunicationFailed, JournalAction.None,
        DesktopErrors.IsKnownCode(exception.Message) ? exception.Message : (exception.InnerException ?? exception) switch
        {
            TimeoutException or OperationCanceledException => "IPC_TIMEOUT",
            UnauthorizedAccessException => "IPC_ACCESS_DENIED",
            JsonException or InvalidDataException => "IPC_RESPONSE_INVALID",
            _ => "IPC_DISCONNECTED"
        });

    /// <summary>
    /// Compares each status with the previous one. The report supplies the allowlisted codes, the
    /// catalog the source ids and revisions (both list the sources in the same order).
    /// </summary>
    internal void Observe(CatalogView value, DiagnosticReport report)
    {
        var mode = report.ConnectionMode;
        if (report.ConnectionState != connectionState)
        {
            var previous = connectionState;
            connectionState = report.ConnectionState;
            var failure = report.FailureCode ?? report.ConnectionCode;
            switch (report.ConnectionState)
            {
                case "connecting": journal.Add(JournalKind.Connecting, JournalAction.None, null, mode); break;
                case "connected": journal.Add(JournalKind.Connected, JournalAction.None, null, mode); break;
                case "disconnecting": journal.Add(JournalKind.Disconnecting, JournalAction.None, null, mode); break;
                case "faulted": journal.Add(JournalKind.ConnectionFailed, JournalAction.None, failure, mode); break;
                // The first status after start-up records nothing for an idle connection.
                case "disconnected" when previous is not null:
                    if (previous == "connected" && !disconnectRequested) journal.Add(JournalKind.Interrupted, JournalAction.None, failure, mode);
                    else journal.Add(JournalKind.Disconnected, JournalAction.None, null, mode);
                    disconnectRequested = false;
                    break;
            }
        }
        var service = ServiceReadiness.Action(value) != ServiceAction.None;
        if (service && !serviceWarned) journal.Add(JournalKind.ServiceUnavailable, JournalAction.Service, report.ConnectionCode);
        serviceWarned = service;
        for (var i = 0; i < value.Sources.Count && i < report.Sources.Count; i++)
        {
            var (source, safe) = (value.Sources[i], report.Sources[i]);
            if (safe.LastErrorCode is { } error && sourceErrors.GetValueOrDefault(source.Id) != error)
                journal.Add(JournalKind.SourceFailed, JournalAction.Refresh, error);
            sourceErrors[source.Id] = safe.LastErrorCode;
            // Warnings are recorded once per source revision.
            if (safe.IssueCodes.Count > 0 && !(compatibilityWarned.TryGetValue(source.Id, out var warned) && warned == source.Revision))
            {
                compatibilityWarned[source.Id] = source.Revision;
                journal.Add(JournalKind.CompatibilityWarning, JournalAction.Compatibility, safe.IssueCodes[0]);
            }
            if (source.RoutingError is { } routing && !(routingWarned.TryGetValue(source.Id, out var routed) && routed == source.Revision))
            {
                routingWarned[source.Id] = source.Revision;
                journal.Add(JournalKind.RoutingWarning, JournalAction.Routing, SafeDiagnosticReport.SafeRoutingError(routing));
            }
        }
    }
}
