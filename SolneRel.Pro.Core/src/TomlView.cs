/*
 * Defines the TOML format error, which carries a line number, and the record for one parsed header
 * or key-value. TomlView scans a TOML text line by line into those records, without building a
 * document: callers find the table they want by its path and cut or add whole lines, so the rest of
 * the file, comments included, stays as it was. It also reads the few value forms a config entry
 * needs (strings and arrays of strings) and writes strings back in TOML form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolneRel.Pro.Core;

/// <summary>TOML の書式誤り（行番号つき）。</summary>
public sealed class TomlFormatException : FormatException
{
    public TomlFormatException(string message, int line) : base($"{message} (line {line})") => Line = line;

    public int Line { get; }
}

/// <summary>TOML の 1 定義（テーブルのヘッダー、またはキー=値）。</summary>
public sealed record TomlDef(IReadOnlyList<string> Path, bool IsHeader, string HeaderRaw, string? Value, int Line);

/// <summary>
/// TOML を行単位で読む（書き換えは呼ぶ側が行で行う）。Path はヘッダーでは表の名前、キー=値では
/// 表の名前につないだ完全なキー。Value は値の生の文字列（複数行にわたる物はそのまま）。Line は 1 始まり。
/// </summary>
public static class TomlView
{
    /// <summary>全定義を出てくる順に返す。書式が崩れていれば TomlFormatException。</summary>
    public static List<TomlDef> Parse(string text)
    {
        var defs = new List<TomlDef>();
        // Only CRLF is turned into LF before splitting, so each element's index plus one is the
        // 1-based line number reported in errors and in TomlDef.Line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // The table path starts empty, so keys before the first header get a path of their key
        // parts alone.
        IReadOnlyList<string> table = Array.Empty<string>();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            var number = i + 1;
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                // An array-of-tables header "[[x]]" is closed by the first "]]" found; a plain
                // header is closed by the first "]".
                var array = line.StartsWith("[[", StringComparison.Ordinal);
                var close = line.IndexOf(array ? "]]" : "]", StringComparison.Ordinal);
                if (close < 0) throw new TomlFormatException("table header is not closed", number);
                var rest = line[(close + (array ? 2 : 1))..].Trim();
                // Only a comment may follow the closing bracket; "[a] b" throws.
                if (rest.Length > 0 && rest[0] != '#') throw new TomlFormatException("text after a table header", number);
                // The header's key parts become the current table, which prefixes every key-value
                // until the next header.
                table = Keys(line[(array ? 2 : 1)..close], number);
                defs.Add(new TomlDef(table, true, line, null, number));
                continue;
            }
            // KeyEnd finds the first '=' that is outside quotes, so a quoted key such as "a=b" = 1
            // splits at the second '='.
            var eq = KeyEnd(line, number);
            var key = Keys(line[..eq], number);
            // The value may run over several lines (arrays, inline tables, multi-line strings).
            var value = new StringBuilder(line[(eq + 1)..]);
            // start records where the entry began, so a multi-line value is reported at its first
            // line, both in the def and in errors.
            var start = i;
            // Following raw lines are appended with '\n' until every bracket and string is closed:
            // "[1, 2," then "3]" ends at the second line.
            while (!ValueComplete(value.ToString(), number))
            {
                // Running out of lines inside an open value throws at the line where the entry
                // started.
                if (++i >= lines.Length) throw new TomlFormatException("value is not closed", start + 1);
                value.Append('\n').Append(lines[i]);
            }
            // Under [server], the line "tls.cert = 1" gives the path server, tls, cert.
            var path = new List<string>(table);
            path.AddRange(key);
            defs.Add(new TomlDef(path, false, "", StripComment(value.ToString()).Trim(), start + 1));
        }
        return defs;
    }

    /// <summary>基本文字列か、リテラル文字列の値。それ以外は null。</summary>
    public static string? ReadString(string? value)
    {
        if (value is null) return null;
        var pos = 0;
        // The string must fill the whole trimmed value: "\"a\" x" returns null, and so does
        // '"""a"""', because the first two quotes read as an empty string.
        var s = ReadStringAt(value.Trim(), ref pos);
        return s != null && pos == value.Trim().Length ? s : null;
    }

    /// <summary>文字列だけの配列の値。それ以外は null。</summary>
    public static List<string>? ReadStringArray(string? value)
    {
        if (value is null) return null;
        var v = value.Trim();
        // Here pos starts just after '[', and v.Length - 1 is the index of the closing ']'.
        if (v.Length < 2 || v[0] != '[' || v[^1] != ']') return null;
        var items = new List<string>();
        var pos = 1;
        while (true)
        {
            // SkipBlank also steps over comments, so arrays written over several lines with
            // comments still read.
            SkipBlank(v, ref pos);
            // Reaching ']' ends the array, so "[]" gives an empty list and a trailing comma is
            // accepted.
            if (pos >= v.Length - 1) return items;
            var s = ReadStringAt(v, ref pos);
            if (s is null) return null;
            items.Add(s);
            SkipBlank(v, ref pos);
            // Items must be separated by commas: ["a" "b"] returns null, and so does any item that
            // is not a single-line string.
            if (pos < v.Length - 1 && v[pos] == ',') pos++;
            else if (pos < v.Length - 1) return null;
        }
    }

    /// <summary>TOML の基本文字列として書く（"…"、\ と " と制御文字はエスケープ）。</summary>
    public static string Quote(string s)
    {
        var b = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': b.Append("\\\\"); break;
                case '"': b.Append("\\\""); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20 || c == 0x7f) b.Append($"\\u{(int)c:X4}");
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    /// <summary>A dotted key ("a.b", "a.\"b.c\"", 'x') as its parts.</summary>
    private static List<string> Keys(string raw, int line)
    {
        var keys = new List<string>();
        var pos = 0;
        // Each part is either a quoted string or a run of letters, digits, '_' and '-'; parts are
        // joined by '.' with optional blanks, so "a . b" gives a and b.
        raw = raw.Trim();
        while (pos < raw.Length)
        {
            SkipBlank(raw, ref pos);
            if (pos < raw.Length && raw[pos] is '"' or '\'')
            {
                keys.Add(ReadStringAt(raw, ref pos) ?? throw new TomlFormatException("bad quoted key", line));
            }
            else
            {
                var start = pos;
                while (pos < raw.Length && (char.IsLetterOrDigit(raw[pos]) || raw[pos] is '_' or '-')) pos++;
                if (pos == start) throw new TomlFormatException("bad key", line);
                keys.Add(raw[start..pos]);
            }
            SkipBlank(raw, ref pos);
            if (pos < raw.Length)
            {
                // Anything other than '.' after a part, as in "a b", is rejected.
                if (raw[pos] != '.') throw new TomlFormatException("bad key", line);
                pos++;
            }
        }
        // An empty key, as in "[]" or "= 1", reaches here.
        if (keys.Count == 0) throw new TomlFormatException("empty key", line);
        return keys;
    }

    /// <summary>The index of the '=' that ends the key, skipping quoted key parts.</summary>
    private static int KeyEnd(string line, int number)
    {
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] is '"' or '\'')
            {
                var q = line[i];
                // Inside double quotes a backslash skips the next character, so \" does not end
                // the key part; single-quoted parts have no escapes. An unclosed quote runs to the
                // end and throws.
                i++;
                while (i < line.Length && line[i] != q) i += line[i] == '\\' && q == '"' ? 2 : 1;
            }
            else if (line[i] == '=') return i;
        }
        throw new TomlFormatException("expected key = value", number);
    }

    /// <summary>True when every bracket and string opened in the value text is closed.</summary>
    private static bool ValueComplete(string v, int line)
    {
        // depth counts '[' and '{' against ']' and '}' outside strings and comments; the value is
        // complete once depth is zero or less.
        var depth = 0;
        for (var i = 0; i < v.Length; i++)
        {
            var c = v[i];
            if (c == '#') { while (i < v.Length && v[i] != '\n') i++; continue; }
            if (c is '"' or '\'')
            {
                // A tripled quote opens a multi-line string; a single quote opens a string that
                // must close on the same line.
                var triple = i + 2 < v.Length && v[i + 1] == c && v[i + 2] == c;
                var close = triple ? new string(c, 3) : c.ToString();
                i += triple ? 3 : 1;
                while (true)
                {
                    // Hitting the end of the text inside a string reports the value as incomplete,
                    // so Parse appends the next line.
                    if (i >= v.Length) return false;
                    if (c == '"' && v[i] == '\\') { i += 2; continue; }
                    // A single-line string that is still open at the next appended line throws,
                    // reporting the entry's first line.
                    if (!triple && v[i] == '\n') throw new TomlFormatException("string is not closed", line);
                    // i is left on the last closing quote so the outer loop's increment steps past
                    // it.
                    if (string.CompareOrdinal(v, i, close, 0, close.Length) == 0) { i += close.Length - 1; break; }
                    i++;
                }
                continue;
            }
            if (c is '[' or '{') depth++;
            else if (c is ']' or '}') depth--;
        }
        return depth <= 0;
    }

    /// <summary>The value text without a trailing comment (a '#' outside strings).</summary>
    private static string StripComment(string v)
    {
        var b = new StringBuilder();
        for (var i = 0; i < v.Length; i++)
        {
            var c = v[i];
            // The comment text is dropped, but its ending newline is kept, so a multi-line value
            // keeps its line breaks.
            if (c == '#') { while (i < v.Length && v[i] != '\n') i++; if (i < v.Length) b.Append('\n'); continue; }
            if (c is '"' or '\'')
            {
                var start = i;
                var triple = i + 2 < v.Length && v[i + 1] == c && v[i + 2] == c;
                var close = triple ? new string(c, 3) : c.ToString();
                i += triple ? 3 : 1;
                while (i < v.Length)
                {
                    if (c == '"' && v[i] == '\\') { i += 2; continue; }
                    if (string.CompareOrdinal(v, i, close, 0, close.Length) == 0) { i += close.Length - 1; break; }
                    i++;
                }
                // Strings are copied whole, so a '#' inside a string is not taken for a comment;
                // Math.Min keeps an unclosed string at the end within bounds.
                b.Append(v, start, Math.Min(i + 1, v.Length) - start);
                continue;
            }
            b.Append(c);
        }
        return b.ToString();
    }

    private static void SkipBlank(string s, ref int pos)
    {
        // Skips whitespace and whole comments, stopping at the first other character.
        while (pos < s.Length)
        {
            if (char.IsWhiteSpace(s[pos])) pos++;
            else if (s[pos] == '#') { while (pos < s.Length && s[pos] != '\n') pos++; }
            else break;
        }
    }

    /// <summary>Reads one single-line basic or literal string at pos; null when there is none.</summary>
    private static string? ReadStringAt(string s, ref int pos)
    {
        // The opening quote decides the kind: '"' strings handle escapes, while '\'' strings are
        // taken as they stand.
        if (pos >= s.Length || s[pos] is not ('"' or '\'')) return null;
        var q = s[pos++];
        var b = new StringBuilder();
        while (pos < s.Length && s[pos] != q)
        {
            if (q == '"' && s[pos] == '\\' && pos + 1 < s.Length)
            {
                var e = s[pos + 1];
                pos += 2;
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u' or 'U':
                        var n = e == 'u' ? 4 : 8;
                        if (pos + n > s.Length) return null;
                        b.Append(char.ConvertFromUtf32(Convert.ToInt32(s.Substring(pos, n), 16)));
                        pos += n;
                        break;
                    // Any other escaped character is kept as it is, so \" gives a quote and \\ a
                    // backslash.
                    default: b.Append(e); break;
                }
                continue;
            }
            b.Append(s[pos++]);
        }
        // No closing quote returns null; otherwise pos moves past the quote so the caller
        // continues after the string.
        if (pos >= s.Length) return null;
        pos++;
        return b.ToString();
    }
}
