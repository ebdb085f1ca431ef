/*
 * Turns regex matches into output text by a template. The constructor compiles the pattern once
 * and parses the template into fields made of literal text, group references, line-number parts
 * and file-name parts. Extract captures each match's groups into FormatRecords, and Render or
 * RenderJson later turn those records into plain text, quoted CSV or one JSON line. RenderFirst
 * matches and renders in one step straight from the Match, reusing builders kept per thread.
 * Template numbers such as $1 count parentheses from left to right, and LeftToRight maps them to
 * .NET group numbers.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>整形テンプレートで正規表現の一致を整形する。
/// <c>${name}</c> / <c>${番号}</c> / <c>${line}</c> / <c>${file}</c> をフィールドにし、<c>$$</c> と <c>\n \t \\</c> は実体にする。
/// CSV だけ <c>列,列</c> の <c>,</c> を列の区切りにする。</summary>
public sealed class RecordFormatter
{
    /// <summary>
    /// One part list per output column; without CSV there is exactly one, because only CSV mode
    /// splits the template on commas.
    /// </summary>
    private readonly List<List<Part>> _fields;
    private readonly bool _csv;
    /// <summary>
    /// Builders reused by RenderFirst on each thread; ThreadStatic fields start null on every
    /// thread, so they are created lazily where used rather than by an initializer.
    /// </summary>
    [ThreadStatic] private static StringBuilder? _line;
    [ThreadStatic] private static StringBuilder? _field;
    public Regex Regex { get; }
    public RecordFormatter(string template, string pattern, bool ignoreCase, bool csv, bool all)
    {
        Regex = Compile(pattern, ignoreCase);
        _csv = csv;
        _all = all;
        (List<List<Part>> fields, (string Ja, string En)? error) = Parse(template, Regex, csv);
        if (error is not null)
        {
            // Parse reports a message in Japanese and in English, and the constructor throws with
            // the Japanese one.
            throw new ArgumentException(error.Value.Item1);
        }
        _fields = fields;
    }
    /// <summary>投入仕様のパイプラインから、整形ステージを探して作る。整形ステージがなければ null。</summary>
    public static RecordFormatter For(PipelineSpec spec, bool csv)
    {
        // Only the first format stage counts, and PipelineRules.FormatSource must supply a search
        // pattern ahead of it or an ArgumentException is thrown.
        int formatAt = spec.Stages.ToList().FindIndex(s => s is FormatStage);
        if (formatAt < 0)
        {
            // Callers get null when the pipeline has no format stage, despite the non-nullable
            // return type.
            return null!;
        }
        FormatStage format = (FormatStage)spec.Stages[formatAt];
        var source = PipelineRules.FormatSource(spec, formatAt)
            ?? throw new ArgumentException("-format の前に、( ) のある正規表現の検索を書いてください");
        return new RecordFormatter(format.Template, source.Pattern, source.IgnoreCase, csv, format.All);
    }
    /// <summary>正規表現の <c>( )</c> の個数（名前付きも含む）。式が読めなければ 0。</summary>
    public static int GroupCount(string pattern)
    {
        // GetGroupNumbers includes group 0, the whole match, hence minus one; a pattern that does
        // not compile counts as zero groups.
        try { return Compile(pattern, false).GetGroupNumbers().Length - 1; }
        catch (ArgumentException) { return 0; }
    }
    /// <summary><c>( )</c> を左から右の順に数え、それぞれのグループ番号を返す。
    /// 数えた個数が式のグループ数と合わなければ 1 から順の番号を返す。</summary>
    internal static int[] LeftToRight(string pattern, Regex regex)
    {
        var numbers = new List<int>();
        int next = 0;
        bool classOpen = false;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // An escaped character is skipped, so \( is not counted as a group.
            if (c == '\\') { i++; continue; }
            if (classOpen) { if (c == ']') { classOpen = false; } continue; }
            if (c == '[')
            {
                classOpen = true;
                if (i + 1 < pattern.Length && pattern[i + 1] == '^') { i++; }
                // Inside a character class nothing counts until ]; a ] right after [ or [^ is
                // literal and does not close the class.
                if (i + 1 < pattern.Length && pattern[i + 1] == ']') { i++; }
                continue;
            }
            if (c != '(') { continue; }
            // A ( not followed by ? is an unnamed capture and takes the next position.
            if (i + 1 >= pattern.Length || pattern[i + 1] != '?') { numbers.Add(++next); continue; }
            int k = i + 2;
            if (k < pattern.Length && pattern[k] == 'P') { k++; }
            // Only (?<name>, (?'name' and (?P<name> capture here; lookbehinds (?<= and (?<!, and
            // (?:, (?= and the like, are skipped.
            if (k >= pattern.Length || (pattern[k] != '<' && pattern[k] != '\'') || k + 1 >= pattern.Length
                || pattern[k + 1] is '=' or '!')
            {
                continue;
            }
            char close = pattern[k] == '<' ? '>' : '\'';
            int end = pattern.IndexOf(close, k + 1);
            if (end <= k) { continue; }
            // Named groups take the number .NET gave them: for (?<y>\d+)-(\d+) .NET numbers the
            // unnamed group 1 and y 2, so the result is [2, 1] and template $1 means y.
            int named = regex.GroupNumberFromName(pattern[(k + 1)..end]);
            if (named >= 0)
            {
                numbers.Add(named);
            }
        }
        int count = regex.GetGroupNumbers().Length - 1;
        // If the scan's count differs from the real group count, plain order 1..count is used
        // instead.
        return numbers.Count == count ? numbers.ToArray() : [.. Enumerable.Range(1, count)];
    }
    /// <summary>テンプレートが正規表現と合うかを調べる。合わなければその説明、式が読めなければ null。</summary>
    public static (string Ja, string En)? Check(string template, string pattern)
    {
        // Template problems come back as messages; only a pattern that does not compile gives
        // null.
        try { return Parse(template, Compile(pattern, false), false).Error; }
        catch (ArgumentException) { return null; }
    }
    public IEnumerable<FormatRecord> Extract(long line, string text)
    {
        Match m = Regex.Match(text);
        while (m.Success)
        {
            string?[] groups = new string[m.Groups.Count];
            // Groups that did not take part become empty strings, so rendering and masking later
            // see "" rather than null.
            for (int i = 0; i < groups.Length; i++) { groups[i] = m.Groups[i].Success ? m.Groups[i].Value : ""; }
            yield return new FormatRecord(line, groups);
            // Without all, only the first match on the line yields a record.
            if (!_all) { yield break; }
            m = m.NextMatch();
        }
    }
    /// <summary>フィールドの並びを文字列にする。CSV はフィールドを <c>,</c> でつなぐ。</summary>
    public string Render(FormatRecord record, string file, long lineNumber, OutputMasker? masker)
    {
        // In CSV each field is built and then quoted by Csv on its own before the commas join
        // them.
        return _csv
            ? string.Join(',', _fields.Select(f => Csv(Join(f, record, file, lineNumber, masker))))
            : Join(_fields[0], record, file, lineNumber, masker);
    }
    private readonly bool _all;
    /// <summary>最初の一致を整形する。戻り値が null なら一致なし。</summary>
    public string? RenderFirst(string text, string file, long lineNumber, OutputMasker? masker)
    {
        Match m = Regex.Match(text);
        if (!m.Success) { return null; }
        // The builders are cleared, not reallocated; ToString copies the result out before the
        // next call on this thread reuses them.
        StringBuilder line = _line ?? (_line = new StringBuilder(256));
        StringBuilder field = _field ?? (_field = new StringBuilder(128));
        line.Clear();
        for (int f = 0; f < _fields.Count; f++)
        {
            // Without CSV there is only one field, so the loop ends after it.
            if (!_csv) { AppendParts(line, _fields[f], m, file, lineNumber, masker); break; }
            if (f > 0) { line.Append(','); }
            field.Clear();
            AppendParts(field, _fields[f], m, file, lineNumber, masker);
            bool quote = false;
            // Scanning the builder chunk by chunk avoids making a string; quoting is needed for
            // the same characters as Csv: comma, quote, CR and LF.
            foreach (ReadOnlyMemory<char> chunk in field.GetChunks())
            {
                if (chunk.Span.IndexOfAny(",\"\r\n".AsSpan()) >= 0) { quote = true; break; }
            }
            if (!quote) { line.Append(field); continue; }
            line.Append('"');
            foreach (ReadOnlyMemory<char> chunk in field.GetChunks())
            {
                foreach (char ch in chunk.Span)
                {
                    // Quotes inside a quoted field are doubled, so a"b becomes "a""b".
                    if (ch == '"') { line.Append('"'); }
                    line.Append(ch);
                }
            }
            line.Append('"');
        }
        return line.ToString();
    }
    private static void AppendParts(StringBuilder sb, List<Part> parts, Match m, string? file,
        long lineNumber, OutputMasker? masker)
    {
        foreach (Part p in parts)
        {
            switch (p)
            {
                case Text t:
                    sb.Append(t.Value);
                    break;
                case Group g:
                    System.Text.RegularExpressions.Group raw = m.Groups[g.Number];
                    // With a masker, a group that did not match is passed as ""; without one,
                    // nothing is added.
                    if (masker is not null) { sb.Append(masker.Apply(raw.Success ? raw.Value : "")); }
                    else if (raw.Success) { sb.Append(raw.ValueSpan); }
                    break;
                case LineNumber:
                    sb.Append(lineNumber.ToString(CultureInfo.InvariantCulture));
                    break;
                case FileName:
                    sb.Append(file ?? "");
                    break;
            }
        }
    }
    /// <summary>フィールドを JSON の 1 行にする。同じキーは最初のものだけ残す。</summary>
    public string RenderJson(FormatRecord record, string? file, long lineNumber, OutputMasker? masker)
    {
        var pairs = new List<(string, string)>();
        foreach (Part p in _fields.SelectMany(f => f))
        {
            (string, string)? pair = p switch
            {
                Group g => (g.Key, Mask(record.Groups[g.Number], masker)),
                LineNumber => ("line", lineNumber.ToString(CultureInfo.InvariantCulture)),
                FileName _ => ("file", file ?? ""),
                _ => null,
            };
            // Text parts have no key and are dropped; when a key repeats, for example $1 written
            // twice, only the first value stays.
            if (pair is { } v && !pairs.Exists(x => x.Item1 == v.Item1)) { pairs.Add(v); }
        }
        return JsonLines.Record(pairs);
    }
    public static string Header(string header)
    {
        // Each comma-separated header name is quoted like a data field, so the header and the rows
        // follow the same CSV rules.
        return string.Join(',', header.Split(',').Select(Csv));
    }
    public static string Csv(string value)
    {
        // A value containing a comma, quote, CR or LF is wrapped in quotes with inner quotes
        // doubled; any other value is returned as it is.
        return value.AsSpan().IndexOfAny(",\"\r\n".AsSpan()) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
    private static string Join(List<Part> parts, FormatRecord record, string? file, long lineNumber, OutputMasker? masker)
    {
        var sb = new StringBuilder();
        foreach (Part p in parts)
        {
            sb.Append(p switch
            {
                Text t => t.Value,
                Group g => Mask(record.Groups[g.Number], masker),
                LineNumber _ => lineNumber.ToString(CultureInfo.InvariantCulture),
                FileName _ => file ?? "",
                _ => "",
            });
        }
        return sb.ToString();
    }
    private static string Mask(string? value, OutputMasker? masker) { return masker is not null ? masker.Apply(value) : value!; }
    private static Regex Compile(string pattern, bool ignoreCase)
    {
        // The pattern goes through RegexDialect.Normalize first, so Parse and LeftToRight scan the
        // normalized text from regex.ToString(), not the text the user typed.
        return new Regex(SolneRel.Core.RegexDialect.Normalize(pattern),
            RegexOptions.CultureInvariant | RegexOptions.Compiled
            | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
    }
    private static (List<List<Part>> Fields, (string Ja, string En)? Error) Parse(string template, Regex regex, bool csv)
    {
        var fields = new List<List<Part>> { new() };
        var text = new StringBuilder();
        void Flush()
        {
            if (text.Length > 0) { fields[^1].Add(new Text(text.ToString())); text.Clear(); }
        }
        int[] index = LeftToRight(regex.ToString(), regex);
        int count = index.Length;
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // Only \\, \n and \t are escapes; any other backslash stays as literal text.
            if (c == '\\' && i + 1 < template.Length && template[i + 1] is '\\' or 'n' or 't')
            {
                char e = template[++i];
                text.Append(e switch { 'n' => '\n', 't' => '\t', _ => '\\' });
                continue;
            }
            // In CSV every comma starts a new field, after the pending text is flushed into the
            // current one.
            if (c == ',' & csv)
            {
                Flush();
                fields.Add(new List<Part>());
                continue;
            }
            // A $ at the very end stays literal text, and so does a $ followed by anything other
            // than $, a digit or {.
            if (c != '$' || i + 1 >= template.Length)
            {
                text.Append(c);
                continue;
            }
            char d = template[i + 1];
            if (d == '$') { text.Append('$'); i++; continue; }
            if (char.IsAsciiDigit(d))
            {
                int j = i + 1, n = 0;
                // At most two digits are read, so $123 is group 12 followed by the text 3; $0 is
                // the whole match.
                while (j < template.Length && j < i + 3 && char.IsAsciiDigit(template[j])) { n = n * 10 + (template[j++] - '0'); }
                if (n > count)
                {
                    return (null!, ($"-format の ${n} に当たる ( ) がありません（式の ( ) は {count} 個）", $"-format: there is no group for ${n} (the pattern has {count})"));
                }
                Flush();
                // Template numbers are left-to-right positions, and index turns them into .NET
                // group numbers.
                fields[^1].Add(new Group(n == 0 ? 0 : index[n - 1], n.ToString(CultureInfo.InvariantCulture)));
                i = j - 1;
                continue;
            }
            if (d == '{')
            {
                int close = template.IndexOf('}', i + 2);
                if (close < 0)
                {
                    return (null!, ("-format の ${ が閉じていません", "-format: ${ is not closed"));
                }
                string group = template[(i + 2)..close];
                Flush();
                if (group == "line") { fields[^1].Add(new LineNumber()); }
                else if (group == "file") { fields[^1].Add(new FileName()); }
                else if (int.TryParse(group, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n <= count)
                {
                    fields[^1].Add(new Group(n == 0 ? 0 : index[n - 1], group));
                }
                else
                {
                    int named = regex.GroupNumberFromName(group);
                    if (named >= 0) { fields[^1].Add(new Group(named, group)); }
                    else
                    {
                        return (null!, ("-format の ${" + group + "} に当たる名前付きの ( ) がありません",
                            "-format: there is no named group for ${" + group + "}"));
                    }
                }
                // Parsing resumes after the closing brace.
                i = close;
                continue;
            }
            text.Append(c);
        }
        Flush();
        return (fields, null);
    }
    /// <summary>
    /// Template parts are literal text, a group with its .NET number and the key as written in the
    /// template, and the line-number and file-name placeholders.
    /// </summary>
    private abstract record Part;
    private sealed record Text(string Value) : Part;
    private sealed record Group(int Number, string Key) : Part;
    private sealed record LineNumber : Part;
    private sealed record FileName : Part;
}
