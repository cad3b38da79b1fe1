namespace Pelrino.ADPF;

/// <summary>What the filter counted since its start, and when the last notable events happened.</summary>
public sealed class Counters
{
    /// <summary>Password checks asked of Pelrino.</summary>
    public long Checks { get; set; }

    /// <summary>Passwords that the policy rejected.</summary>
    public long Rejected { get; set; }

    /// <summary>Password changes that reached Pelrino.</summary>
    public long Synced { get; set; }

    /// <summary>Password changes that were lost before they reached Pelrino.</summary>
    public long Missed { get; set; }

    /// <summary>Password checks that were skipped because Pelrino could not answer in time.</summary>
    public long FailOpen { get; set; }

    /// <summary>When the last check was skipped (UTC), or null if none was.</summary>
    public DateTime? LastFailOpen { get; set; }

    /// <summary>When Pelrino last refused the filter's key (UTC), or null if it never did.</summary>
    public DateTime? LastPermissionMissing { get; set; }

    /// <summary>Since when Pelrino has not accepted this domain controller's registration (UTC), or null.</summary>
    public DateTime? NotRegisteredSince { get; set; }
}
