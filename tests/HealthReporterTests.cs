/*
 * Drives the health reporter against a real temporary folder, a settable clock and live queue,
 * outbox, breaker and counters, so each test changes one input and reads the resulting reasons and
 * data. The constructor writes a complete configuration and a DLL-loaded marker stamped at boot,
 * so the baseline report is healthy. Any reason a test asserts therefore comes from its own
 * change.
 */
namespace Pelrino.ADPF.Tests;

using System.Text.Json.Nodes;

public sealed class HealthReporterTests : IDisposable
{
    private static readonly DateTime Boot = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Now is one hour after boot, so files can be dated before or after boot relative to now.
    /// </summary>
    private readonly FixedClock _clock = new() { UtcNow = Boot.AddHours(1) };
    private readonly SyncQueue _queue = new();
    private readonly Counters _counters = new() { Checks = 7, FailOpen = 2 };
    private readonly AdpfPaths _paths;
    private readonly CircuitBreaker _breaker;
    private readonly HealthReporter _reporter;
    /// <summary>
    /// Null stands for an unknown registration state, which the registration theory shows is still
    /// healthy.
    /// </summary>
    private bool? _registered = true;
    /// <summary>
    /// Null means no ACL problem; tests replace it with a message or with a delegate that throws.
    /// </summary>
    private Func<string?> _aclProblem = () => null;

    public HealthReporterTests()
    {
        _paths = new(_dir);
        _breaker = new(_clock);
        Config("""{"pelrinoUrl": "https://pelrino.test", "sourceName": "dc01", "policyMode": "Enforce", "exclusions": ["svc"]}""");
        Touch(_paths.DllLoadedMarker, Boot);
        _reporter = new(_paths, new SettingsProvider(_paths), _queue, new Outbox(_paths, _clock), _breaker, _counters,
            _clock, () => Boot, () => _registered, () => _aclProblem(), "1.2.3");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Compute_ConfiguredAndLoadedIsHealthyAndCarriesTheFigures()
    {
        _queue.Enqueue("alice");
        // A 90-second-old record gives oldestOutboxMinutes 1.5 (90 / 60), well under the one-hour
        // limit.
        Touch(Path.Combine(_paths.OutboxFolder, "r1"), _clock.UtcNow.AddSeconds(-90));
        var h = _reporter.Compute();
        Assert.True(h.IsHealthy);
        Assert.Empty(h.Reasons);
        Assert.Equal(("dc01", "Enforce", "https://pelrino.test", true), (h.Data["sourceName"], h.Data["policyMode"], h.Data["pelrinoUrl"], h.Data["dllLoaded"]));
        Assert.Equal(["svc"], (IEnumerable<string>)h.Data["exclusions"]!);
        // Checks and failOpenCount come back as long from the counters; queueDepth 1 is the single
        // enqueued name.
        Assert.Equal((7L, 2L, 1, 1, 1.5), (h.Data["checks"], h.Data["failOpenCount"], h.Data["queueDepth"], h.Data["outboxCount"], h.Data["oldestOutboxMinutes"]));
    }

    [Fact]
    public void SafeCompute_FailingPartGivesUnhealthyReportNamingIt()
    {
        // Compute fails here, but SafeCompute still returns a report: unhealthy, with one reason
        // naming the exception type and message, and sourceName still filled from the
        // configuration.
        _aclProblem = () => throw new InvalidOperationException("no ACL");
        var h = _reporter.SafeCompute();
        Assert.False(h.IsHealthy);
        Assert.Equal("Health could not be computed (InvalidOperationException: no ACL)", Assert.Single(h.Reasons));
        Assert.Equal("dc01", h.Data["sourceName"]);
    }

    [Fact]
    public void Publishing_WritesIndentedAndCompactJsonAndReportsAFailedWrite()
    {
        var h = _reporter.Compute();
        Assert.True(_reporter.TryWriteLocal(h));
        var written = File.ReadAllText(_paths.HealthFile);
        // Line endings are normalised first, so the two-space indent is checked the same way on
        // any platform.
        Assert.Contains("\n  \"sourceName\": \"dc01\"", written.ReplaceLineEndings("\n"));
        Assert.DoesNotContain('\n', _reporter.InfraData(h));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(written), JsonNode.Parse(_reporter.InfraData(h))));

        // A directory at the .tmp path makes the write fail. The failure then appears as the only
        // reason in the next Compute, and it clears after a successful write.
        var blocker = Directory.CreateDirectory(_paths.HealthFile + ".tmp");
        Assert.False(_reporter.TryWriteLocal(h));
        Assert.StartsWith("health.json cannot be written", Assert.Single(_reporter.Compute().Reasons));
        blocker.Delete();
        Assert.True(_reporter.TryWriteLocal(h));
        Assert.True(_reporter.Compute().IsHealthy);
    }

    /// <summary>
    /// A marker 4 minutes before boot counts, 6 minutes before does not, and a missing marker means
    /// not loaded.
    /// </summary>
    [Theory]
    [InlineData(-4, true)]
    [InlineData(-6, false)]
    [InlineData(null, false)]
    public void DllLoaded_CountsOnlyAMarkerFromThisBoot(int? minutesFromBoot, bool loaded)
    {
        File.Delete(_paths.DllLoadedMarker);
        if (minutesFromBoot is { } m)
            Touch(_paths.DllLoadedMarker, Boot.AddMinutes(m));
        Assert.Equal(loaded, _reporter.DllLoaded());
    }

    [Fact]
    public void Reasons_NotConfigured()
    {
        // Without pelrinoUrl the configuration is incomplete, giving the single "Not configured"
        // reason.
        Config("""{"sourceName": "dc01"}""");
        Assert.StartsWith("Not configured", Assert.Single(_reporter.Compute().Reasons));
    }

    [Fact]
    public void Reasons_ConfigThatCannotBeParsed()
    {
        Config("{");
        // Unparsable JSON gives at least two reasons; the read error is the second.
        Assert.StartsWith("config.json cannot be read (JsonException: ", _reporter.Compute().Reasons[1]);
    }

    [Fact]
    public void Reasons_SettingsProblems()
    {
        // The ftp scheme and the zero timeout each add one reason.
        Config("""{"pelrinoUrl": "ftp://pelrino.test", "sourceName": "dc01", "policyCheckTimeoutMs": 0}""");
        Assert.Equal(2, _reporter.Compute().Reasons.Count);
    }

    [Fact]
    public void Reasons_AclProblem()
    {
        _aclProblem = () => "health.json is writable by Everyone";
        Assert.Equal(["health.json is writable by Everyone"], _reporter.Compute().Reasons);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(null, true)]
    public void Reasons_OnlyADefiniteFalseRegistration(bool? registered, bool healthy)
    {
        _registered = registered;
        Assert.Equal(healthy, _reporter.Compute().IsHealthy);
    }

    [Fact]
    public void Reasons_BreakerDownSinceItsFirstFailure()
    {
        // Two failures three minutes apart: the reason carries the time of the first, in "u"
        // format. A success clears it.
        var first = _clock.UtcNow;
        _breaker.RecordFailure();
        _clock.UtcNow = first.AddMinutes(3);
        _breaker.RecordFailure();
        Assert.Equal($"Pelrino unreachable since {first:u}", Assert.Single(_reporter.Compute().Reasons));
        _breaker.RecordSuccess();
        Assert.True(_reporter.Compute().IsHealthy);
    }

    [Theory]
    [InlineData(14, 2)]
    [InlineData(15, 0)]
    public void Reasons_RefusedKeyAndFailOpenOnlyWithinTheWindow(int minutesAgo, int reasons)
    {
        _counters.LastPermissionMissing = _counters.LastFailOpen = _clock.UtcNow.AddMinutes(-minutesAgo);
        Assert.Equal(reasons, _reporter.Compute().Reasons.Count);
    }

    [Fact]
    public void Reasons_NotRegistered()
    {
        _counters.NotRegisteredSince = Boot;
        Assert.StartsWith("Pelrino has not accepted", Assert.Single(_reporter.Compute().Reasons));
    }

    [Theory]
    [InlineData(1000, true)]
    [InlineData(1001, false)]
    public void Reasons_QueueAboveTheWarningDepth(int waiting, bool healthy)
    {
        for (var i = 0; i < waiting; i++)
            _queue.Enqueue("alice");
        Assert.Equal(healthy, _reporter.Compute().IsHealthy);
    }

    [Fact]
    public void Reasons_OutboxRecordOlderThanAnHour()
    {
        Touch(Path.Combine(_paths.OutboxFolder, "r1"), _clock.UtcNow.AddMinutes(-61));
        Assert.Equal("Outbox has records older than 1 hour (1 waiting)", Assert.Single(_reporter.Compute().Reasons));
    }

    [Fact]
    public void Reasons_BadOutboxRecord()
    {
        // A record in the bad folder adds its own reason and is left out of outboxCount.
        Touch(Path.Combine(_paths.BadOutboxFolder, "r1"), _clock.UtcNow);
        var h = _reporter.Compute();
        Assert.StartsWith("1 unreadable outbox record(s)", Assert.Single(h.Reasons));
        Assert.Equal(0, h.Data["outboxCount"]);
    }

    [Fact]
    public void Paused_ShowsInTheDataAndLeavesHealthAlone()
    {
        // Pausing sets Paused and the paused data field but adds no reason.
        Touch(_paths.PausedFile, _clock.UtcNow);
        var h = _reporter.Compute();
        Assert.Equal((true, true, true), (h.IsHealthy, h.Paused, h.Data["paused"]));
    }

    [Fact]
    public void Peers_FillDomainAndDomainControllers()
    {
        _reporter.Peers = ("corp.test", ["dc02"]);
        var h = _reporter.Compute();
        Assert.Equal("corp.test", h.Data["domain"]);
        Assert.Equal(["dc02"], (IEnumerable<string>)h.Data["domainControllers"]!);
    }

    private void Config(string json) => File.WriteAllText(_paths.ConfigFile, json);

    /// <summary>
    /// Creates parent folders and an empty file, then sets its last-write time, which the tests use
    /// to date markers and outbox records.
    /// </summary>
    private static void Touch(string path, DateTime utc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        File.SetLastWriteTimeUtc(path, utc);
    }

    private sealed class FixedClock : IClock
    {
        public DateTime UtcNow { get; set; }
    }
}
