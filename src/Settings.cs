namespace Pelrino.ADPF;

using System.Text.Json.Serialization;

/// <summary>What the filter does with a password check.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PolicyMode>))]
public enum PolicyMode { Off, Audit, Enforce }

/// <summary>
/// What config.json holds. A value left out of the file keeps the default given here.
/// </summary>
public sealed class Settings
{
    /// <summary>The address of the Pelrino service, or null when it is not set.</summary>
    public string? PelrinoUrl { get; init; }

    /// <summary>The name under which this domain controller reports to Pelrino, or null when it is not set.</summary>
    public string? SourceName { get; init; }

    /// <summary>Whether password checks are off, only logged, or enforced.</summary>
    public PolicyMode PolicyMode { get; init; } = PolicyMode.Off;

    /// <summary>Whether password changes are sent to Pelrino.</summary>
    public bool SyncOn { get; init; }

    /// <summary>How long a password check may wait for Pelrino, in milliseconds.</summary>
    public int PolicyCheckTimeoutMs { get; init; } = 2000;

    /// <summary>The account names that the check leaves out.</summary>
    public IReadOnlyList<string> Exclusions { get; init; } = [];

    /// <summary>Whether the settings are kept on this domain controller.</summary>
    public bool LocalSettings { get; init; }

    /// <summary>True when both the service address and the source name are given.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(PelrinoUrl) && !string.IsNullOrWhiteSpace(SourceName);

    /// <summary>One sentence for each value that is given but cannot be used; empty when all can.</summary>
    public IReadOnlyList<string> Problems
    {
        get
        {
            var problems = new List<string>();
            // A blank address is reported as not configured, so only a given one is checked here.
            if (!string.IsNullOrWhiteSpace(PelrinoUrl)
                && !(Uri.TryCreate(PelrinoUrl, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)))
                problems.Add($"pelrinoUrl in config.json is not an http or https URL: {PelrinoUrl}");
            if (PolicyCheckTimeoutMs <= 0)
                problems.Add($"policyCheckTimeoutMs in config.json must be above 0, not {PolicyCheckTimeoutMs}");
            return problems;
        }
    }
}
