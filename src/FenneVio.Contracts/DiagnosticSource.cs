/*
 * Immutable records summarising a diagnostic source: its counts, issue codes, compatibility groups
 * and an optional nested routing view.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneVio.Contracts;

/// <summary>
/// Omitted trailing arguments leave ConflictFields null rather than empty, VariantCount at zero and
/// Mode as "personal".
/// </summary>
public sealed record RoutingDiagnosticView(string Status, bool Selected, int RuleCount, string? ErrorCode, string? Vendor, IReadOnlyList<string>? ConflictFields = null, int VariantCount = 0, string Mode = "personal");
public sealed record DiagnosticSource(string Kind, string State, int Revision, int EntryCount, int NodeCount, int UnclassifiedEntryCount, int BlockedConnectionCount, int InformationalConnectionCount, IReadOnlyList<string> IssueCodes, string? LastErrorCode, IReadOnlyList<DiagnosticGroup> CompatibilityGroups, bool AllowHysteriaFingerprintFallback, RoutingDiagnosticView? Routing = null);
/// <summary>
/// Each group keeps a count alongside separate lists of blocking and informational issue codes.
/// </summary>
public sealed record DiagnosticGroup(int Count, CompatibilityView Structure, IReadOnlyList<string> BlockingIssueCodes, IReadOnlyList<string> InformationalIssueCodes);
