/*
 * The regex dialect the search boxes, the command line and the MCP tools accept, turned into .NET
 * syntax. It is .NET syntax plus the Python/PCRE spellings of named groups that users paste from
 * other tools: (?P<name>...) becomes (?<name>...) and the back-reference (?P=name) becomes
 * \k<name>. Escapes and character classes are copied as they are.
 */
using System.Text;

namespace SolneRel.Core;

public static class RegexDialect
{
    /// <summary>The pattern in .NET syntax; a pattern without the other spellings comes back unchanged.</summary>
    public static string Normalize(string pattern)
    {
        if (!pattern.Contains("(?P", StringComparison.Ordinal))
            return pattern;
        var sb = new StringBuilder(pattern.Length);
        bool inClass = false;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            if (c == '\\' && i + 1 < pattern.Length)
            {
                // An escaped character is never the start of a group or the end of a class.
                sb.Append(c).Append(pattern[++i]);
                continue;
            }
            if (inClass)
            {
                if (c == ']') inClass = false;
                sb.Append(c);
                continue;
            }
            if (c == '[')
            {
                inClass = true;
                sb.Append(c);
                continue;
            }
            if (c == '(' && string.CompareOrdinal(pattern, i, "(?P<", 0, 4) == 0)
            {
                sb.Append("(?<");
                i += 3;
                continue;
            }
            if (c == '(' && string.CompareOrdinal(pattern, i, "(?P=", 0, 4) == 0
                && pattern.IndexOf(')', i + 4) is var close and > 0)
            {
                sb.Append(@"\k<").Append(pattern, i + 4, close - i - 4).Append('>');
                i = close;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
