namespace Pelrino.ADPF;

using System.Collections.Concurrent;

/// <summary>
/// The names of the accounts whose password changes wait to be sent to Pelrino. Concurrent, because the filter
/// adds changes while the sender takes them.
/// </summary>
public sealed class SyncQueue : ConcurrentQueue<string>;
