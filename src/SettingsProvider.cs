namespace Pelrino.ADPF;

using System.Text.Json;

/// <summary>
/// Reads the settings from config.json.
/// </summary>
public sealed class SettingsProvider(AdpfPaths paths)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AdpfPaths _paths = paths;

    /// <summary>
    /// The settings as config.json holds them now. The file is read afresh each time, so an edit shows in the next
    /// report; without a usable file these are the defaults.
    /// </summary>
    public Settings Current
    {
        get
        {
            ConfigError = null;
            try
            {
                // No file is no error: the defaults are simply not configured.
                if (!File.Exists(_paths.ConfigFile))
                    return new();
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_paths.ConfigFile), Json) ?? new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                ConfigError = $"config.json cannot be read ({ex.GetType().Name}: {ex.Message})";
                return new();
            }
        }
    }

    /// <summary>Why the last read of Current could not use config.json, or null when it could.</summary>
    public string? ConfigError { get; private set; }
}
