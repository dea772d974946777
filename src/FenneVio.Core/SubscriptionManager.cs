/*
 * Keeps the saved subscription sources in a vault document: local server groups, remote
 * subscription URLs, routing choices, and the connection data built from them. Every read or write
 * of the document happens while holding the single-permit semaphore `gate`, and each write loads,
 * changes and saves the whole document. Most changes take two steps: a preview method builds a
 * cloned candidate and parks it in `previews` with the revision it started from, then CommitAsync
 * checks that revision before swapping the candidate in. Fetching and routing preparation run with
 * the gate released, so the step that follows rechecks the revision or the device id. Concurrent
 * refreshes of one saved source share a single task through `flights`.
 */
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using FenneVio.Contracts;
namespace FenneVio.Core;

public sealed partial class SubscriptionManager
{
    public async Task<CatalogView> CreateLocalAsync(string label, string? kind = null, CancellationToken token = default)
    {
        // Only a null kind or the two listed kinds are accepted, and null is stored as "vpn".
        if (kind is not (null or "vpn" or "whitelist")) throw new ClientFault("KIND_INVALID", "Выберите VPN или БС.");
        // The label goes through Limits.Text with a cap of 120, and a label that comes back empty
        // is rejected.
        var title = Limits.Text(label, 120); if (title.Length == 0) throw new ClientFault("LABEL_REQUIRED", "Введите название группы.");
        // The 16-source cap is checked under the gate against the freshly loaded document. A new
        // local group starts at revision 1 with no nodes, is sanitized against the device id, and
        // is appended at the end of the list.
        await gate.WaitAsync(token); try { var document = await vault.LoadAsync(token); if (document.Sources.Count >= 16) throw new ClientFault("SOURCE_LIMIT", "Можно сохранить не более 16 источников."); var source = new Source { Label = title, Kind = kind ?? "vpn", PreserveUnsupportedUris = true, AllowHysteriaFingerprintFallback = true, Revision = 1 }; SanitizePublicText(source, document.DeviceId); document.Sources.Add(source); await vault.SaveAsync(document, token); return View(document); } finally { gate.Release(); }
    }
    // Local edits intentionally permit empty groups and update the same revision
    // currency used by remote providers.
    public async Task<PreviewView> PreviewRemoveLocalNodeAsync(string sourceId, string nodeId, CancellationToken token = default)
    {
        // Removal is shown as a preview and saved only by CommitAsync, so a maintainer can show
        // the diff first.
        await gate.WaitAsync(token);
        try
        {
            var existing = Find(await vault.LoadAsync(token), sourceId);
            // Only local groups (no Url) can be edited. A remote source gets its nodes from a
            // refresh.
            if (existing.Url is not null) throw new ClientFault("LOCAL_SOURCE_REQUIRED", "Серверы подписки изменяются при её обновлении.");
            var candidate = Clone(existing);
            // RemoveAll must remove exactly one node. Zero matches and duplicate ids both raise
            // NODE_NOT_FOUND.
            if (candidate.Current.Nodes.RemoveAll(n => n.Id == nodeId) != 1) throw new ClientFault("NODE_NOT_FOUND", "Сервер больше не находится в группе.");
            // The state is recomputed from the remaining nodes, so removing the last supported
            // node can turn the group "unsupported".
            candidate.Current.State = LocalState(candidate.Current.Nodes);
            // Previews older than 10 minutes are pruned before the cap of 8 is checked, so expired
            // entries never count against it.
            foreach (var stale in previews.Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray()) previews.Remove(stale);
            if (previews.Count >= 8) throw new ClientFault("PREVIEW_LIMIT", "Слишком много ожидающих просмотров.");
            var diff = Diff(existing.Current.Nodes, candidate.Current.Nodes, existing.AllowHysteriaFingerprintFallback);
            // PolicyOnly marks this as a local edit, so CommitAsync leaves fetch timestamps, error
            // code and next refresh untouched.
            var id = Guid.NewGuid().ToString("N"); previews[id] = new(candidate, existing.Id, existing.Revision, DateTimeOffset.UtcNow, diff, PolicyOnly: true);
            return new(id, candidate.View().Title, candidate.Kind, candidate.Current.State, diff, [.. candidate.Current.Nodes.Select(n => n.View(candidate.AllowHysteriaFingerprintFallback))], candidate.Current.Metadata.Announcement);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Derives a local group's state from its nodes alone. An empty list is "ready", because empty
    /// groups are allowed. Nodes that carry an UnsupportedUri are ignored, and if every node is
    /// such a node the result is "unsupported". If every remaining node's host maps to a
    /// ServicePlaceholder state, that shared state is returned, and several distinct states give
    /// "service_blocked". Example: two active nodes both mapping to the same state return that
    /// state. One placeholder node next to one ordinary node returns "ready".
    /// </summary>
    internal static string LocalState(List<Node> nodes)
    {
        if (nodes.Count == 0) return "ready";
        var active = nodes.Where(n => n.UnsupportedUri.Length == 0).ToArray();
        if (active.Length == 0) return "unsupported";
        if (active.All(n => ServicePlaceholder.State(n.Host) is not null)) { var states = active.Select(n => ServicePlaceholder.State(n.Host)!).Distinct(StringComparer.Ordinal).ToArray(); return states.Length != 1 ? "service_blocked" : states[0]; }
        return "ready";
    }
    /// <summary>
    /// Persistence for the single document that holds every source and the device id.
    /// </summary>
    private readonly IVault vault;
    private readonly ISubscriptionFetcher fetcher;
    private readonly IRoutingProfilePreparer routing;
    /// <summary>
    /// One permit serializes all access to the vault and to `previews`. That dictionary is not
    /// thread-safe and is only touched while this is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Pending previews keyed by a random 32-hex-digit id. They are dropped after commit, after 10
    /// minutes, or when their source changes.
    /// </summary>
    private readonly Dictionary<string, Pending> previews = [];
    /// <summary>
    /// In-flight refresh previews keyed by source id, so concurrent callers share one fetch. This
    /// map is used outside the gate, which is why it is a concurrent dictionary.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<PreviewView>>> flights = new();
    public SubscriptionManager(IVault vault, ISubscriptionFetcher fetcher, IRoutingProfilePreparer? routingPreparer = null)
    {
        this.vault = vault;
        this.fetcher = fetcher;
        // With no preparer supplied, a RoutingProfilePreparer is built with a null argument.
        routing = routingPreparer ?? new RoutingProfilePreparer(null);
    }
    public async Task<CatalogView> StatusAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token); try { return View(await vault.LoadAsync(token)); } finally { gate.Release(); }
    }
    /// <summary>
    /// Returns the node's connection URI only when the source is usable. The checks run in this
    /// order: "unsupported" gives NO_COMPATIBLE_NODES, any other non-ready state gives
    /// SUBSCRIPTION_BLOCKED, then expiry.
    /// </summary>
    public async Task<string> ConnectionUriAsync(string sourceId, string nodeId, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            var doc = await vault.LoadAsync(token);
            var source = Find(doc, sourceId);
            if (source.Current.State == "unsupported") throw new ClientFault("NO_COMPATIBLE_NODES", "В подписке нет поддерживаемых узлов. Сохранённые неизвестные URI не запускаются.");
            if (source.Current.State != "ready") throw new ClientFault("SUBSCRIPTION_BLOCKED", "Сервер заблокировал подписку. Обновите её после восстановления доступа.");
            // An Expire of 0 or null means no expiry. A positive Unix-seconds value at or before
            // now counts as expired.
            if (source.Current.Metadata.Expire is > 0 and var expire && expire <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new ClientFault("SUBSCRIPTION_EXPIRED", "Указанный сервером срок подписки истёк. Обновите подписку после продления.");
            var node = source.Current.Nodes.Find(n => n.Id == nodeId) ?? throw new ClientFault("NODE_NOT_FOUND", "Узел больше не доступен в подписке.");
            return TunnelNode.ToUri(node, source.AllowHysteriaFingerprintFallback);
        }
        finally { gate.Release(); }
    }
    public async Task<ServerLatencyTarget[]> LatencyTargetsAsync(string sourceId, CancellationToken token = default, string method = "proxy_get")
    {
        // The method is validated before taking the gate, so a bad value never waits on the lock.
        if (method is not "proxy_get" and not "tcp") throw new ClientFault("LATENCY_METHOD_INVALID", "Выберите способ проверки пинга.");
        await gate.WaitAsync(token);
        try
        {
            var document = await vault.LoadAsync(token);
            var source = Find(document, sourceId);
            if (source.Current.State != "ready") throw new ClientFault("SUBSCRIPTION_BLOCKED", "Подписка недоступна.");
            if (source.Current.Metadata.Expire is > 0 and var expire && expire <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new ClientFault("SUBSCRIPTION_EXPIRED", "Срок подписки истёк.");
            // Nodes with blocking compatibility issues are skipped and at most 512 targets are
            // returned, in saved order. Only "proxy_get" carries a full URI. "tcp" gets null and
            // probes just the host and port.
            return source.Current.Nodes.Where(n => !CompatibilityStatus.HasBlockingIssues(n.View(source.AllowHysteriaFingerprintFallback))).Take(512)
                .Select(n => new ServerLatencyTarget(n.Id, n.Host, n.Port, n.Protocol, method == "proxy_get"
                    ? TunnelNode.ToUri(n, source.AllowHysteriaFingerprintFallback) : null)).ToArray();
        }
        finally { gate.Release(); }
    }
    // Returns the secret, node-specific VPN URI and mode-specific policy. Direct/VPN never borrows provider rules.
    public async Task<(string ConnectionText, NetworkSettings NetworkSettings)> ConnectionPlanAsync(string sourceId, string nodeId, NetworkSettings? settings, bool useTun, CancellationToken token = default)
    {
        // The same readiness, expiry and node checks as ConnectionUriAsync run here, except that
        // "unsupported" is reported as SUBSCRIPTION_BLOCKED.
        await gate.WaitAsync(token);
        try
        {
            var source = Find(await vault.LoadAsync(token), sourceId);
            if (source.Current.State != "ready") throw new ClientFault("SUBSCRIPTION_BLOCKED", "Подписка недоступна.");
            if (source.Current.Metadata.Expire is > 0 and var expire && expire <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new ClientFault("SUBSCRIPTION_EXPIRED", "Срок подписки истёк.");
            var node = source.Current.Nodes.Find(n => n.Id == nodeId) ?? throw new ClientFault("NODE_NOT_FOUND", "Узел не найден.");
            // Any provider routing the caller passed in is cleared, so provider policy can only
            // come from the source's accepted profile.
            var effective = (settings ?? new()) with { ProviderRouting = null };
            // "all_vpn" takes precedence over provider routing, even when UseProviderRouting is
            // still true.
            if (source.EffectiveRoutingMode == "all_vpn") effective = effective.AllVpn();
            else if (source.UseProviderRouting && source.RoutingProfile is { } acceptedProfile)
            {
                // An accepted profile that is not compiled, or has no policy, fails instead of
                // falling back to personal rules.
                if (acceptedProfile.Status != "compiled" || acceptedProfile.Policy is null) throw SubscriptionRoutingReader.Fault("ROUTING_NOT_READY");
                // With a provider policy, the caller's own rules are emptied so the two never mix.
                effective = effective with { ProviderRouting = acceptedProfile.Policy, Rules = [] };
            }
            return (TunnelNode.ToUri(node, source.AllowHysteriaFingerprintFallback), effective.Checked(useTun));
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Keeps the two-argument form. No variant id and no mode means the active profile when
    /// useProvider is true.
    /// </summary>
    public Task SelectRoutingAsync(string sourceId, bool useProvider, CancellationToken token = default) => SelectRoutingVariantAsync(sourceId, useProvider, null, token);
    public async Task SelectRoutingVariantAsync(string sourceId, bool useProvider, string? variantId, CancellationToken token = default, string? mode = null)
    {
        // A null mode accepts either flag. "all_vpn" and "personal" require useProvider to be
        // false, and "provider" requires it to be true. Any other combination raises
        // ROUTING_CHOICE_REQUIRED.
        if (mode is not (null or "all_vpn" or "personal" or "provider") || (mode is "all_vpn" or "personal" && useProvider) || (mode == "provider" && !useProvider)) throw new ClientFault("ROUTING_CHOICE_REQUIRED", "Выберите режим маршрутизации.");
        ProviderRoutingProfile? selected = null;
        Source snapshot; string deviceId;
        await gate.WaitAsync(token);
        try
        {
            var document = await vault.LoadAsync(token);
            var source = Find(document, sourceId);
            // A clone is taken so the slow preparation below works on a private copy while the
            // gate is released.
            snapshot = Clone(source); deviceId = document.DeviceId;
            if (useProvider)
            {
                // Without a variant id the choice is ambiguous when several saved variants exist
                // and the active profile is not compiled.
                if (string.IsNullOrEmpty(variantId) && snapshot.RoutingVariants.Count > 1 && snapshot.RoutingProfile?.Status != "compiled") throw SubscriptionRoutingReader.Fault("ROUTING_NOT_READY");
                // Resolution order: with no variant id, use the active profile and then the
                // profile parsed with the current data. If the id matches the active profile, use
                // it. Otherwise use the first match among the saved variants, then among the
                // current variants. No match gives ROUTING_NOT_READY.
                selected = (string.IsNullOrEmpty(variantId) ? snapshot.RoutingProfile ?? snapshot.Current.RoutingProfile : snapshot.RoutingProfile?.Id == variantId ? snapshot.RoutingProfile : snapshot.RoutingVariants.Concat(snapshot.Current.RoutingVariants).FirstOrDefault(p => p.Id == variantId)) ?? throw SubscriptionRoutingReader.Fault("ROUTING_NOT_READY");
                if (snapshot.Current.State != "ready") throw new ClientFault("SUBSCRIPTION_BLOCKED", "Подписка недоступна.");
            }
        }
        finally { gate.Release(); }

        // Preparation runs outside the gate because it may be slow. A null selection (personal or
        // all_vpn) matches neither pattern and is skipped.
        if (selected is { Status: not "compiled" } or { Policy: null }) selected = await routing.PrepareAsync(selected!, token);

        await gate.WaitAsync(token);
        try
        {
            var document = await vault.LoadAsync(token);
            var source = Find(document, sourceId);
            // A different device id or revision means the document changed during preparation, so
            // the prepared result is discarded rather than applied to a newer source.
            if (deviceId != document.DeviceId || snapshot.Revision != source.Revision) throw new ClientFault("PREVIEW_STALE", "Подписка изменилась во время подготовки. Выберите профиль ещё раз.");
            if (selected is not null)
            {
                if (selected.Status != "compiled" || selected.Policy is null) throw SubscriptionRoutingReader.Fault("ROUTING_NOT_READY");
                // An empty id gets a fresh one, so the variant list below can deduplicate by id.
                if (selected.Id.Length == 0) selected.Id = Guid.NewGuid().ToString("N");
                // The previous profile is replaced only when the hash changes, so selecting the
                // same profile again keeps the older fallback.
                if (source.RoutingProfile?.Hash != selected.Hash) source.PreviousRoutingProfile = source.RoutingProfile;
                source.RoutingProfile = selected;
                source.RoutingVariants.RemoveAll(p => p.Id == selected.Id);
                // The selected variant goes first in the list without its policy. Only
                // RoutingProfile keeps the full compiled policy.
                var summary = Clone(selected); summary.Policy = null; source.RoutingVariants.Insert(0, summary);
            }
            // The revision bump makes any earlier preview of this source stale in CommitAsync.
            // Pending previews of this source are also dropped outright.
            source.UseProviderRouting = useProvider; source.RoutingMode = mode ?? (useProvider ? "provider" : "personal"); source.RoutingChoiceExplicit = true; source.Revision++;
            InvalidateRoutingPreviews(sourceId);
            await vault.SaveAsync(document, token);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Must run under the gate, since it mutates `previews`.
    /// </summary>
    private void InvalidateRoutingPreviews(string sourceId)
    {
        foreach (var key in previews.Where(p => p.Value.ExistingId == sourceId).Select(p => p.Key).ToArray()) previews.Remove(key);
    }
    /// <summary>
    /// Produces a stable hash of the core config that a URI compiles to. Single() requires the URI
    /// to parse to exactly one node, and it throws for zero or several. The compiled JSON is
    /// rewritten with sorted keys before hashing, so property order does not change the result.
    /// Convert.ToHexString returns 64 upper-case hex digits.
    /// </summary>
    public static string ConnectionFingerprint(string uri)
    {
        var node = SubscriptionParser.Parse(Encoding.UTF8.GetBytes(uri)).Nodes.Single();
        using var compiled = CoreConfigCompiler.CompileStatic(node, false);
        using var document = JsonDocument.Parse(compiled.Content);
        using var buffer = new MemoryStream();
        try
        {
            using (var writer = new Utf8JsonWriter(buffer)) WriteCanonical(document.RootElement, writer);
            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // hashed. The checked cast throws rather than wrapping past int.MaxValue.
            return Convert.ToHexString(SHA256.HashData(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length))));
        }
        finally { CryptographicOperations.ZeroMemory(buffer.GetBuffer()); }
    }
    /// <summary>
    /// Writes JSON in a canonical form. Object properties are sorted by ordinal name at every
    /// depth, array order is kept, and scalars are copied unchanged. Example: {"b":1,"a":[2,1]} is
    /// written as {"a":[2,1],"b":1}.
    /// </summary>
    private static void WriteCanonical(JsonElement element, Utf8JsonWriter writer)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(property.Value, writer);
            }
            writer.WriteEndObject();
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in element.EnumerateArray()) WriteCanonical(item, writer);
            writer.WriteEndArray();
        }
        else element.WriteTo(writer);
    }
    // A failed check is not a proof of unrelated revocation unless the same source/node can no longer be resolved.
    public async Task<SessionCheck> CheckSessionAsync(string sourceId, string nodeId, string fingerprint, CancellationToken token = default)
    {
        // When the node still resolves, the result carries no code and a flag that is true if the
        // fingerprint no longer matches the given one.
        try
        {
            var uri = await ConnectionUriAsync(sourceId, nodeId, token);
            return new SessionCheck(null, ConnectionFingerprint(uri) != fingerprint);
        }
        catch (ClientFault fault) when (fault.Code is "SOURCE_NOT_FOUND" or "NODE_NOT_FOUND" or "SUBSCRIPTION_EXPIRED" or "SUBSCRIPTION_BLOCKED" or "TUNNEL_NODE_UNSUPPORTED" or "TUNNEL_MODEL_MISMATCH" or "CORE_COMPILE_UNSUPPORTED")
        {
            // These codes mean the source or node can no longer be used, and they are passed
            // through with the flag false.
            return new SessionCheck(fault.Code, false);
        }
        catch (ClientFault)
        {
            // Any other ClientFault is folded into a generic code. Exceptions that are not
            // ClientFault propagate.
            return new SessionCheck("SOURCE_SESSION_CHECK_FAILED", false);
        }
    }
    public async Task<PreviewView> PreviewAsync(Request request, CancellationToken token = default)
    {
        // Local appends and explicit format changes always run on their own, because their results
        // depend on request content and not only on the source.
        if (request.Operation == "local-append-preview" || request.SubscriptionFormat is not null) return await PreviewCoreAsync(request, token);
        if (request.SourceId is null) return await PreviewCoreAsync(request, token);
        // Lazy makes the factory start PreviewCoreAsync only once even if GetOrAdd races. The
        // shared work runs with the first caller's token and request.
        var task = flights.GetOrAdd(request.SourceId, _ => new Lazy<Task<PreviewView>>(() => PreviewCoreAsync(request, token)));
        var shared = task.Value;
        // The continuation observes the exception and removes the entry only if it still holds
        // this same Lazy, so a newer flight for the same source is not evicted.
        _ = shared.ContinueWith(completed => { _ = completed.Exception; flights.TryRemove(new KeyValuePair<string, Lazy<Task<PreviewView>>>(request.SourceId, task)); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Each caller waits with its own token. Cancelling one waiter does not stop the shared
        // work.
        return await shared.WaitAsync(token);
    }
    /// <summary>
    /// Previews a local append, a refresh of a saved subscription (by SourceId) or a new
    /// subscription URL. Fetching and parsing run outside the gate. A refresh that fails records the
    /// failure on the saved source, and a block the provider confirms is saved at once and thrown.
    /// An "auto" format not yet resolved tries Xray JSON first and keeps it only when the answer
    /// brings auto-selection or a confirmed state; otherwise the original format is fetched.
    /// </summary>
    private async Task<PreviewView> PreviewCoreAsync(Request request, CancellationToken token)
    {
        Source? existing = null; string deviceId;
        await gate.WaitAsync(token);
        try
        {
            var document = await vault.LoadAsync(token); deviceId = document.DeviceId;
            if (request.Operation == "local-append-preview")
            {
                // An empty SourceId becomes "", which Find reports as SOURCE_NOT_FOUND.
                var local = Find(document, request.SourceId ?? "");
                if (local.Url is not null) throw new ClientFault("LOCAL_SOURCE_REQUIRED", "Серверы подписки изменяются при её обновлении.");
                var content = Encoding.UTF8.GetBytes(request.Content ?? "");
                ParsedSubscription added;
                // The pasted text may contain credentials, so its UTF-8 copy is zeroed even when
                // parsing throws.
                try { added = SubscriptionParser.Parse(content, null, local.PreserveUnsupportedUris); } finally { CryptographicOperations.ZeroMemory(content); }
                if (added.HasRoutingDirective) throw new ClientFault("LOCAL_ROUTING_UNSUPPORTED", "Маршрутизация подписки не добавляется в локальную группу.");
                // The new nodes are appended to a clone, so the saved group is untouched until
                // commit.
                var appended = Clone(local); appended.Current.Nodes.AddRange(added.Nodes); appended.Current.State = LocalState(appended.Current.Nodes);
                SanitizePublicText(appended, deviceId);
                return StorePreviewLocked(appended, local, added.Notice);
            }
            // The clone is taken under the gate so the fetch below can use the source after the
            // gate is released.
            if (request.SourceId is not null && (existing = Clone(Find(document, request.SourceId))).Url is null) throw new ClientFault("SUBSCRIPTION_URL_INVALID", "У локальной группы нет ссылки обновления.");
        }
        finally { gate.Release(); }
        // Kind is validated only for new subscriptions, because a refresh keeps the saved kind.
        if (existing is null && request.Kind is not (null or "vpn" or "whitelist")) throw new ClientFault("KIND_INVALID", "Выберите VPN или БС.");
        // A saved source always uses its stored URL, and the request URL is used only for new
        // subscriptions.
        var url = existing?.Url ?? request.Url?.Trim() ?? throw new ClientFault("SUBSCRIPTION_URL_INVALID", "Введите ссылку подписки.");
        SubscriptionFetcher.ValidateUrl(url);
        // Precedence is the request's format, then the saved format, then "auto".
        var requested = request.SubscriptionFormat ?? existing?.SubscriptionFormat ?? "auto";
        if (requested is not ("auto" or "original" or "xray_json")) throw new ClientFault("SUBSCRIPTION_FORMAT_INVALID", "Неизвестный формат подписки.");
        // A format chosen in this request drops the resolution and the validators of the old one.
        var resolved = request.SubscriptionFormat is null ? existing?.ResolvedSubscriptionFormat : null;
        // Example: requested "auto" with nothing resolved gives "original". Requested "auto" with
        // "xray_json" already resolved gives "xray_json".
        var format = CandidateFormat(new Source { SubscriptionFormat = requested, ResolvedSubscriptionFormat = resolved });
        var preserve = existing?.PreserveUnsupportedUris ?? request.PreserveUnsupportedUris;
        // The conditional binds last: if the saved flag (or, for a new source, the request flag)
        // is true the device id is sent, otherwise an empty string.
        var device = existing?.SendDeviceId ?? request.SendDeviceId ? deviceId : "";
        FetchResult? fetched = null; ParsedSubscription? parsed = null;
        try
        {
            // Probing happens only while "auto" is unresolved. Its outcome is then stored in
            // ResolvedSubscriptionFormat so later refreshes skip it.
            var probing = requested == "auto" && resolved is null;
            if (probing)
            {
                try
                {
                    // The trial fetch sends no validators, so a 304 answer leaves the candidate
                    // null.
                    var trial = await fetcher.FetchAsync(SubscriptionRequestFormat.Url(url, "xray_json"), device, null, null, token);
                    var candidate = trial.NotModified ? null : SubscriptionParser.Parse(trial.Body, trial.Headers, preserve);
                    // Faults from the trial are swallowed, and the normal fetch below decides the
                    // outcome.
                    if (candidate is not null && (HasAutomaticSelection(candidate) || KnownBlockingState(candidate))) { fetched = trial; parsed = candidate; format = "xray_json"; }
                }
                catch (ClientFault) { }
            }
            // Validators are sent only for the format they were received with.
            var conditional = existing is not null && request.SubscriptionFormat is null && !probing;
            // This is skipped when the probe already supplied the response.
            fetched ??= await fetcher.FetchAsync(SubscriptionRequestFormat.Url(url, format), device, conditional ? existing!.ETag : null, conditional ? existing!.LastModified : null, token);
            // A 304 is accepted only for a conditional request that actually sent an ETag or
            // Last-Modified.
            if (fetched.NotModified && (!conditional || existing!.ETag is null && existing.LastModified is null)) throw new ClientFault("UNEXPECTED_304", "Сервер ответил «не изменено», хотя сохранённой версии нет.");
            // A kept probe result is reused rather than parsed again. On a 304, parsed stays null.
            if (!fetched.NotModified) parsed ??= SubscriptionParser.Parse(fetched.Body, fetched.Headers, preserve);
            // A refresh without one supported server, and no confirmed block, keeps the saved servers.
            if (existing is not null && parsed is not null && !KnownBlockingState(parsed) && parsed.Nodes.All(n => n.UnsupportedUri.Length > 0)) throw new ClientFault("NO_COMPATIBLE_UPDATE", "В ответе нет поддерживаемых серверов. Сохранённые серверы оставлены.");
        }
        catch (ClientFault fault) when (existing is not null)
        {
            // The failure is written to a fresh load of the document, because the clone may be
            // stale. The next refresh is set 30 minutes out. If the source was removed meanwhile,
            // Find's SOURCE_NOT_FOUND is thrown instead of the original fault.
            await gate.WaitAsync(token);
            try { var document = await vault.LoadAsync(token); RecordFetchFailure(Find(document, existing.Id), fault.Code); await vault.SaveAsync(document, token); } finally { gate.Release(); }
            throw;
        }
        await gate.WaitAsync(token);
        try
        {
            // A confirmed block or expiry on a refresh is saved at once without a preview, and the
            // caller receives the matching fault.
            if (existing is not null && parsed is not null && KnownBlockingState(parsed))
            {
                // An expiry in the past without a blocked state is a confirmed expiry.
                var state = SubscriptionStatus.IsBlocked(parsed.State) ? parsed.State : "expired";
                // The source is found again in a fresh load, because the document may have changed
                // during the fetch.
                var document = await vault.LoadAsync(token); var stored = Find(document, existing.Id);
                ApplyConfirmedBlockLocked(stored, state, BlockFault(state).Code, parsed.Metadata); SanitizePublicText(stored, document.DeviceId);
                await vault.SaveAsync(document, token);
                throw BlockFault(state);
            }
            Source result;
            // New sources start from the request's settings. Fingerprint fallback defaults to off
            // when unspecified.
            if (existing is null) result = new Source { Url = url, Kind = request.Kind ?? "vpn", Label = Limits.Text(request.Label, 120), SendDeviceId = request.SendDeviceId, AutoRefresh = request.AutoRefresh, PreserveUnsupportedUris = preserve, AllowHysteriaFingerprintFallback = request.AllowHysteriaFingerprintFallback ?? false, Current = parsed! };
            else
            {
                // A refresh starts from the clone, keeping its id, label, settings and revision.
                result = Clone(existing);
                // A 304 refreshes only the usage figures and links the headers carry.
                if (parsed is null) SubscriptionParser.MergeDisplayMetadata(result.Current.Metadata, fetched!.Headers);
                else { PreserveIds(existing.Current.Nodes, parsed.Nodes); result.Current = parsed; }
            }
            // Validators are replaced only after a full body. A 304 keeps the ones already stored.
            if (parsed is not null) { result.ETag = fetched!.ETag; result.LastModified = fetched.LastModified; }
            // The resolved format is stored only for "auto". An explicit format clears it.
            result.SubscriptionFormat = requested; result.ResolvedSubscriptionFormat = requested == "auto" ? format : null;
            SanitizePublicText(result, deviceId);
            return StorePreviewLocked(result, existing, result.Current.Notice);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Keeps the candidate until commit; call it holding the gate. Previews older than 10 minutes
    /// are pruned before the cap of 8 is enforced.
    /// </summary>
    private PreviewView StorePreviewLocked(Source candidate, Source? existing, string? notice)
    {
        foreach (var stale in previews.Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray()) previews.Remove(stale);
        if (previews.Count >= 8) throw new ClientFault("PREVIEW_LIMIT", "Слишком много ожидающих просмотров.");
        // A new source is diffed against an empty list, so every node counts as added.
        var diff = Diff(existing?.Current.Nodes ?? [], candidate.Current.Nodes, candidate.AllowHysteriaFingerprintFallback);
        // New sources record revision 0 and no existing id, which sends CommitAsync down the add
        // path.
        var id = Guid.NewGuid().ToString("N"); previews[id] = new(candidate, existing?.Id, existing?.Revision ?? 0, DateTimeOffset.UtcNow, diff);
        // The parser notice and the announcement are joined with a newline, and null or empty
        // parts are dropped.
        var announcement = string.Join("\n", new[] { notice, candidate.Current.Metadata.Announcement }.Where(t => !string.IsNullOrEmpty(t)));
        return new(id, candidate.View().Title, candidate.Kind, candidate.Current.State, diff, [.. candidate.Current.Nodes.Select(n => n.View(candidate.AllowHysteriaFingerprintFallback))], announcement, candidate.Current.RoutingProfile?.View(false), candidate.Current.RoutingError);
    }

    private static void SanitizePublicText(Source source, string deviceId)
    {
        var privateSecrets = source.Current.Nodes
            .SelectMany(n => n.PrivateValues()).Append(deviceId)
            .ToHashSet(StringComparer.Ordinal);
        var secrets = privateSecrets.ToList(); Uri? origin = null;
        if (source.Url is string sourceUrl && Uri.TryCreate(sourceUrl, UriKind.Absolute, out var parsedSource))
        {
            origin = parsedSource;
            secrets.Add(sourceUrl);
            secrets.AddRange(parsedSource.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).Where(s => s.Length >= 8));
            secrets.AddRange(parsedSource.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).Select(p => Uri.UnescapeDataString(p[1])).Where(s => s.Length >= 8));
        }
        // Empty values are skipped because string.Replace throws on an empty search string, and
        // Distinct avoids repeating the same pass.
        foreach (var secret in secrets.Where(s => s.Length > 0).Distinct())
        {
            source.Label = source.Label.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            source.Current.Metadata.Title = source.Current.Metadata.Title.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            source.Current.Metadata.Announcement = source.Current.Metadata.Announcement.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            foreach (var node in source.Current.Nodes) node.Name = node.Name.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            if (source.RoutingProfile is { } sourceRouting) sourceRouting.Name = sourceRouting.Name.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            if (source.Current.RoutingProfile is { } currentRouting) currentRouting.Name = currentRouting.Name.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            foreach (var variant in source.RoutingVariants.Concat(source.Current.RoutingVariants)) variant.Name = variant.Name.Replace(secret, "[скрыто]", StringComparison.Ordinal);
            // A support or profile link containing a secret is removed, unless ReusesOrigin allows
            // it.
            if (source.Current.Metadata.SupportUrl?.Contains(secret, StringComparison.Ordinal) == true && !ReusesOrigin(source.Current.Metadata.SupportUrl, ref origin, ref privateSecrets, secret)) source.Current.Metadata.SupportUrl = null;
            if (source.Current.Metadata.ProfileWebPageUrl?.Contains(secret, StringComparison.Ordinal) == true && !ReusesOrigin(source.Current.Metadata.ProfileWebPageUrl, ref origin, ref privateSecrets, secret)) source.Current.Metadata.ProfileWebPageUrl = null;
        }
    }
    /// <summary>
    /// A link may keep a secret only if the secret came from the subscription URL (not a node value
    /// or the device id) and the link is https on the same host (IDN form, case-insensitive) and
    /// port as that URL. Both ref arguments are only read.
    /// </summary>
    private static bool ReusesOrigin(string link, ref Uri? origin, ref HashSet<string> privateSecrets, string secret) => !privateSecrets.Contains(secret) && origin is not null && Uri.TryCreate(link, UriKind.Absolute, out var parsed) && parsed.Scheme == "https" && parsed.IdnHost.Equals(origin.IdnHost, StringComparison.OrdinalIgnoreCase) && parsed.Port == origin.Port;
    /// <summary>
    /// Builds the catalog from the document. Only the source list varies, and all other fields are
    /// fixed values.
    /// </summary>
    private static CatalogView View(VaultDocument doc) => new(Protocol.AppVersion, false, "disconnected", "Сетевой модуль следующего этапа ещё не установлен. Подключение недоступно.", [.. doc.Sources.Select(s => s.View())], "LEGACY", "none", null, "NOT_REQUIRED", null, null, null, "NOT_REQUESTED", null, false, null);
    /// <summary>
    /// A stored resolution wins when it is one of the two concrete formats. Otherwise "xray_json"
    /// is used only when it was requested explicitly, and "auto" or "original" fall back to
    /// "original".
    /// </summary>
    internal static string CandidateFormat(Source source)
    {
        var resolved = source.ResolvedSubscriptionFormat;
        if (resolved is not ("original" or "xray_json"))
            resolved = source.SubscriptionFormat == "xray_json"
                ? "xray_json"
                : "original";
        return resolved;
    }
    internal static bool HasAutomaticSelection(ParsedSubscription parsed) => parsed.Nodes.Any(n => n.AutoSelection is not null);
    /// <summary>
    /// A source is confirmed blocked either by a blocked state or by a positive Expire at or before
    /// now.
    /// </summary>
    internal static bool KnownBlockingState(ParsedSubscription parsed) => SubscriptionStatus.IsBlocked(parsed.State) || parsed.Metadata.Expire is > 0 and var expire && expire <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Carries node ids from the old list to new nodes with the same Identity. Duplicates are
    /// matched in order through a queue. Example: old ids A and B share one identity and the new
    /// list has three such nodes, so they become A, B and the third keeps its parsed id.
    /// </summary>
    private static void PreserveIds(List<Node>? old, List<Node> current)
    {
        var lookup = (old ?? []).GroupBy(n => n.Identity).ToDictionary(g => g.Key, g => new Queue<Node>(g));
        foreach (var node in current) if (lookup.TryGetValue(node.Identity, out var ids) && ids.Count > 0) node.Id = ids.Dequeue().Id;
    }
    /// <summary>
    /// Counts four things: nodes added (id not in the old list), nodes changed (same id, different
    /// ContentHash), nodes removed, and new nodes with blocking compatibility issues under the
    /// given fallback flag. Old ids must be unique, because ToDictionary throws on a duplicate.
    /// </summary>
    private static DiffView Diff(List<Node> old, List<Node> current, bool allowHyFingerprintFallback = false)
    {
        var prior = old.ToDictionary(n => n.Id);
        return new(current.Count(n => !prior.ContainsKey(n.Id)), current.Count(n => prior.TryGetValue(n.Id, out var p) && p.ContentHash != n.ContentHash), old.Count(n => current.All(c => c.Id != n.Id)), current.Count(n => CompatibilityStatus.HasBlockingIssues(n.View(allowHyFingerprintFallback))));
    }
    /// <summary>
    /// A deep copy made by a JSON round trip with Protocol.Json, so only the members that
    /// serializer writes are copied.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Protocol.Json), Protocol.Json)!;
    /// <summary>
    /// A failed fetch is retried in 30 minutes, whatever RefreshHours says.
    /// </summary>
    private static void RecordFetchFailure(Source source, string code)
    {
        source.LastAttempt = DateTimeOffset.UtcNow; source.LastErrorCode = code; source.NextRefresh = DateTimeOffset.UtcNow.AddMinutes(30);
    }
    /// <summary>
    /// Maps a blocked state to the code shown to the user. Any state not listed becomes
    /// SUBSCRIPTION_SERVICE_BLOCKED.
    /// </summary>
    private static ClientFault BlockFault(string state) => state switch
    {
        "device_limit" => new ClientFault("HWID_LIMIT_REACHED", "Сервер подтвердил превышение лимита устройств. Подписка сохранена; обновите её после восстановления доступа."),
        "expired" => new ClientFault("SUBSCRIPTION_EXPIRED", "Сервер подтвердил истечение подписки. Обновите её после продления."),
        "traffic_limit" => new ClientFault("BS_TRAFFIC_LIMIT_REACHED", "Сервер сообщил об исчерпании БС-трафика. Других рабочих подключений в ответе нет."),
        _ => new ClientFault("SUBSCRIPTION_SERVICE_BLOCKED", "Сервер сообщил об ограничениях подписки. Данные сохранены для последующего обновления.")
    };
    /// <summary>
    /// Call this holding the gate. A snapshot is taken only when the current data is not already
    /// blocked, so repeated blocks keep the last working version in Previous. The nodes stay as
    /// they were and only the state and, when given, the metadata change. Validators are cleared so
    /// the next refresh fetches a full body, and the revision bump makes open previews stale.
    /// </summary>
    private void ApplyConfirmedBlockLocked(Source source, string state, string code, Metadata? metadata = null)
    {
        if (!SubscriptionStatus.IsBlocked(state)) throw new InvalidOperationException("CONFIRMED_BLOCK_REQUIRED");
        if (!SubscriptionStatus.IsBlocked(source.Current.State)) source.Previous = Clone(source.Current);
        var blocked = Clone(source.Current); blocked.State = state;
        if (metadata is not null) blocked.Metadata = Clone(metadata);
        source.Current = blocked;
        RecordFetchFailure(source, code);
        source.ETag = null; source.LastModified = null; source.Revision++;
        InvalidateRoutingPreviews(source.Id);
    }

    public async Task<PreviewView> PreviewCompatibilityAsync(string sourceId, bool allowFallback, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            var existing = Find(await vault.LoadAsync(token), sourceId);
            var candidate = JsonSerializer.Deserialize<Source>(JsonSerializer.SerializeToUtf8Bytes(existing, Protocol.Json), Protocol.Json)!;
            // For remote sources that do not send the device id, the stored ETag and Last-Modified
            // are cleared on the candidate.
            if (candidate.Url is not null && !candidate.SendDeviceId) { candidate.ETag = null; candidate.LastModified = null; }
            candidate.AllowHysteriaFingerprintFallback = allowFallback;
            foreach (var stale in previews.Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray()) previews.Remove(stale);
            if (previews.Count >= 8) throw new ClientFault("PREVIEW_LIMIT", "Слишком много ожидающих просмотров.");
            // Ids are unchanged, so added and removed are zero. Only the count of blocked nodes
            // reflects the new flag.
            var diff = Diff(existing.Current.Nodes, candidate.Current.Nodes, allowFallback);
            var id = Guid.NewGuid().ToString("N"); previews[id] = new(candidate, existing.Id, existing.Revision, DateTimeOffset.UtcNow, diff, PolicyOnly: true);
            // Title, kind and state come from the saved source, because only the fallback flag
            // differs.
            return new(id, existing.View().Title, existing.Kind, existing.Current.State, diff, [.. candidate.Current.Nodes.Select(n => n.View(allowFallback))], allowFallback
                ? "Hysteria2 будет использовать стандартный QUIC/TLS без имитации браузера. Проверка сертификатов, параметры сервера и ID устройства сохранятся. Это локальная настройка — запрос к серверу подписки не нужен."
                : "Локальный выбор: Hysteria2 с неподдерживаемым browser fp остаются заблокированными. Данные подписки и ID устройства не меняются.");
        }
        finally { gate.Release(); }
    }
    public async Task<CatalogView> CommitAsync(string previewId, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            // Age is checked again here, because pruning only happens when a new preview is
            // stored.
            if (!previews.TryGetValue(previewId, out var pending) || DateTimeOffset.UtcNow - pending.Created > TimeSpan.FromMinutes(10)) throw new ClientFault("PREVIEW_EXPIRED", "Просмотр устарел. Повторите импорт/обновление.");
            var document = await vault.LoadAsync(token);
            // A copy is committed, so a failed commit leaves the stored preview unchanged for a
            // retry.
            var candidate = JsonSerializer.Deserialize<Source>(JsonSerializer.SerializeToUtf8Bytes(pending.Candidate, Protocol.Json), Protocol.Json) ?? throw new ClientFault("PREVIEW_INVALID", "Не удалось прочитать предварительную версию.");
            // Decide the final position before removing an older revision.
            int index = document.Sources.Count;
            // The old position is found before removal, so the refreshed source is inserted back
            // in the same place.
            if (pending.ExistingId is { } existingId)
            {
                var existing = Find(document, existingId);
                index = document.Sources.IndexOf(existing);
                // Any change since the preview, from a commit, a block or a routing choice, bumps
                // the revision and makes the preview stale.
                if (existing.Revision != pending.Revision) throw new ClientFault("PREVIEW_STALE", "Подписка изменилась после просмотра. Повторите обновление.");
                // If both versions are blocked, the older working snapshot is kept. Otherwise the
                // current data becomes Previous.
                candidate.Previous = SubscriptionStatus.IsBlocked(existing.Current.State) && SubscriptionStatus.IsBlocked(candidate.Current.State) ? existing.Previous : existing.Current;
                if (SubscriptionStatus.IsBlocked(candidate.Current.State))
                {
                    // A blocked update keeps the saved supported nodes and takes only unsupported
                    // entries from the response, so the usable servers are not lost.
                    candidate.Current.Nodes = [.. existing.Current.Nodes.Where(n => n.UnsupportedUri.Length == 0)
                        .Concat(candidate.Current.Nodes.Where(n => n.UnsupportedUri.Length > 0))];
                }
                document.Sources.Remove(existing);
            }
            else if (document.Sources.Count >= 16 || document.Sources.Any(s => candidate.Url is not null && s.Url == candidate.Url && s.Kind == candidate.Kind))
                throw new ClientFault("SOURCE_CONFLICT", "Источник уже добавлен или достигнут лимит.");
            // PolicyOnly previews are local edits, so fetch bookkeeping stays as it was.
            candidate.Revision++; if (!pending.PolicyOnly)
            {
                candidate.LastAttempt = DateTimeOffset.UtcNow;
                if (SubscriptionStatus.IsBlocked(candidate.Current.State))
                {
                    candidate.LastErrorCode = BlockFault(candidate.Current.State).Code;
                }
                else { candidate.LastSuccess = candidate.LastAttempt; candidate.LastErrorCode = null; }
                // Remote sources schedule the next refresh after RefreshHours, and local groups
                // have none.
                candidate.NextRefresh = candidate.Url is null ? null : DateTimeOffset.UtcNow.AddHours(candidate.Current.Metadata.RefreshHours);
            }
            // A node counts as its auto-selection candidates, or as 1 otherwise. The replaced
            // source was already removed, so it is not counted twice. Example: other sources
            // holding 2040 plus a candidate of 10 gives 2050, which exceeds the 2048 limit.
            if (document.Sources.Sum(s => s.Current.Nodes.Sum(n => n.AutoSelection?.Candidates.Count ?? 1)) + candidate.Current.Nodes.Sum(n => n.AutoSelection?.Candidates.Count ?? 1) > 2048) throw new ClientFault("TOTAL_NODE_LIMIT", "Общий лимит хранилища — 2048 узлов.");
            document.Sources.Insert(index, candidate); await vault.SaveAsync(document, token); previews.Remove(previewId); return View(document);
        }
        finally { gate.Release(); }
    }
    public async Task<CatalogView> RemoveAsync(string id, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        // Pending previews of the removed source are dropped so none of them can commit it back.
        try { var document = await vault.LoadAsync(token); document.Sources.Remove(Find(document, id)); foreach (var key in previews.Where(p => p.Value.ExistingId == id).Select(p => p.Key).ToArray()) previews.Remove(key); await vault.SaveAsync(document, token); return View(document); }
        finally { gate.Release(); }
    }
    public async Task<string?> SupportLinkAsync(string id, CancellationToken token = default)
    {
        // The link has already passed SanitizePublicText, so it is either free of secrets or
        // reuses the subscription origin.
        await gate.WaitAsync(token); try { return Find(await vault.LoadAsync(token), id).Current.Metadata.SupportUrl; } finally { gate.Release(); }
    }
    public async Task<string?> WebsiteLinkAsync(string id, CancellationToken token = default)
    {
        await gate.WaitAsync(token); try { return Find(await vault.LoadAsync(token), id).Current.Metadata.ProfileWebPageUrl; } finally { gate.Release(); }
    }
    public async Task RefreshDueAsync(CancellationToken token)
    {
        // Due sources are chosen from one snapshot, and each refresh then reloads the document
        // itself.
        var status = await StatusAsync(token);
        // Only sources with auto-refresh on, marked refreshable, and a due time at or before now
        // are refreshed.
        foreach (var s in status.Sources.Where(s => s.AutoRefresh && s.CanRefresh && s.NextRefresh is { } n && n <= DateTimeOffset.UtcNow))
        {
            // Fetch/parse before taking the document lock; the commit re-checks the source revision.
            try { var preview = await PreviewAsync(new Request { SourceId = s.Id }, token); await CommitAsync(preview.Id, token); }
            catch (ClientFault) { }
        }
    }
    /// <summary>
    /// A missing id always raises SOURCE_NOT_FOUND and never returns null.
    /// </summary>
    private static Source Find(VaultDocument doc, string id) => doc.Sources.Find(s => s.Id == id) ?? throw new ClientFault("SOURCE_NOT_FOUND", "Источник не найден.");
    /// <summary>
    /// Revision is the source revision the preview started from, or 0 for a new source, and
    /// CommitAsync compares it. Created drives the 10-minute expiry.
    /// </summary>
    private sealed record Pending(Source Candidate, string? ExistingId, int Revision, DateTimeOffset Created, DiffView Diff, bool PolicyOnly = false);
}
