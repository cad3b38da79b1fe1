namespace Pelrino.ADPF;

/// <summary>
/// Where the filter's files lie, all in the one folder handed to the constructor.
/// </summary>
public sealed class AdpfPaths(string folder)
{
    /// <summary>The settings file that SettingsProvider reads.</summary>
    public string ConfigFile { get; } = Path.Combine(folder, "config.json");

    /// <summary>The status file that HealthReporter writes.</summary>
    public string HealthFile { get; } = Path.Combine(folder, "health.json");

    /// <summary>While this file exists the filter is paused.</summary>
    public string PausedFile { get; } = Path.Combine(folder, "paused");

    /// <summary>The marker that the DLL writes when lsass loads it.</summary>
    public string DllLoadedMarker { get; } = Path.Combine(folder, "dll-loaded");

    /// <summary>The folder whose files are the Outbox records.</summary>
    public string OutboxFolder { get; } = Path.Combine(folder, "outbox");

    /// <summary>The folder inside the outbox that holds the records that could not be read.</summary>
    public string BadOutboxFolder { get; } = Path.Combine(folder, "outbox", "bad");
}
