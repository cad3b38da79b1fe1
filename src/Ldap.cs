/*
 * Escapes a value for an LDAP search filter by replacing each special character with a backslash
 * and its two-digit hex code.
 */
namespace Pelrino.ADPF;

using System.Text;

public static class Ldap
{
    /// <summary>Escapes an LDAP filter value.</summary>
    public static string Escape(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // For example, a(b becomes a\28b; every other character is copied unchanged.
            sb.Append(ch switch
            {
                '*' => "\\2a",
                '(' => "\\28",
                ')' => "\\29",
                '\\' => "\\5c",
                '\0' => "\\00",
                _ => ch.ToString(),
            });
        }
        return sb.ToString();
    }
}
