/*
 * Reorders line hits, groups them into word sequences, or builds per-word line lists; hits holds
 * offsets and lines holds line numbers at the same indexes. Each method gets per-line results
 * either from the supplied texts, computed in parallel but kept in order, or from reader.Map over
 * the offsets. The results are consumed page by page and paired back to their hit by a running
 * counter. That pairing depends on one result per hit, in input order.
 */
namespace SolneRel.Pro.Core.Investigation;

public static class TextStages {
  public static List<(long Offset, long Line)> SortByKey(BulkLineReader reader, IReadOnlyList<long> hits, IReadOnlyList<long> lines, System.Text.RegularExpressions.Regex key, Action<double>? progress = null, CancellationToken ct = default, IReadOnlyList<string>? texts = null) {
    List<(long Offset, long Line, string? Text, int Rank)> all = new(hits.Count);
    // With a capture group that matched, the key is group 1, otherwise the whole match; for
    // example, the pattern id=(\d+) on "id=42" gives "42". A line the pattern does not match gets
    // null.
    Func<string, string?> extract = (string text) => {
      System.Text.RegularExpressions.Match match = key.Match(text);
      if (!match.Success) return null;
      return match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
    };
    // Rank is the hit's index across all pages, so it ties each value back to hits and lines.
    int rank = 0;
    IEnumerable<string?[]> pages = texts is not null ? new PreloadedPages<string?[]>(texts.AsParallel().AsOrdered().WithCancellation(ct).Select(extract).ToArray()) : reader.Map(hits, extract, progress, ct);
    foreach (string?[] page in pages) foreach (string? value in page) {
      all.Add((hits[rank], lines[rank], value, rank));
      rank++;
    }
    all.Sort((a, b) => {
      // Lines without a key sort after all keyed lines, and among themselves they keep their
      // original order.
      if (a.Text is null || b.Text is null) return a.Text is null != (b.Text is null) ? a.Text is null ? 1 : -1 : a.Rank.CompareTo(b.Rank);
      int cmp = CompareKeys(a.Text, b.Text);
      // Breaking ties by rank keeps equal keys in input order, because List.Sort is not stable.
      return cmp != 0 ? cmp : a.Rank.CompareTo(b.Rank);
    });
    progress?.Invoke(1);
    return [.. all.Select(k => (k.Offset, k.Line))];
  }

  public static List<(long Offset, long Line)[]> Sequences(BulkLineReader reader, IReadOnlyList<long> hits, IReadOnlyList<long> lines, IReadOnlyList<string> words, Action<double>? progress = null, CancellationToken ct = default, IReadOnlyList<string>? texts = null) {
    // Hit indexes sorted by line number, so each presence list below fills in ascending line
    // order.
    int[] order = [.. Enumerable.Range(0, hits.Count).OrderBy(i => lines[i])];
    List<long>[] presence = [.. words.Select(_ => new List<long>())];
    // Maps a line number back to its offset; if a line number appears more than once, the later
    // hit in that order wins.
    Dictionary<long, long> offsetOf = new(hits.Count);
    long[] orderedHits = [.. order.Select(i => hits[i])];
    Func<string, bool[]> contains = text => {
      bool[] found = new bool[words.Count];
      // Ordinal substring test, so matching is case-sensitive and not culture-aware.
      for (int w = 0; w < words.Count; w++) found[w] = text.Contains(words[w], StringComparison.Ordinal);
      return found;
    };
    int written = 0;
    IEnumerable<bool[][]> pages = texts is not null ? new PreloadedPages<bool[][]>(order.AsParallel().AsOrdered().WithCancellation(ct).Select(i => contains(texts[i])).ToArray()) : reader.Map(orderedHits, contains, progress, ct);
    foreach (bool[][] page in pages) foreach (bool[] found in page) {
      // The nth result belongs to order[n], which recovers the original hit index.
      int index = order[written++];
      offsetOf[lines[index]] = hits[index];
      for (int w = 0; w < words.Count; w++) if (found[w]) presence[w].Add(lines[index]);
    }
    List<SequenceMatch> matches = SequenceSearch.Run([.. presence], 0);
    progress?.Invoke(1);
    // Each match's line positions become offset and line pairs again through offsetOf.
    return [.. matches.Select(m => m.Positions.Select(line => (Offset: offsetOf[line], Line: line)).ToArray())];
  }

  /// <summary>
  /// Same scan as Sequences without the search: it returns, for each word, the ascending line
  /// numbers containing it, and it reports no progress.
  /// </summary>
  public static List<long>[] WordLines(BulkLineReader reader, IReadOnlyList<long> hits, IReadOnlyList<long> lines, IReadOnlyList<string> words, CancellationToken ct = default, IReadOnlyList<string>? texts = null) {
    int[] order = [.. Enumerable.Range(0, hits.Count).OrderBy(i => lines[i])];
    List<long>[] presence = [.. words.Select(_ => new List<long>())];
    Func<string, bool[]> contains = text => {
      bool[] found = new bool[words.Count];
      for (int w = 0; w < words.Count; w++) found[w] = text.Contains(words[w], StringComparison.Ordinal);
      return found;
    };
    int written = 0;
    IEnumerable<bool[][]> pages = texts is not null ? new PreloadedPages<bool[][]>(order.AsParallel().AsOrdered().WithCancellation(ct).Select(i => contains(texts[i])).ToArray()) : reader.Map([.. order.Select(i => hits[i])], contains, null, ct);
    foreach (bool[][] page in pages) foreach (bool[] found in page) {
      long line = lines[order[written++]];
      for (int w = 0; w < words.Count; w++) if (found[w]) presence[w].Add(line);
    }
    return presence;
  }

  /// <summary>
  /// Keys that parse as invariant-culture decimals compare numerically, so "10" sorts after "9",
  /// and come before every other key; two other keys compare ordinally.
  /// </summary>
  public static int CompareKeys(string a, string b) => (decimal.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal x), decimal.TryParse(b, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal y)) switch { (true, true) => x.CompareTo(y), (true, false) => -1, (false, true) => 1, _ => StringComparer.Ordinal.Compare(a, b) };
}
