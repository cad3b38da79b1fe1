/*
 * Checks LsassIdentity.IsLsass against the pid, image path, reported LSA pid and name-matched
 * process list, with System32 as the system folder.
 */
namespace Pelrino.ADPF.Tests;

public sealed class LsassIdentityTests
{
    /// <summary>
    /// A foreign image fails despite matching pids; with LSA pid 0, the client must be the only
    /// name match.
    /// </summary>
    [Theory]
    [InlineData(0, null, 0, "0", false)]
    [InlineData(5, @"C:\Windows\System32\evil.exe", 5, "5", false)]
    [InlineData(5, @"c:\windows\system32\LSASS.EXE", 5, "", true)]
    [InlineData(5, null, 5, "", true)]
    [InlineData(5, null, 6, "5", false)]
    [InlineData(5, null, 0, "5", true)]
    [InlineData(5, null, 0, "", false)]
    [InlineData(5, null, 0, "5,6", false)]
    public void IsLsass_ChecksPidImagePathAndTheOnlyLsass(int client, string? image, int lsaPid, string named, bool expected) =>
        Assert.Equal(expected, LsassIdentity.IsLsass((uint)client, image, (uint)lsaPid,
            named.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(), @"C:\Windows\System32\"));
}
