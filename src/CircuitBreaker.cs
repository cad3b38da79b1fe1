namespace Pelrino.ADPF;

/// <summary>Remembers since when Pelrino has not answered.</summary>
public sealed class CircuitBreaker(IClock clock)
{
    private readonly IClock _clock = clock;

    /// <summary>The time of the first failure since the last success, or null while Pelrino answers.</summary>
    public DateTime? DownSince { get; private set; }

    /// <summary>Records a failed call. Only the first failure after a success sets the time, so an outage shows its start.</summary>
    public void RecordFailure() => DownSince ??= _clock.UtcNow;

    /// <summary>Records a call that Pelrino answered, which ends the outage.</summary>
    public void RecordSuccess() => DownSince = null;
}
