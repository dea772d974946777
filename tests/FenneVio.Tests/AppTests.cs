using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FenneVio.App;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Tests;

public sealed class AppJournalTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fennevio-journal-").FullName;
    private string History => Path.Combine(folder, "journal.json");
    private string Settings => Path.Combine(folder, "journal-settings.json");
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task RecordsFromTheMinimumLevelAndKeepsLevelAndEntriesAcrossRestart()
    {
        var journal = new AppJournal(History, Settings);
        journal.SetMinimumLevel(JournalLevel.Warning);
        journal.Add(JournalKind.Connected, JournalAction.None, null, "tun");
        journal.Add(JournalKind.ConnectionFailed, JournalAction.None, "ENGINE_START_TIMEOUT", "tun");
        await journal.FlushAsync();
        var reopened = new AppJournal(History, Settings);
        Assert.Equal(JournalLevel.Warning, reopened.MinimumLevel);
        var entry = Assert.Single(reopened.Snapshot());
        Assert.Equal((JournalKind.ConnectionFailed, "ENGINE_START_TIMEOUT · TUN"), (entry.Kind, entry.Details));
        reopened.SetMinimumLevel(JournalLevel.Off);
        reopened.Add(JournalKind.ExitFailed, JournalAction.None, null);
        Assert.Single(reopened.Snapshot());
        await reopened.FlushAsync();
    }

    [Fact]
    public void KeepsTheLatestThousandEntries()
    {
        var journal = new AppJournal(null, null);
        for (var i = 0; i < 1005; i++) journal.Add(JournalKind.Started, JournalAction.None, null);
        journal.Add(JournalKind.Exiting, JournalAction.None, null);
        var entries = journal.Snapshot();
        Assert.Equal(1000, entries.Length);
        Assert.Equal(JournalKind.Exiting, entries[^1].Kind);
    }

    [Fact]
    public async Task DropsEntriesOlderThanTheRetentionWhenLoaded()
    {
        File.WriteAllText(Settings, "{\"MinimumLevel\":1,\"RetentionHours\":1}");
        File.WriteAllBytes(History, JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            new JournalEntry(DateTimeOffset.UtcNow.AddHours(-2), JournalKind.Started),
            new JournalEntry(DateTimeOffset.UtcNow.AddMinutes(-5), JournalKind.Connected)
        }));
        var journal = new AppJournal(History, Settings);
        Assert.Equal(1, journal.RetentionHours);
        Assert.Equal(JournalKind.Connected, Assert.Single(journal.Snapshot()).Kind);
        await journal.FlushAsync();
    }

    [Theory]
    [InlineData("{")]
    [InlineData("[null]")]
    [InlineData("[{\"Time\":\"2026-01-01T00:00:00+00:00\",\"Kind\":999}]")]
    [InlineData("oversize")]
    public async Task StartsANewHistoryOnACorruptFile(string content)
    {
        File.WriteAllText(History, content == "oversize" ? new string(' ', 600 * 1024) + "[]" : content);
        var journal = new AppJournal(History, Settings);
        Assert.Equal(JournalKind.RecoveredHistory, Assert.Single(journal.Snapshot()).Kind);
        await journal.FlushAsync();
        Assert.Equal(JournalKind.RecoveredHistory, Assert.Single(new AppJournal(History, Settings).Snapshot()).Kind);
    }

    [Fact]
    public async Task ExportsTextLinesAndClearRemovesTheFile()
    {
        var journal = new AppJournal(History, Settings);
        journal.Add(JournalKind.SourceFailed, JournalAction.Refresh, "https://secret.example/sub");
        await journal.FlushAsync();
        var entry = Assert.Single(journal.Snapshot());
        var text = AppJournal.Export(journal.Snapshot());
        Assert.Equal($"{entry.TimeText} [Предупреждение] Не удалось обновить подписку · UNCLASSIFIED_ERROR{Environment.NewLine}", text);
        journal.Clear();
        await journal.FlushAsync();
        Assert.False(File.Exists(History));
    }
}

public class JournalObserverTests
{
    private static readonly NodeView Node = new("n1", "Node", "vless", "TCP", []);
    private static CatalogView Catalog(string state, string? error = null, string? routing = null) => new("0.6.54", true, state, "", [
        new SourceView("s1", "Sub", "vpn", "ready", null, null, null, error, true, true, false, null, false, 1, [Node], RoutingError: routing)],
        ConnectionMode: state == "disconnected" ? "none" : "tun");

    private static (AppJournal, JournalObserver) Create()
    {
        var journal = new AppJournal(null, null);
        journal.SetMinimumLevel(JournalLevel.Debug);
        return (journal, new JournalObserver(journal));
    }

    private static void Observe(JournalObserver observer, CatalogView value) => observer.Observe(value, SafeDiagnosticReport.Create(value));

    [Fact]
    public void RecordsConnectionChangesAndTellsAnInterruptionFromARequestedDisconnect()
    {
        var (journal, observer) = Create();
        foreach (var state in new[] { "disconnected", "connecting", "connected", "connected", "disconnected", "connected" }) Observe(observer, Catalog(state));
        observer.Request(new Request { Operation = "disconnect" });
        Observe(observer, Catalog("disconnected"));
        Assert.Equal([JournalKind.Connecting, JournalKind.Connected, JournalKind.Interrupted, JournalKind.Connected, JournalKind.ActionStarted, JournalKind.Disconnected],
            journal.Snapshot().Select(e => e.Kind));
    }

    [Fact]
    public void RecordsActionsWithTheirOutcomeAndTheCommitUnderItsPreview()
    {
        var (journal, observer) = Create();
        var preview = new Request { Operation = "compatibility-preview", SourceId = "s1" };
        observer.Request(preview);
        observer.Reply(preview, new Reply { Ok = true });
        var commit = new Request { Operation = "commit" };
        observer.Request(commit);
        observer.Reply(commit, new Reply { Ok = false, Code = "REDIRECT_LIMIT" });
        observer.Request(new Request { Operation = "website" });
        observer.CommunicationFailed(new TimeoutException());
        Assert.Equal([(JournalKind.ActionStarted, JournalAction.Compatibility, (string?)null), (JournalKind.ActionCompleted, JournalAction.Compatibility, null),
                (JournalKind.ActionStarted, JournalAction.Compatibility, null), (JournalKind.ActionFailed, JournalAction.Compatibility, "REDIRECT_LIMIT"),
                (JournalKind.CommunicationFailed, JournalAction.None, "IPC_TIMEOUT")],
            journal.Snapshot().Select(e => (e.Kind, e.Action, e.Code)));
    }

    [Fact]
    public void JournalsANodeRemovalAndItsCommitAsARemoval()
    {
        var (journal, observer) = Create();
        observer.Request(new Request { Operation = "local-remove-node-preview", SourceId = "s1" });
        observer.Request(new Request { Operation = "commit" });
        Assert.Equal([JournalAction.Remove, JournalAction.Remove], journal.Snapshot().Select(e => e.Action));
    }

    [Fact]
    public void WarnsOnceForEachSourceFailureAndRoutingError()
    {
        var (journal, observer) = Create();
        for (var i = 0; i < 2; i++) Observe(observer, Catalog("disconnected", "SUBSCRIPTION_HTTP_FAILED", "ROUTING_PROFILE_CONFLICT"));
        Assert.Equal([(JournalKind.SourceFailed, "SUBSCRIPTION_HTTP_FAILED"), (JournalKind.RoutingWarning, "ROUTING_PROFILE_CONFLICT")],
            journal.Snapshot().Select(e => (e.Kind, e.Code)));
    }
}

public class AppPresentationTests
{
    [Fact]
    public void ImportFeedbackKeepsTheLastFailedImportOnly()
    {
        var feedback = new ImportFeedback();
        feedback.Observe(new Request { Operation = "preview" }, new Reply { Ok = false, Code = "SUBSCRIPTION_URL_INVALID" });
        feedback.Observe(new Request { Operation = "connect" }, new Reply { Ok = false, Code = "ENGINE_START_TIMEOUT" });
        feedback.Observe(new Request { Operation = "commit" }, new Reply { Ok = true });
        Assert.Equal(("preview", "SUBSCRIPTION_URL_INVALID"), (feedback.LastFailure!.Operation, feedback.LastFailure.Code));
    }

    [Theory]
    [InlineData("SUBSCRIPTION_URL_INVALID", "Ссылка подписки не подходит", "SUBSCRIPTION_URL_INVALID")]
    [InlineData("https://user:pass@host", "Не удалось добавить", "UNCLASSIFIED_ERROR")]
    public void ImportMessagesShowOnlyAllowlistedCodes(string code, string start, string shown)
    {
        var message = ImportFeedback.Message(code);
        Assert.StartsWith(start, message);
        Assert.EndsWith("Код: " + shown, message);
    }

    private sealed class ManualTime : TimeProvider
    {
        internal long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
    }

    [Fact]
    public void ConnectionDurationAdvancesBetweenStatusesAndHidesWhenNotConnected()
    {
        var time = new ManualTime();
        var duration = new ConnectionDuration(time);
        duration.Update("connected", 3599);
        Assert.Equal("59:59", duration.Text);
        time.Ticks += TimeSpan.FromSeconds(2).Ticks;
        Assert.Equal("1:00:01", duration.Text);
        duration.Update("connected", null);
        Assert.Null(duration.Text);
        duration.Update("disconnected", 40);
        Assert.Null(duration.Text);
    }

    [Theory]
    [InlineData(1073741824L, 2147483648L, 53687091200L, "Трафик: 3 ГБ из 50 ГБ")]
    [InlineData(1073741824L, 2147483648L, 0L, "Трафик: 3 ГБ · без лимита")]
    [InlineData(null, 2147483648L, 53687091200L, "Лимит трафика: 50 ГБ")]
    [InlineData(null, null, null, "Трафик: нет данных")]
    public void SubscriptionTrafficNeverReadsAMissingFigureAsZero(long? upload, long? download, long? total, string traffic)
    {
        var view = SubscriptionPresentation.From(new SubscriptionUsageView(upload, download, total, null));
        Assert.Equal((traffic, ""), (view.Traffic, view.Expiry));
    }

    [Theory]
    [InlineData(4102444800L, "Действует до ")]
    [InlineData(1000000000L, "Срок истёк: ")]
    [InlineData(0L, "")]
    public void SubscriptionExpiryTellsPastFromFuture(long expire, string start)
    {
        var expiry = SubscriptionPresentation.From(new SubscriptionUsageView(null, null, null, expire)).Expiry;
        Assert.Equal(start.Length == 0 ? "" : start + DateTimeOffset.FromUnixTimeSeconds(expire).ToLocalTime().ToString("dd.MM.yyyy"), expiry);
    }

    [Theory]
    [InlineData("https://пример.рф/help", true)]
    [InlineData("http://example.com/", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/relative", false)]
    [InlineData(null, false)]
    public void OnlyHttpsLinksGoToTheBrowser(string? value, bool allowed)
    {
        Assert.Equal(allowed, SubscriptionPresentation.TryBrowserLink(value, out var link));
        if (allowed) Assert.Equal("xn--e1afmkfd.xn--p1ai", link!.IdnHost);
    }

    [Theory]
    [InlineData("OK", 150, "150 мс", "Низкая задержка")]
    [InlineData("OK", 151, "151 мс", "Средняя задержка")]
    [InlineData("OK", 301, "301 мс", "Высокая задержка")]
    [InlineData("OK", 0, "", "Нет измерения")]
    [InlineData("TIMEOUT", 40, "Нет ответа", "Нет измерения")]
    public void LatencyBandsAndTexts(string state, int ms, string text, string quality)
    {
        var result = new ServerLatencyView("n", "proxy_get", state, ms);
        Assert.Equal((text, quality), (ServerLatencyPresentation.Text(result), ServerLatencyPresentation.Quality(result)));
    }

    [Fact]
    public void LatencyHintFollowsTheMethodAndProxyMode()
    {
        Assert.StartsWith("TCP-соединение", ServerLatencyPresentation.Hint(new ServerLatencyView("n", "tcp", "OK", 10)));
        Assert.StartsWith("Via Proxy GET · Обычный запрос", ServerLatencyPresentation.Hint(new ServerLatencyView("n", "proxy_get", "OK", 10, "fresh")));
    }
}

public class IpcClientTests
{
    /// <summary>A host end served on a loopback pipe answers one framed request as <paramref name="host"/> says.</summary>
    [Theory]
    [InlineData("echo", null)]
    [InlineData("refused-before-id", null)]
    [InlineData("other-id", "IPC_REPLY_MISMATCH")]
    [InlineData("old-version", "IPC_VERSION_MISMATCH")]
    [InlineData("not-an-object", "IPC_JSON")]
    [InlineData("wrong-type", "IPC_JSON")]
    public async Task AcceptsOnlyTheAnswerToThisRequestInThisProtocolVersion(string host, string? fault)
    {
        var name = "fv-test-" + Guid.NewGuid().ToString("N");
        await using var server = new System.IO.Pipes.NamedPipeServerStream(name, System.IO.Pipes.PipeDirection.InOut, 1,
            System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        var served = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var received = (await Framing.ReadAsync<Request>(server, CancellationToken.None))!;
            if (host is "not-an-object" or "wrong-type") { await Framing.WriteAsync(server, host == "wrong-type" ? new { Ok = "yes" } : (object)new[] { 1 }, CancellationToken.None); return received; }
            await Framing.WriteAsync(server, new Reply
            {
                Ok = host != "refused-before-id", Code = host == "refused-before-id" ? "IPC_REQUEST_INVALID" : null,
                RequestId = host switch { "refused-before-id" => "", "other-id" => Guid.NewGuid().ToString("N"), _ => received.RequestId },
                ProtocolVersion = host == "old-version" ? 16 : received.ProtocolVersion,
            }, CancellationToken.None);
            return received;
        });
        await using var client = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        await client.ConnectAsync(3000);
        var request = new Request { Operation = "status" };
        if (fault is null)
        {
            var reply = await IpcClient.ExchangeAsync(client, request, CancellationToken.None);
            Assert.Equal(host == "echo", reply.Ok);
        }
        else Assert.Equal(fault, (await Assert.ThrowsAsync<IOException>(() => IpcClient.ExchangeAsync(client, request, CancellationToken.None))).Message);
        Assert.Equal((request.RequestId, "status"), ((await served).RequestId, (await served).Operation));
    }
}

public class DesktopErrorsTests
{
    public static TheoryData<Exception, string, int> Faults => new()
    {
        { new DesktopOperationFault("INSTALL_ACCESS_DENIED", "COPY_PAYLOAD"), "INSTALL_ACCESS_DENIED", 1068 },
        { new Win32Exception(1223), "UAC_CANCELLED", 66 },
        { new ClientFault("ADMIN_NOT_GRANTED", "x"), "ADMIN_NOT_GRANTED", 76 },
        { new InvalidOperationException(@"C:\Users\secret"), "INSTALL_OPERATION_FAILED", 50 },
        { new DesktopOperationFault("NOT_LISTED", "COPY_PAYLOAD"), "INSTALL_OPERATION_FAILED", 1164 },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void ExitCodesCarryTheCodeAndStageBack(Exception fault, string code, int exit)
    {
        Assert.Equal((code, exit), (DesktopErrors.Code(fault), DesktopErrors.ExitCode(fault)));
        var back = DesktopErrors.FromExitFault(exit);
        Assert.Equal((code, DesktopErrors.SafeStage(fault)), (DesktopErrors.Code(back), DesktopErrors.SafeStage(back)));
        Assert.DoesNotContain("secret", DesktopErrors.Describe(fault));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(999)]
    public void UnknownExitCodesAreNotConfirmed(int exit) => Assert.Equal("SERVICE_SETUP_NOT_CONFIRMED", DesktopErrors.FromExitCode(exit));
}

public sealed class AppearanceStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fennevio-appearance-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SavesAndLoadsTheChosenLook()
    {
        Assert.Equal(new AppearanceSettings(), AppearanceStore.Load(folder));
        var chosen = new AppearanceSettings("blue", "background-" + new string('a', 32) + ".png", .3, true);
        AppearanceStore.Save(chosen, folder);
        Assert.Equal(chosen, AppearanceStore.Load(folder));
    }

    [Theory]
    [InlineData("{\"Theme\":\"pink\"}", "APPEARANCE_INVALID")]
    [InlineData("{\"BackgroundOpacity\":0.5}", "APPEARANCE_INVALID")]
    [InlineData("{\"Background\":\"../x.png\"}", "APPEARANCE_INVALID")]
    [InlineData("null", "APPEARANCE_INVALID")]
    [InlineData("big", "APPEARANCE_LIMIT")]
    public void RefusesStoredValuesOutsideTheRules(string json, string code)
    {
        File.WriteAllText(Path.Combine(folder, "appearance.json"), json == "big" ? new string(' ', 5000) + "{}" : json);
        Assert.Equal(code, Assert.Throws<IOException>(() => AppearanceStore.Load(folder)).Message);
    }
}

[CollectionDefinition(nameof(UserDataCollection), DisableParallelization = true)]
public class UserDataCollection;

/// <summary>The stores under LocalApplicationData, pointed at a temporary XDG_DATA_HOME.</summary>
[Collection(nameof(UserDataCollection))]
public sealed class UserPreferenceStoreTests : IDisposable
{
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string folder = Directory.CreateTempSubdirectory("fennevio-data-").FullName;
    public UserPreferenceStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); Directory.Delete(folder, true); }

    [Fact]
    public void NetworkSettingsRoundTripAndRefuseAnOversizeFile()
    {
        Assert.Equal(1400, NetworkSettingsStore.Load().Mtu);
        NetworkSettingsStore.Save(new NetworkSettings { Mtu = 1500, Rules = [new RouteRule("domain", "example.com", "direct")] });
        var loaded = NetworkSettingsStore.Load();
        Assert.Equal((1500, "example.com"), (loaded.Mtu, loaded.Rules[0].Value));
        File.WriteAllText(Path.Combine(folder, "FENNEVIO", "Preferences", "network.json"), new string(' ', 70000));
        Assert.Equal("SETTINGS_LIMIT", Assert.Throws<IOException>(NetworkSettingsStore.Load).Message);
    }

    [Fact]
    public void RoutingProfilesReplaceByNameAndRefuseBadNamesAndTooMany()
    {
        RoutingUserProfiles.Save(" Дом ", new NetworkSettings());
        RoutingUserProfiles.Save("Работа", new NetworkSettings());
        RoutingUserProfiles.Save("Дом", new NetworkSettings { Mtu = 1300 });
        Assert.Equal(["Работа", "Дом"], RoutingUserProfiles.Load().Select(p => p.Name));
        Assert.Equal(1300, RoutingUserProfiles.Load()[1].Settings.Mtu);
        foreach (var name in new[] { "", "https://x", "a\u0007" })
            Assert.Equal("PROFILE_NAME", Assert.Throws<ArgumentException>(() => RoutingUserProfiles.Save(name, new NetworkSettings())).Message);
        for (var i = 0; i < 14; i++) RoutingUserProfiles.Save("P" + i, new NetworkSettings());
        Assert.Equal("PROFILE_LIMIT", Assert.Throws<IOException>(() => RoutingUserProfiles.Save("Лишний", new NetworkSettings())).Message);
    }
}

public class SiteConnectivityProbeTests
{
    private sealed class Sites : HttpMessageHandler
    {
        internal readonly List<string?> Ranges = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            lock (Ranges) Ranges.Add(request.Headers.Range?.ToString());
            return request.RequestUri!.Host switch
            {
                "fast.com" => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[100_000]) }),
                "www.speedtest.net" => Task.FromResult(new HttpResponseMessage(HttpStatusCode.MovedPermanently)),
                "cdn.ziffstatic.com" => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)),
                _ => throw new HttpRequestException(HttpRequestError.NameResolutionError)
            };
        }
    }

    [Fact]
    public async Task ChecksEachSiteWithABoundedSampleAndSkipsIpv6WhenOff()
    {
        var sites = new Sites();
        using var client = new HttpClient(sites);
        var results = await SiteConnectivityProbe.RunAsync(client, client, false, CancellationToken.None);
        Assert.Equal([("fast", "BODY_RECEIVED", 32768), ("speedtest", "REDIRECT", 0), ("speedtest_cdn", "SITE_HTTP_STATUS", 0), ("speedtest_asset", "DNS_FAILED", 0)],
            results.Take(4).Select(r => (r.Site, r.Result, r.SampleBytes)));
        Assert.All(results.Skip(4), r => Assert.Equal(("ipv6", "IPV6_DISABLED"), (r.AddressFamily, r.Result)));
        Assert.All(sites.Ranges, range => Assert.Equal("bytes=0-32767", range));
    }

    [Fact]
    public void KeepsOnlyNativeAddressesOfTheChosenFamily()
    {
        IPAddress[] addresses = [IPAddress.Parse("192.0.2.1"), IPAddress.Parse("2001:db8::1"), IPAddress.Parse("::ffff:192.0.2.2"), IPAddress.Parse("192.0.2.1")];
        Assert.Equal([IPAddress.Parse("192.0.2.1")], SiteConnectivityProbe.SelectAddresses(addresses, AddressFamily.InterNetwork));
        Assert.Equal([IPAddress.Parse("2001:db8::1")], SiteConnectivityProbe.SelectAddresses(addresses, AddressFamily.InterNetworkV6));
    }
}
