/*
 * Counts how often each value taken from lines by a regular expression occurs, and ranks the
 * values. Lines come one by one from a LineDocument, in parallel batches through a BulkLineReader,
 * or from a list in memory. The batched paths turn each line into its distinct values with
 * DistinctKeys and hand the batches, in line order, to Count. TryCompile builds the Regex and, for
 * a plain word alternation, registers a LiteralWords matcher in Literals; DistinctKeys and HasKey
 * then use that matcher instead of the regex. Collect finds the lines that hold one value, and
 * KeyName and ToCsv export a result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// 重複集計。正規表現から「値」（最初のグループ、なければマッチ全体）を抜き、
/// 値ごとの出現回数を数えて多い順のランキングにする。マッチ窓では各ヒット行に式をマッチさせ、行単位の検索では行を走査する。
/// </summary>
public static class Tally
{
    /// <summary>固有の値が数千万に爆発してメモリを食い潰さないための上限（超過分は集計に数えない）。</summary>
    public const int DefaultMaxUnique = 200000;

    /// <summary>
    /// マッチ窓方式の集計。窓の各ヒット行にマッチさせて値を数える。
    /// カウントは値ごとの辞書 1 つで済む — 窓（ヒット全件）は保持しない。
    /// 行が読めない（IOException／ObjectDisposedException）ときは飛ばす（<see cref="Collect(LineDocument, IReadOnlyList{long}, Regex, string, Action{double}?, CancellationToken)"/> と同じ扱い）。
    /// </summary>
    public static TallyResult Run(LineDocument doc, IReadOnlyList<long> hitOffsets, Regex regex,
        int top, int maxUnique = DefaultMaxUnique, Action<double>? progress = null, CancellationToken ct = default)
    {
        // Checked before any line is read; zero or a negative value throws, because Take(top) and
        // Skip(top) below rank against it.
        if (top <= 0) throw new ArgumentOutOfRangeException(nameof(top));
        // Ordinal comparison keeps keys that differ only in case apart, so "Error" and "error" get
        // separate counts.
        var freq = new Dictionary<string, long>(StringComparer.Ordinal);
        long total = 0;
        long dropped = 0;
        bool saturated = false;
        for (int i = 0; i < hitOffsets.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string line;
            // A line that cannot be read is skipped, yet it still counts in the scanned total,
            // which is hitOffsets.Count.
            try { line = doc.GetLineAtOffset(hitOffsets[i]); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { continue; }
            // 同じ行で同じ値は 1 回だけ数える
            HashSet<string>? seen = null;
            foreach (Match m in regex.Matches(line))
            {
                if (!m.Success) continue;
                var key = KeyOf(m);
                // The set is created only at the first match, so lines without a match allocate
                // nothing.
                if (seen is null) seen = [key];
                else if (!seen.Add(key)) continue;
                // Known keys keep counting after the limit; only new keys are refused. With
                // maxUnique = 2 and a and b present, a new c sets saturated and adds 1 to dropped,
                // while another a still counts.
                if (freq.TryGetValue(key, out var c)) freq[key] = c + 1;
                else if (freq.Count < maxUnique) freq[key] = 1;
                else { saturated = true; dropped++; continue; }
                total++;
            }
            // Reports only at i = 0, 1024, 2048 and so on, so the callback runs rarely; the
            // fraction stays below 1 inside the loop.
            if ((i & 1023) == 0) progress?.Invoke(i / (double)Math.Max(1, hitOffsets.Count));
        }
        // Ties are broken by ordinal key, so the order is fixed: {b:3, a:3, c:1} ranks a, b, c.
        var ordered = freq.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        var entries = ordered.Take(top).Select(p => new TallyEntry(p.Key, p.Value)).ToList();
        // With counts 5, 3, 2 and top = 2, Top holds the first two and other is 2.
        long other = ordered.Skip(top).Sum(p => p.Value);
        return new TallyResult(entries, total, hitOffsets.Count, freq.Count, other, saturated, dropped);
    }

    /// <summary>行単位方式の集計。<see cref="BulkLineReader"/> で行を並列に読み、行ごとの値を数える。</summary>
    public static TallyResult Run(BulkLineReader reader, IReadOnlyList<long> hitOffsets, Regex regex, int top,
        int maxUnique = DefaultMaxUnique, Action<double>? progress = null, CancellationToken ct = default)
        => Count(reader.Map(hitOffsets, line => DistinctKeys(regex, line), progress, ct), hitOffsets.Count, top, maxUnique);

    /// <summary>メモリ上の行リストを行単位集計する。</summary>
    public static TallyResult Run(IReadOnlyList<string> lines, Regex regex, int top, int maxUnique = DefaultMaxUnique,
        CancellationToken ct = default)
        => Count(Batches(lines, regex, ct), lines.Count, top, maxUnique);

    /// <summary>行リストの行単位集計。値ごとに最初に現れた行の番号も返す。</summary>
    public static (TallyResult, IReadOnlyDictionary<string, int>) RunWithFirst(IReadOnlyList<string> lines, Regex regex,
        int maxUnique = DefaultMaxUnique, CancellationToken ct = default)
    {
        // Count fills this with the line index where each kept value first appeared; top =
        // int.MaxValue puts every value in Top, so other is 0.
        var first = new Dictionary<string, int>(StringComparer.Ordinal);
        return (Count(Batches(lines, regex, ct), lines.Count, int.MaxValue, maxUnique, first), first);
    }

    /// <summary>ヒット行の行単位集計。値ごとに最初に現れたヒットの番号も返す。</summary>
    public static (TallyResult, IReadOnlyDictionary<string, int>) RunWithFirst(BulkLineReader reader,
        IReadOnlyList<long> hitOffsets, Regex regex, int maxUnique = DefaultMaxUnique,
        CancellationToken ct = default)
    {
        var first = new Dictionary<string, int>(StringComparer.Ordinal);
        // The stored numbers are running positions across the batches that Map returns.
        var batches = reader.Map(hitOffsets, line => DistinctKeys(regex, line), null, ct);
        return (Count(batches, hitOffsets.Count, int.MaxValue, maxUnique, first), first);
    }

    /// <summary>行を <see cref="BatchLines"/> 行ずつに区切り、その区間の各行から並列に値を取る。</summary>
    static IEnumerable<List<string>[]> Batches(IReadOnlyList<string> lines, Regex regex, CancellationToken ct)
    {
        // Runs lazily: each batch of at most BatchLines lines is computed only when Count asks for
        // the next one.
        for (int from = 0; from < lines.Count; from += BatchLines)
        {
            int n = Math.Min(BatchLines, lines.Count - from);
            var batch = new List<string>[n];
            int f = from;
            // Each worker writes only its own slot, so the batch keeps line order without locking;
            // a cancelled token makes Parallel.For throw OperationCanceledException.
            Parallel.For(0, n, new ParallelOptions { CancellationToken = ct },
                i => batch[i] = DistinctKeys(regex, lines[f + i]));
            yield return batch;
        }
    }

    /// <summary>行ごとの値の列を値ごとに数える。<paramref name="first"/> へ値が初めて現れた行の番号を入れる。</summary>
    static TallyResult Count(IEnumerable<List<string>[]> batches, int scanned, int top, int maxUnique,
        Dictionary<string, int>? first = null)
    {
        if (top <= 0) throw new ArgumentOutOfRangeException(nameof(top));
        var freq = new Dictionary<string, long>(StringComparer.Ordinal);
        long total = 0;
        long dropped = 0;
        bool saturated = false;
        // idx runs across all batches, so at is the global line index that first receives.
        int idx = 0;
        foreach (var batch in batches)
            foreach (var keys in batch)
            {
                int at = idx++;
                // A null entry means the line gave no value; it still uses up an index, so later
                // lines keep their numbers.
                if (keys is null) continue;
                foreach (var key in keys)
                {
                    if (freq.TryGetValue(key, out var c)) freq[key] = c + 1;
                    else if (freq.Count < maxUnique) { freq[key] = 1; first?.Add(key, at); }
                    else { saturated = true; dropped++; continue; }
                    total++;
                }
            }
        var ordered = freq.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        var entries = ordered.Take(top).Select(p => new TallyEntry(p.Key, p.Value)).ToList();
        long other = ordered.Skip(top).Sum(p => p.Value);
        // scanned is the number of lines asked for, not the number that gave values.
        return new TallyResult(entries, total, scanned, freq.Count, other, saturated, dropped);
    }

    /// <summary>行から集計する値を取る。同じ行に同じ値は 1 回。値が無ければ null。</summary>
    internal static List<string>? DistinctKeys(Regex regex, string line)
        => Literals.TryGetValue(regex, out var literal) ? literal.DistinctKeys(line) : DistinctKeysByRegex(regex, line);

    /// <summary>この式が正規表現を使わない語の並びとして数えられるか。</summary>
    internal static bool UsesLiteralWords(Regex regex) => Literals.TryGetValue(regex, out _);

    /// <summary>正規表現だけで行から値を取る（語の並びの近道を使わない）。</summary>
    internal static List<string>? DistinctKeysByRegex(Regex regex, string line)
    {
        // keys stays null until a value is found, so a line with no value returns null, which
        // Count skips; Contains keeps each value once, in order of first match.
        List<string>? keys = null;
        foreach (Match m in regex.Matches(line))
        {
            if (!m.Success) continue;
            var key = KeyOf(m);
            keys ??= [];
            if (!keys.Contains(key)) keys.Add(key);
        }
        return keys;
    }

    /// <summary>マッチの値（最初のグループが取れていればそれ、なければマッチ全体）。</summary>
    static string KeyOf(Match m)
        => m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value;

    /// <summary>値 <paramref name="value"/> を含むヒットの番号を集める（読めない行は飛ばす）。</summary>
    public static List<int> Collect(LineDocument doc, IReadOnlyList<long> hitOffsets, Regex regex, string value,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        var result = new List<int>();
        for (int i = 0; i < hitOffsets.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string line;
            // Unreadable lines are skipped but i still advances, so returned numbers remain
            // positions in hitOffsets.
            try { line = doc.GetLineAtOffset(hitOffsets[i]); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { continue; }
            foreach (Match m in regex.Matches(line))
            {
                // Compares the key that KeyOf yields for tallying, ordinally, and stops at the
                // first equal match, so a line is listed at most once.
                if (m.Success && string.Equals(KeyOf(m), value, StringComparison.Ordinal))
                {
                    result.Add(i);
                    break;
                }
            }
            if ((i & 1023) == 0) progress?.Invoke(i / (double)Math.Max(1, hitOffsets.Count));
        }
        return result;
    }

    /// <summary>値 <paramref name="value"/> を含むヒットの番号を、行を並列に読んで集める。</summary>
    public static List<int> Collect(BulkLineReader reader, IReadOnlyList<long> hitOffsets, Regex regex, string value,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        var result = new List<int>();
        // idx advances for every result, hit or not, so each recorded number is that line's
        // position in the flattened sequence from Map.
        int idx = 0;
        foreach (var batch in reader.Map(hitOffsets, line => HasKey(regex, line, value), progress, ct))
            foreach (var hit in batch)
            {
                if (hit) result.Add(idx);
                idx++;
            }
        return result;
    }

    /// <summary>値 <paramref name="value"/> を含む行の番号を集める。</summary>
    public static List<int> Collect(IReadOnlyList<string> lines, Regex regex, string value, CancellationToken ct = default)
    {
        // One flag per line lets the parallel workers write without sharing state; the sequential
        // pass after them returns indices in ascending order.
        var hit = new bool[lines.Count];
        Parallel.For(0, lines.Count, new ParallelOptions { CancellationToken = ct },
            i => hit[i] = HasKey(regex, lines[i], value));
        var result = new List<int>();
        for (int i = 0; i < hit.Length; i++)
            if (hit[i]) result.Add(i);
        return result;
    }

    /// <summary>
    /// Uses the same extraction as the batched tally: the registered LiteralWords matcher if there
    /// is one, else the regex with KeyOf.
    /// </summary>
    static bool HasKey(Regex regex, string line, string value)
    {
        if (Literals.TryGetValue(regex, out var literal))
            return literal.DistinctKeys(line)?.Contains(value) ?? false;
        foreach (Match m in regex.Matches(line))
            if (m.Success && string.Equals(KeyOf(m), value, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>集計の値でさらに検索するときの検索条件。</summary>
    public static SearchOptions DescendOptions(string value) => new(value, false, false, null);

    /// <summary>集計式をコンパイルする。失敗時は日本語・英語のメッセージを返す。</summary>
    public static (bool Ok, string Ja, string En) TryCompile(string pattern, out Regex? regex)
    {
        regex = null;
        if (string.IsNullOrEmpty(pattern))
            return (false, "集計式を入れてください", "Enter a pattern to tally by");
        try
        {
            // Compiled trades a slower start for faster matching over many lines.
            regex = new Regex(RegexDialect.Normalize(pattern), RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // The literal shortcut is attached only if UseLiteralWords is true at compile time; a
            // regex compiled earlier keeps what it had.
            if (UseLiteralWords && LiteralWords.Parse(pattern) is { } literal)
                Literals.Add(regex, literal);
            return (true, "", "");
        }
        catch (ArgumentException ex)
        {
            // Bad pattern syntax makes the Regex constructor throw ArgumentException, whose
            // message goes into both languages.
            return (false, "正規表現が正しくありません: " + ex.Message, "Invalid regular expression: " + ex.Message);
        }
    }

    /// <summary>値の列名。名前付きグループの名前、なければ最初のグループの直前の語、それもなければ既定名。</summary>
    public static string KeyName(string pattern, bool ja)
    {
        var named = Regex.Match(pattern, @"\(\?<([A-Za-z_][A-Za-z0-9_]*)>");
        if (named.Success) return named.Groups[1].Value;
        for (int i = 0; i < pattern.Length; i++)
        {
            // Skips the character after a backslash, so an escaped \( is not taken for a group.
            if (pattern[i] == '\\') { i++; continue; }
            if (pattern[i] != '(') continue;
            if (i + 1 < pattern.Length && pattern[i + 1] == '?') continue;
            // Takes the last identifier before the first capturing group, allowing punctuation
            // after it: "status=(\d+)" gives status, and "T(\d{2}):" gives T.
            var before = Regex.Match(pattern[..i], @"([A-Za-z_][A-Za-z0-9_.:\-]*)[^A-Za-z0-9_]*$");
            // Only the first capturing group is tried; with nothing before it, as in
            // "(ERROR|WARN)", the default name is used.
            if (!before.Success) break;
            return before.Groups[1].Value;
        }
        return ja ? "値" : "value";
    }

    /// <summary>集計結果を CSV（No,値,count,%）にする。</summary>
    public static string ToCsv(TallyResult result, string keyName, bool ja)
    {
        var sb = new StringBuilder();
        sb.Append("No,").Append(Csv(keyName)).Append(",count,%\n");
        int no = 1;
        foreach (var entry in result.Top)
        {
            // The base is TotalMatches, the kept occurrences: 3 out of 12 prints 25.00, always
            // with a dot because of the invariant culture.
            double share = result.TotalMatches > 0 ? entry.Count / (double)result.TotalMatches : 0;
            sb.Append(no++).Append(',').Append(Csv(entry.Value)).Append(',').Append(entry.Count).Append(',')
              .Append((share * 100).ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
        }
        // The remainder row appears only when values beyond top exist, and it takes the next row
        // number.
        if (result.OtherCount > 0)
        {
            double share = result.TotalMatches > 0 ? result.OtherCount / (double)result.TotalMatches : 0;
            sb.Append(no).Append(',').Append(ja ? "その他" : "(other)").Append(',').Append(result.OtherCount).Append(',')
              .Append((share * 100).ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, a quote or a line break, doubling inner quotes:
    /// a"b becomes "a""b".
    /// </summary>
    static string Csv(string v)
        => v.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

    /// <summary>語の並びだけの式を正規表現なしで数えるか（環境変数で切れる）。</summary>
    internal static bool UseLiteralWords { get; set; } = Environment.GetEnvironmentVariable("UVG_NO_LITERAL_TALLY") != "1";

    /// <summary>よく使う集計式。</summary>
    public static readonly string[] Presets =
    [
        "(ERROR|WARN|INFO|DEBUG)",
        "\\[([A-Z]+)\\]",
        "status=(\\d+)",
        "(\\w+)=",
        "^(\\S+)",
        "(\\d{1,3}(?:\\.\\d{1,3}){3})",
        "^(\\d{4}-\\d{2}-\\d{2})",
        "T(\\d{2}):",
        "^[^,]*,([^,]*)",
        "k=\"([^\"]+)\"",
        "v=\"([^\"]+)\"",
    ];

    /// <summary>並列1回あたりの行数の上限。</summary>
    const int BatchLines = 65_536;

    /// <summary>
    /// ConditionalWeakTable ties each entry to its Regex's lifetime; TryCompile always adds to a
    /// new Regex, so Add never meets an existing key.
    /// </summary>
    static readonly ConditionalWeakTable<Regex, LiteralWords> Literals = new();

    /// <summary>「A|B|C」のような語の並びだけの式を、正規表現を使わずに数える。</summary>
    internal sealed class LiteralWords
    {
        readonly string[] _words;
        readonly SearchValues<string> _any;

        LiteralWords(string[] words)
        {
            _words = words;
            _any = SearchValues.Create(words, StringComparison.Ordinal);
        }

        /// <summary>式が語の並びだけなら解く。そうでなければ null。</summary>
        public static LiteralWords? Parse(string pattern)
        {
            var body = pattern;
            // Only one enclosing pair of parentheses is removed: "(ERROR|WARN)" and "ERROR|WARN"
            // both parse, while "(a)|(b)" keeps parentheses and is rejected.
            if (body.Length >= 2 && body[0] == '(' && body[^1] == ')') body = body[1..^1];
            // Any regex metacharacter other than | sends the pattern back to the real regex.
            if (body.Length == 0 || body.AsSpan().IndexOfAny("\\.[]()*+?{}^$#".AsSpan()) >= 0) return null;
            var words = body.Split('|');
            // An empty alternative, as in "a||b", or more than 64 words also falls back to the
            // regex.
            if (words.Length > 64 || words.Any(w => w.Length == 0)) return null;
            return new LiteralWords(words);
        }

        /// <summary>行に現れる語を重複なしで取る。無ければ null。</summary>
        public List<string>? DistinctKeys(string line)
        {
            List<string>? keys = null;
            var rest = line.AsSpan();
            while (rest.Length > 0)
            {
                // Jumps to the next place where some word begins; the first word in _words that
                // matches there wins, like regex alternation, so with ERR|ERROR the text ERROR
                // yields ERR.
                int at = rest.IndexOfAny(_any);
                if (at < 0) break;
                var tail = rest[at..];
                string? word = null;
                foreach (var w in _words)
                {
                    if (tail.StartsWith(w.AsSpan(), StringComparison.Ordinal))
                    {
                        word = w;
                        break;
                    }
                }
                if (word is null) break;
                keys ??= [];
                if (!keys.Contains(word)) keys.Add(word);
                // Scanning resumes after the whole word, so matches never overlap, as with
                // Regex.Matches.
                rest = tail[word.Length..];
            }
            return keys;
        }
    }
}
