using System.Text.Json.Serialization;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>The whole encrypted vault: the device id sent to providers and the saved sources.</summary>
public sealed class VaultDocument
{
    public string DeviceId { get; set; } = "";
    public List<Source> Sources { get; set; } = [];
}

/// <summary>One subscription or local group. A null Url marks a local group.</summary>
public sealed class Source
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "vpn";
    public string? Url { get; set; }
    public ParsedSubscription Current { get; set; } = new();
    /// <summary>The last unblocked version, kept while the provider reports a block.</summary>
    public ParsedSubscription? Previous { get; set; }
    public int Revision { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public DateTimeOffset? LastAttempt { get; set; }
    public DateTimeOffset? LastSuccess { get; set; }
    public DateTimeOffset? NextRefresh { get; set; }
    public string? LastErrorCode { get; set; }
    public bool AutoRefresh { get; set; }
    public bool SendDeviceId { get; set; }
    public bool PreserveUnsupportedUris { get; set; }
    public bool AllowHysteriaFingerprintFallback { get; set; }
    public bool UseProviderRouting { get; set; }
    public ProviderRoutingProfile? RoutingProfile { get; set; }
    public ProviderRoutingProfile? PreviousRoutingProfile { get; set; }
    /// <summary>Summaries (without policy) of the variants the user chose, newest first.</summary>
    public List<ProviderRoutingProfile> RoutingVariants { get; set; } = [];
    public string? RoutingMode { get; set; }
    public bool RoutingChoiceExplicit { get; set; }
    public string SubscriptionFormat { get; set; } = "auto";
    public string? ResolvedSubscriptionFormat { get; set; }

    /// <summary>"all_vpn" wins over a provider choice still set; a source without a choice uses personal rules.</summary>
    [JsonIgnore]
    public string EffectiveRoutingMode => RoutingMode == "all_vpn" ? "all_vpn" : UseProviderRouting ? "provider" : "personal";

    public SourceView View()
    {
        var metadata = Current.Metadata;
        var provider = EffectiveRoutingMode == "provider";
        // Variants seen in the latest fetch that were never chosen are listed after the chosen ones.
        // Before any choice, differences are shown against the first variant listed. A variant without
        // an error of its own carries null, so the app shows the subscription's error on its row.
        var listed = RoutingVariants.Concat(Current.RoutingVariants.Where(v => RoutingVariants.All(s => s.Hash != v.Hash))).ToArray();
        var baseline = RoutingProfile ?? listed.FirstOrDefault();
        var variants = listed.Select(v => new RoutingVariantView(v.Id, v.Name, v.Status, v.RuleCount, v.ErrorCode!, v.Vendor, v.Origins,
            provider && RoutingProfile?.Hash == v.Hash, baseline is null ? [] : SubscriptionRoutingReader.DifferenceFields(baseline.Json, v.Json))).ToArray();
        var usage = metadata.Upload is null && metadata.Download is null && metadata.Total is null && metadata.Expire is null ? null
            : new SubscriptionUsageView(metadata.Upload, metadata.Download, metadata.Total, metadata.Expire, metadata.UserInfoReceivedAt);
        return new(Id, Label.Length > 0 ? Label : metadata.Title, Kind, Current.State, LastSuccess, LastAttempt, NextRefresh, LastErrorCode, Url is not null, AutoRefresh, SendDeviceId,
            metadata.Announcement.Length > 0 ? metadata.Announcement : null, metadata.SupportUrl is not null, Revision, [.. Current.Nodes.Select(n => n.View(AllowHysteriaFingerprintFallback))],
            AllowHysteriaFingerprintFallback, RoutingProfile?.View(provider) ?? Current.RoutingProfile?.View(false), Current.RoutingError, Current.RoutingConflictFields, variants,
            EffectiveRoutingMode, usage, metadata.ProfileWebPageUrl is not null, SubscriptionFormat);
    }
}

/// <summary>One parsed response: servers, provider metadata, state and the routing found in it.</summary>
public sealed class ParsedSubscription
{
    public List<Node> Nodes { get; set; } = [];
    public Metadata Metadata { get; set; } = new();
    /// <summary>"ready", "unsupported", or a blocked state from SubscriptionStatus.</summary>
    public string State { get; set; } = "ready";
    /// <summary>What the user should know about the import (e.g. preserved unsupported entries).</summary>
    public string? Notice { get; set; }
    public bool HasRoutingDirective { get; set; }
    public bool RoutingOff { get; set; }
    public ProviderRoutingProfile? RoutingProfile { get; set; }
    public List<ProviderRoutingProfile> RoutingVariants { get; set; } = [];
    public string? RoutingError { get; set; }
    public string[] RoutingConflictFields { get; set; } = [];
}

/// <summary>Provider headers (or body comments). Null flags were not sent.</summary>
public sealed class Metadata
{
    public string Title { get; set; } = "";
    public string Announcement { get; set; } = "";
    public string? SupportUrl { get; set; }
    public string? ProfileWebPageUrl { get; set; }
    public int RefreshHours { get; set; } = 24;
    public bool AlwaysHwid { get; set; }
    public bool? PingOnOpen { get; set; }
    public bool? UpdateOnOpen { get; set; }
    public bool? AutoConnect { get; set; }
    public string? AutoConnectType { get; set; }
    public bool? ExpiryNotification { get; set; }
    public bool? HideSettings { get; set; }
    public long? Upload { get; set; }
    public long? Download { get; set; }
    public long? Total { get; set; }
    public long? Expire { get; set; }
    public DateTimeOffset? UserInfoReceivedAt { get; set; }
}

/// <summary>
/// One subscription response. NotModified answers a conditional request (304) and carries no body;
/// ETag and LastModified are the validators to send next time.
/// </summary>
public sealed record FetchResult(bool NotModified, byte[] Body, IReadOnlyDictionary<string, string> Headers, string? ETag, string? LastModified);

/// <summary>
/// The host's periodic check of the running session against the vault. A non-null code means the
/// source or node is gone or blocked, and the lease is stopped.
/// </summary>
public sealed record SessionCheck(string? InvalidationCode, bool ParametersPending)
{
    public TunnelRequest LeaseRequest(string lease) => InvalidationCode is null
        ? new TunnelRequest { Operation = "pulse", LeaseId = lease }
        : new TunnelRequest { Operation = "stop", LeaseId = lease, StopReason = "SOURCE_SESSION_INVALIDATED" };
}
