namespace Pelrino.ADPF;

/// <summary>The time as the service sees it, so that a caller can fix it.</summary>
public interface IClock
{
    /// <summary>The current time, in UTC.</summary>
    DateTime UtcNow { get; }
}

/// <summary>The clock the program creates: the machine's own time.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>The machine's current time, in UTC.</summary>
    public DateTime UtcNow => DateTime.UtcNow;
}
