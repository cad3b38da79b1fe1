/*
 * Checks that Ldap.Escape hex-escapes asterisk, parentheses, backslash and NUL.
 */
namespace Pelrino.ADPF.Tests;

public sealed class LdapTests
{
    [Fact]
    public void Escape_HexEncodesTheFiveSpecialCharactersAndCopiesTheRest() =>
        Assert.Equal(@"a\2a\28\29\5c\00", Ldap.Escape("a*()\\\0"));
}
