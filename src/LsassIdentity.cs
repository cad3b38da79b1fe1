namespace Pelrino.ADPF;

/// <summary>
/// Decides whether a process that asked for a service is really lsass.exe, the only client the service believes.
/// </summary>
public static class LsassIdentity
{
    /// <summary>
    /// When lsaPid is known, the client must have that pid. Otherwise the client must be the only process among
    /// lsassNamedPids; a second lsass anywhere on the machine refuses.
    /// </summary>
    public static bool IsLsass(uint clientPid, string? clientImagePath, uint? lsaPid,
        IReadOnlyCollection<int> lsassNamedPids, string systemDirectory)
    {
        // Pid 0 is never accepted.
        if (clientPid == 0)
            return false;

        // The image path is a cross-check, compared case-insensitively; a path that is not known proves nothing
        // and falls through.
        if (clientImagePath is not null && !string.Equals(clientImagePath, systemDirectory.TrimEnd('\\') + "\\lsass.exe", StringComparison.OrdinalIgnoreCase))
            return false;

        // Both null and 0 fall through to the name check.
        if (lsaPid is > 0)
            return clientPid == lsaPid;

        // An empty list or a second lsass refuses.
        return lsassNamedPids.Count == 1 && lsassNamedPids.First() == clientPid;
    }
}
