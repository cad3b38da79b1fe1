namespace Pelrino.ADPF;

using System.IO;
using System.Text.Json;

/// <summary>
/// Computes the filter's health from what it sees locally, and publishes it as data in a JSON status file.
/// </summary>
public sealed class HealthReporter
{
    /// <summary>
    /// The domain and its other domain controllers, when known; while null both are reported as unknown.
    /// </summary>
    public (string Domain, IReadOnlyList<string> Others)? Peers { get; set; }

    /// <summary>
    /// A reason is raised only above this number: 1000 waiting changes still count as healthy, and
    /// 1001 do not.
    /// </summary>
    public const int QueueWarnAt = 1000;

    /// <summary>How old the oldest Outbox record may be before the report calls it a problem.</summary>
    public static readonly TimeSpan OutboxWarnAge = TimeSpan.FromHours(1);

    /// <summary>
    /// How long a fail-open, or a refused key, stays worth reporting after it happens.
    /// </summary>
    public static readonly TimeSpan FailOpenWindow = TimeSpan.FromMinutes(15);

    private readonly AdpfPaths _paths;
    private readonly SettingsProvider _settings;
    private readonly SyncQueue _queue;
    private readonly Outbox _outbox;
    private readonly CircuitBreaker _breaker;
    private readonly Counters _counters;
    private readonly IClock _clock;
    private readonly Func<DateTime> _bootTimeUtc;
    private readonly Func<bool?> _registeredInLsa;
    private readonly Func<string?> _aclProblem;
    private readonly string _version;

    public HealthReporter(AdpfPaths paths, SettingsProvider settings, SyncQueue queue, Outbox outbox,
        CircuitBreaker breaker, Counters counters, IClock clock, Func<DateTime> bootTimeUtc, Func<bool?> registeredInLsa,
        Func<string?> aclProblem, string version)
    {
        _paths = paths;
        _settings = settings;
        _queue = queue;
        _outbox = outbox;
        _breaker = breaker;
        _counters = counters;
        _clock = clock;
        _bootTimeUtc = bootTimeUtc;
        _registeredInLsa = registeredInLsa;
        _aclProblem = aclProblem;
        _version = version;
    }

    /// <summary>
    /// True when the filter is loaded by this boot. The marker must have been written no earlier than five minutes
    /// before the boot time, so a marker left behind by an earlier boot does not count.
    /// </summary>
    public bool DllLoaded()
    {
        try
        {
            if (!File.Exists(_paths.DllLoadedMarker))
                return false;

            // Allows for a marker written shortly before the recorded boot time. With boot at
            // 10:00, a marker from 09:56 counts and one from 09:54 does not.
            return File.GetLastWriteTimeUtc(_paths.DllLoadedMarker) >= _bootTimeUtc().AddMinutes(-5);
        }
        catch (IOException)
        {
            // If the marker cannot be read, the filter is reported as not loaded.
            return false;
        }
    }

    /// <summary>
    /// The problems that decide whether the filter is healthy, together with the facts the status report carries.
    /// The filter is healthy only when the list of reasons is empty.
    /// </summary>
    public Health Compute()
    {
        var settings = _settings.Current;
        var reasons = new List<string>();
        if (!settings.IsConfigured)
            reasons.Add("Not configured: pelrinoUrl and sourceName are required in config.json");
        if (_settings.ConfigError is not null)
            reasons.Add(_settings.ConfigError);
        reasons.AddRange(settings.Problems);
        if (_aclProblem() is { } aclProblem)
            reasons.Add(aclProblem);
        // Set by an earlier TryWriteLocal, so a failed write shows up in the next report, not the
        // one that failed.
        if (WriteProblem is { } writeProblem)
            reasons.Add(writeProblem);

        var registered = _registeredInLsa();
        // Only a definite false is a reason; null (registration unknown) adds nothing.
        if (registered is false)
            reasons.Add("PelrinoADPF is not in the LSA Notification Packages");

        var loaded = DllLoaded();
        if (!loaded)
            reasons.Add("DLL not loaded yet: reboot this domain controller");

        if (_breaker.DownSince is { } down)
            reasons.Add($"Pelrino unreachable since {down:u}");

        // A refused key is a health reason for as long as it lies within the fail-open window.
        if (_counters.LastPermissionMissing is { } missing && _clock.UtcNow - missing < FailOpenWindow)
            reasons.Add("Pelrino refused the filter's key (permission missing or key disabled)");

        // Read once so the reason text and the queueDepth field show the same number.
        var queueDepth = _queue.Count;
        if (_counters.NotRegisteredSince is { } unregistered)
            reasons.Add($"Pelrino has not accepted this domain controller's registration since {unregistered:u} (check the key, or the Servers page)");

        if (queueDepth > QueueWarnAt)
            reasons.Add($"{queueDepth} password changes waiting for Pelrino");

        // Null when the outbox is empty, which raises no reason and leaves oldestOutboxMinutes
        // null.
        var outboxAge = _outbox.OldestAge();
        if (outboxAge is { } age && age > OutboxWarnAge)
            reasons.Add($"Outbox has records older than 1 hour ({_outbox.Count} waiting)");

        if (_outbox.BadCount > 0)
            reasons.Add($"{_outbox.BadCount} unreadable outbox record(s) in outbox\\bad");

        // A fail-open within the window is a reason; the count itself stays in the data below.
        if (_counters.LastFailOpen is { } failOpen && _clock.UtcNow - failOpen < FailOpenWindow)
            reasons.Add($"Password checks were skipped (fail-open) in the last 15 minutes ({_counters.FailOpen} since start)");

        // Pausing does not affect isHealthy; it is reported only as data.
        var paused = File.Exists(_paths.PausedFile);
        var data = new Dictionary<string, object?>
        {
            ["sourceName"] = settings.SourceName,
            ["isHealthy"] = reasons.Count == 0,
            ["reasons"] = reasons,
            ["paused"] = paused,
            ["version"] = _version,
            ["policyMode"] = settings.PolicyMode.ToString(),
            ["sync"] = settings.SyncOn ? "On" : "Off",
        };
        data["policyCheckTimeoutMs"] = settings.PolicyCheckTimeoutMs;
        data["exclusions"] = settings.Exclusions;
        data["localSettings"] = settings.LocalSettings;
        data["pelrinoUrl"] = settings.PelrinoUrl;
        data["dllLoaded"] = loaded;
        data["queueDepth"] = queueDepth;
        data["outboxCount"] = _outbox.Count;
        // Fractional: an oldest record 90 seconds old gives 1.5.
        data["oldestOutboxMinutes"] = outboxAge?.TotalMinutes;
        data["failOpenCount"] = _counters.FailOpen;
        data["missedCount"] = _counters.Missed;
        data["synced"] = _counters.Synced;
        data["checks"] = _counters.Checks;
        data["rejected"] = _counters.Rejected;
        // The domain and its other domain controllers, or null while they are unknown.
        data["domain"] = Peers is { } p ? p.Domain : null;
        data["domainControllers"] = Peers is { } peers ? peers.Others : null;
        data["at"] = _clock.UtcNow;

        // Data holds this same reasons list, so the record and the JSON cannot disagree.
        return new(reasons.Count == 0, paused, reasons, data);
    }

    /// <summary>
    /// The report's data as compact JSON, for an external monitoring agent.
    /// </summary>
    public string InfraData(Health h) => JsonSerializer.Serialize(h.Data);

    /// <summary>
    /// Compute(), except that a failure does not throw: it yields an unhealthy report that names the exception.
    /// </summary>
    public Health SafeCompute()
    {
        try
        {
            return Compute();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var reason = $"Health could not be computed ({ex.GetType().Name}: {ex.Message})";
            string? source = null;
            try
            {
                // Has its own try because the settings may be what made Compute() fail; the
                // fallback report must still be produced.
                source = _settings.Current.SourceName;
            }
            catch (Exception)
            {
                // The source name is left unknown.
            }
            // Has fewer keys than a full report, so consumers must accept fields that are absent.
            var data = new Dictionary<string, object?>
            {
                ["sourceName"] = source,
                ["isHealthy"] = false,
                ["reasons"] = new List<string> {reason},
                ["version"] = _version,
                ["at"] = _clock.UtcNow,
            };
            // Paused is reported as false because it was never read.
            return new(false, false, [reason], data);
        }
    }

    /// <summary>Set while the report cannot be written to its own file; Compute() then lists it as a reason.</summary>
    public string? WriteProblem { get; private set; }

    /// <summary>
    /// Writes the report only when it can. The report is a by-product, and a non-writable status file
    /// must not break the operation it reports on.
    /// </summary>
    public bool TryWriteLocal(Health h)
    {
        try
        {
            WriteLocal(h);
            // A successful write clears an earlier problem, so the next Compute() stops reporting
            // it.
            WriteProblem = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next Compute() reports this problem.
            WriteProblem = $"health.json cannot be written ({ex.GetType().Name}: {ex.Message}); repair: run the install command again";
            // Any other exception type is not recorded here and propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Writes the report's data as indented JSON to the health file, through a temporary file that replaces it.
    /// </summary>
    public void WriteLocal(Health h)
    {
        // The temporary file sits next to the target, so the complete JSON appears under the final
        // name only after the move.
        var tmp = _paths.HealthFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(h.Data, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _paths.HealthFile, overwrite: true);
    }

    public sealed record Health(bool IsHealthy, bool Paused, IReadOnlyList<string> Reasons, IDictionary<string, object?> Data);
}
