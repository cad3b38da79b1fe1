// Does the service's part for the health job: joins the real parts over one folder, computes the report, writes
// health.json there and prints the compact form that a monitoring agent reads.
using Pelrino.ADPF;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DIR");
    return 2;
}

var paths = new AdpfPaths(args[0]);
var clock = new SystemClock();
var reporter = new HealthReporter(paths, new SettingsProvider(paths), new SyncQueue(), new Outbox(paths, clock),
    new CircuitBreaker(clock), new Counters(), clock,
    () => clock.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64),
    // This machine has no LSA, so the registration is unknown.
    () => null,
    // Nor are there Windows ACLs to check.
    () => null,
    typeof(HealthReporter).Assembly.GetName().Version?.ToString() ?? "unknown");

var health = reporter.SafeCompute();
reporter.TryWriteLocal(health);
Console.WriteLine(reporter.InfraData(health));
return 0;
