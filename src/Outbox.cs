namespace Pelrino.ADPF;

/// <summary>
/// The records kept on disk until Pelrino takes them: each is a file directly in the outbox folder, and one that
/// could not be read lies in its bad folder. A missing folder counts as empty.
/// </summary>
public sealed class Outbox(AdpfPaths paths, IClock clock)
{
    private readonly AdpfPaths _paths = paths;
    private readonly IClock _clock = clock;

    /// <summary>How many records wait in the outbox.</summary>
    public int Count => Files(_paths.OutboxFolder).Length;

    /// <summary>How many unreadable records lie in the bad folder.</summary>
    public int BadCount => Files(_paths.BadOutboxFolder).Length;

    /// <summary>How long the oldest record has waited, by its last write time, or null when there is none.</summary>
    public TimeSpan? OldestAge()
    {
        var files = Files(_paths.OutboxFolder);
        return files.Length == 0 ? null : _clock.UtcNow - files.Min(File.GetLastWriteTimeUtc);
    }

    private static string[] Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
}
