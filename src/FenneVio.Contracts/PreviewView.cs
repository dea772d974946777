/*
 * Immutable preview records hold diff counts by category, a node list and an announcement, with
 * routing profile and routing error optional and defaulting to null.
 */
using System.Collections.Generic;

namespace FenneVio.Contracts;

public sealed record DiffView(int Added, int Changed, int Removed, int Unsupported);

public sealed record PreviewView(
    string Id,
    string Title,
    string Kind,
    string State,
    DiffView Diff,
    IReadOnlyList<NodeView> Nodes,
    string Announcement,
    RoutingProfileView? Routing = null,
    string? RoutingError = null);
