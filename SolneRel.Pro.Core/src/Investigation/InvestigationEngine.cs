/*
 * The search engine behind `uvg` pipelines and the MCP tools. RunAsync runs the stages of a
 * PipelineSpec over one document:
 *   - the first stage reads the document once from the top (EnumerateLines), in batches whose
 *     lines are matched in parallel; grep keeps matching lines, head stops after N lines, tail
 *     keeps a ring of the last N, seq keeps the lines holding any of its words, and a leading
 *     uniq or sort takes every line. PrescanCollector keeps the hits (offset, line, text within
 *     the text budget) and stops at maxHits;
 *   - later greps filter the kept lines (their texts, or the lines read again through
 *     BulkLineReader); head and tail cut the current unit (lines, sequences or blocks);
 *   - seq finds the word sequences (TextStages.WordLines + SequenceSearch), inside one inner file
 *     when partOf is given; range turns each into the block from its first to its last line,
 *     leaving out blocks longer than its cap;
 *   - a trailing uniq ranks the values of its key with Tally, over the kept lines or the block
 *     lines, and still returns the lines before it; sort orders lines by a key (TextStages.SortByKey)
 *     or a ranking by count or value.
 * mask and format stages leave the kept lines as they are: the printer applies them (OutputMasker,
 * RecordFormatter). skipLine drops lines before any stage sees them (the MCP "files" filter).
 * Nothing is written.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

public static class InvestigationEngine
{
    /// <summary>Lines matched together in one parallel batch.</summary>
    const int BatchLines = 8192;

    /// <summary>
    /// Runs <paramref name="spec"/> over <paramref name="session"/>. <paramref name="maxHits"/> caps the
    /// first scan (0 = no cap); <paramref name="countOnly"/> keeps no line texts in the result;
    /// <paramref name="textBudgetBytes"/> caps the texts kept after the first scan;
    /// <paramref name="hitsFound"/> receives the first scan's hit offsets as they are found.
    /// </summary>
    public static Task<InvestigationResult> RunAsync(DocumentSession session, PipelineSpec spec,
        Action<double>? progress, CancellationToken ct, int maxHits, bool countOnly, long textBudgetBytes,
        Action<IReadOnlyList<long>>? hitsFound, Func<long, bool>? skipLine, Func<long, int>? partOf)
    {
        var (shape, error, _) = PipelineRules.Validate(spec);
        if (error != null)
            throw new ArgumentException(error);
        return Task.Run(() => Run(session, spec, shape, progress, ct, maxHits, countOnly, textBudgetBytes,
            hitsFound, skipLine, partOf), ct);
    }

    /// <summary>The lines of <paramref name="blocks"/> in order, flattened, with their texts.</summary>
    public static (IReadOnlyList<long> Lines, IReadOnlyList<string> Texts) ReadBlockLines(BulkLineReader reader,
        IReadOnlyList<(long First, long Last)> blocks, CancellationToken ct)
    {
        var lines = new List<long>();
        foreach (var (first, last) in blocks)
            for (long line = first; line <= last; line++)
                lines.Add(line);
        var texts = new List<string>(lines.Count);
        if (lines.Count > 0)
            foreach (var chunk in reader.ReadLines(reader.LinesToOffsets(lines, null, ct), null, ct))
                texts.AddRange(chunk);
        return (lines, texts);
    }

    static InvestigationResult Run(DocumentSession session, PipelineSpec spec, PipelineShape shape,
        Action<double>? progress, CancellationToken ct, int maxHits, bool countOnly, long textBudgetBytes,
        Action<IReadOnlyList<long>>? hitsFound, Func<long, bool>? skipLine, Func<long, int>? partOf)
    {
        var timer = Stopwatch.StartNew();
        var stages = spec.Stages.Where(s => s is not MaskStage).ToList();
        var reader = BulkLineReader.For(session);
        var notices = new List<(string Ja, string En)>();

        // The first stage reads the document; the rest work on what it kept.
        var first = stages[0];
        Prescan prescan = first switch
        {
            GrepStage grep => Scan(session, Matcher(grep), maxHits, 0, skipLine, progress, hitsFound, ct),
            HeadStage head => Scan(session, null, maxHits, head.Count, skipLine, progress, hitsFound, ct),
            TailStage tail => TailScan(session, tail.Count, skipLine, progress, ct),
            SeqStage seq => Scan(session, text => seq.Words.Any(w => text.Contains(w, StringComparison.Ordinal)),
                maxHits, 0, skipLine, progress, hitsFound, ct),
            _ => Scan(session, null, maxHits, 0, skipLine, progress, hitsFound, ct),
        };
        var state = new State(prescan.Lines, prescan.Hits, prescan.Texts);
        bool hitLimit = prescan.Truncated;
        // A first seq only narrowed the scan to lines with its words; it still runs below.
        int from = first is GrepStage or HeadStage or TailStage ? 1 : 0;
        long budget = textBudgetBytes;

        for (int i = from; i < stages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            switch (stages[i])
            {
                case GrepStage grep:
                    state = Filter(reader, state, Matcher(grep), ref budget, ct);
                    break;
                case HeadStage head:
                    state = state.Cut(head.Count, fromEnd: false);
                    break;
                case TailStage tail:
                    state = state.Cut(tail.Count, fromEnd: true);
                    break;
                case SeqStage seq:
                    var presence = TextStages.WordLines(reader, state.Hits, state.Lines, seq.Words, ct, state.Texts);
                    var found = SequenceSearch.Run([.. presence], 0, partOf);
                    state = state.WithSequences(found.Select(m => m.Positions).ToList());
                    break;
                case RangeStage range:
                    var kept = state.Sequences!.Where(s => s[^1] - s[0] + 1 <= range.MaxLines).ToList();
                    int dropped = state.Sequences!.Count - kept.Count;
                    if (dropped > 0)
                        notices.Add(($"range の最大行数（{range.MaxLines:N0} 行）より長いブロック {dropped:N0} 個は除きました",
                            $"{dropped:N0} blocks longer than the range cap ({range.MaxLines:N0} lines) were left out"));
                    state = state.WithSequences(kept) with { Blocks = kept.Select(s => (s[0], s[^1])).ToList() };
                    break;
                case UniqStage uniq:
                    Tally.TryCompile(uniq.KeyPattern, out var key);
                    state = state with { Ranking = Rank(reader, state, key!, ct) };
                    break;
                case SortStage sort when state.Ranking is { } ranking:
                    var ordered = sort.Key == SortStage.ByValue
                        ? ranking.Top.OrderBy(e => e.Value, Comparer<string>.Create(TextStages.CompareKeys)).ToList()
                        : ranking.Top.OrderByDescending(e => e.Count).ThenBy(e => e.Value, StringComparer.Ordinal).ToList();
                    state = state with { Ranking = ranking with { Top = ordered } };
                    break;
                case SortStage sort:
                    Tally.TryCompile(sort.Key, out var sortKey);
                    var pairs = TextStages.SortByKey(reader, state.Hits, state.Lines, sortKey!, progress, ct, state.Texts);
                    state = state.Reordered(pairs);
                    break;
            }
        }

        long count = shape switch
        {
            PipelineShape.Sequences => state.Sequences?.Count ?? 0,
            PipelineShape.Blocks => state.Blocks?.Count ?? 0,
            PipelineShape.Ranking => state.Ranking?.Distinct ?? 0,
            _ => state.Lines.Count,
        };
        progress?.Invoke(1);
        return new InvestigationResult
        {
            Shape = shape,
            Lines = state.Lines,
            Hits = state.Hits,
            Texts = countOnly ? null : state.Texts,
            Sequences = state.Sequences ?? [],
            Blocks = state.Blocks ?? [],
            Ranking = state.Ranking,
            Count = count,
            Truncated = hitLimit,
            HitLimitReached = hitLimit,
            TallyLimitReached = state.Ranking?.Truncated ?? false,
            Notices = notices,
            Seconds = prescan.Seconds + timer.Elapsed.TotalSeconds,
        };
    }

    /// <summary>What the stages have kept so far: lines, offsets and texts in step.</summary>
    sealed record State(IReadOnlyList<long> Lines, IReadOnlyList<long> Hits, IReadOnlyList<string>? Texts)
    {
        public IReadOnlyList<long[]>? Sequences { get; init; }
        public IReadOnlyList<(long First, long Last)>? Blocks { get; init; }
        public TallyResult? Ranking { get; init; }

        /// <summary>The first or last <paramref name="n"/> units: blocks, sequences or lines.</summary>
        public State Cut(int n, bool fromEnd)
        {
            static IReadOnlyList<T> Take<T>(IReadOnlyList<T> all, int n, bool fromEnd) =>
                all.Count <= n ? all : fromEnd ? all.Skip(all.Count - n).ToList() : all.Take(n).ToList();
            if (Blocks != null)
            {
                var blocks = Take(Blocks, n, fromEnd);
                var kept = new HashSet<long>(blocks.Select(b => b.First));
                return WithSequences(Sequences!.Where(s => kept.Contains(s[0])).ToList()) with { Blocks = blocks };
            }
            if (Sequences != null)
                return WithSequences(Take(Sequences, n, fromEnd));
            return new State(Take(Lines, n, fromEnd), Take(Hits, n, fromEnd), Texts == null ? null : Take(Texts, n, fromEnd));
        }

        /// <summary>The lines of <paramref name="sequences"/>, in order, taken from the current lines.</summary>
        public State WithSequences(IReadOnlyList<long[]> sequences)
        {
            var index = new Dictionary<long, int>(Lines.Count);
            for (int i = 0; i < Lines.Count; i++)
                index[Lines[i]] = i;
            var lines = new List<long>();
            var hits = new List<long>();
            var texts = Texts == null ? null : new List<string>();
            foreach (var sequence in sequences)
                foreach (long line in sequence)
                {
                    int at = index[line];
                    lines.Add(line);
                    hits.Add(Hits[at]);
                    texts?.Add(Texts![at]);
                }
            return new State(lines, hits, texts) { Sequences = sequences };
        }

        /// <summary>The lines in the order of <paramref name="pairs"/> (a reordering of the current ones).</summary>
        public State Reordered(IReadOnlyList<(long Offset, long Line)> pairs)
        {
            var index = new Dictionary<long, int>(Lines.Count);
            for (int i = 0; i < Lines.Count; i++)
                index[Lines[i]] = i;
            return new State(pairs.Select(p => p.Line).ToList(), pairs.Select(p => p.Offset).ToList(),
                Texts == null ? null : pairs.Select(p => Texts[index[p.Line]]).ToList());
        }
    }

    /// <summary>Whether a line's text passes <paramref name="grep"/>.</summary>
    internal static Func<string, bool> Matcher(GrepStage grep)
    {
        Func<string, bool> match;
        if (!grep.Regex && !grep.Word)
        {
            string pattern = grep.Pattern;
            var comparison = grep.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            match = text => text.Contains(pattern, comparison);
        }
        else
        {
            string body = grep.Regex ? RegexDialect.Normalize(grep.Pattern) : Regex.Escape(grep.Pattern);
            if (grep.Word)
                body = @"\b(?:" + body + @")\b";
            var options = RegexOptions.CultureInvariant | RegexOptions.Compiled;
            if (grep.IgnoreCase)
                options |= RegexOptions.IgnoreCase;
            var regex = new Regex(body, options);
            match = regex.IsMatch;
        }
        return grep.Invert ? text => !match(text) : match;
    }

    /// <summary>
    /// Reads the document once from the top and keeps the lines <paramref name="match"/> accepts
    /// (every line when null), stopping after <paramref name="stopAfter"/> kept lines when above 0.
    /// </summary>
    static Prescan Scan(DocumentSession session, Func<string, bool>? match, int maxHits, int stopAfter,
        Func<long, bool>? skipLine, Action<double>? progress, Action<IReadOnlyList<long>>? hitsFound,
        CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        var doc = session.Document;
        var collector = new PrescanCollector(maxHits, Encoding.UTF8);
        long start = doc.LineStartOffset(0), end = doc.TotalLength;
        var lines = new List<long>(BatchLines);
        var offsets = new List<long>(BatchLines);
        var texts = new List<string>(BatchLines);
        var keep = new bool[BatchLines];
        long line = 0;
        int kept = 0;
        bool stopped = false;

        // Matches one batch (in parallel for a regex-sized batch) and hands its hits on in order.
        void Flush()
        {
            int n = lines.Count;
            if (match == null)
                Array.Fill(keep, true, 0, n);
            else if (n >= 256)
                Parallel.For(0, n, new ParallelOptions { CancellationToken = ct }, i => keep[i] = match(texts[i]));
            else
                for (int i = 0; i < n; i++)
                    keep[i] = match(texts[i]);
            var found = hitsFound == null ? null : new List<long>();
            for (int i = 0; i < n && !stopped; i++)
            {
                if (!keep[i])
                    continue;
                collector.Add(lines[i], offsets[i], Encoding.UTF8.GetBytes(texts[i]));
                if (collector.OverLimit)
                {
                    stopped = true;
                    break;
                }
                found?.Add(offsets[i]);
                if (stopAfter > 0 && ++kept >= stopAfter)
                    stopped = true;
            }
            if (found is { Count: > 0 })
                hitsFound!(found);
            lines.Clear();
            offsets.Clear();
            texts.Clear();
        }

        foreach (var (offset, text) in doc.EnumerateLines(start, end, ct))
        {
            long number = line++;
            if (skipLine != null && skipLine(number))
                continue;
            lines.Add(number);
            offsets.Add(offset);
            texts.Add(text);
            if (lines.Count == BatchLines)
            {
                Flush();
                progress?.Invoke(end > 0 ? (double)offset / end : 1);
                if (stopped)
                    break;
            }
        }
        if (!stopped && lines.Count > 0)
            Flush();
        // A head that was filled is complete as asked; only the hit limit truncates.
        return collector.ToPrescan(false, timer.Elapsed.TotalSeconds);
    }

    /// <summary>The last <paramref name="count"/> lines not skipped, read once from the top.</summary>
    static Prescan TailScan(DocumentSession session, int count, Func<long, bool>? skipLine,
        Action<double>? progress, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        var doc = session.Document;
        var ring = new Queue<(long Line, long Offset, string Text)>();
        long line = 0, end = doc.TotalLength;
        foreach (var (offset, text) in doc.EnumerateLines(doc.LineStartOffset(0), end, ct))
        {
            long number = line++;
            if (skipLine != null && skipLine(number))
                continue;
            if (ring.Count == count)
                ring.Dequeue();
            ring.Enqueue((number, offset, text));
            if ((number & 0xFFFF) == 0)
                progress?.Invoke(end > 0 ? (double)offset / end : 1);
        }
        return new Prescan([.. ring.Select(r => r.Offset)], [.. ring.Select(r => r.Line)],
            [.. ring.Select(r => r.Text)], false, timer.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// The kept lines that pass <paramref name="match"/>. Without texts the lines are read again,
    /// and the texts of the lines that pass are kept while <paramref name="budget"/> lasts.
    /// </summary>
    static State Filter(BulkLineReader reader, State state, Func<string, bool> match, ref long budget,
        CancellationToken ct)
    {
        var lines = new List<long>();
        var hits = new List<long>();
        if (state.Texts is { } texts)
        {
            var passed = new List<string>();
            for (int i = 0; i < texts.Count; i++)
            {
                if (!match(texts[i]))
                    continue;
                lines.Add(state.Lines[i]);
                hits.Add(state.Hits[i]);
                passed.Add(texts[i]);
            }
            return new State(lines, hits, passed);
        }
        var read = new List<string>();
        bool keepTexts = true;
        int at = 0;
        foreach (var page in reader.Map(state.Hits, text => match(text) ? text : null, null, ct))
            foreach (var text in page)
            {
                int i = at++;
                if (text == null)
                    continue;
                lines.Add(state.Lines[i]);
                hits.Add(state.Hits[i]);
                if (!keepTexts)
                    continue;
                budget -= Encoding.UTF8.GetByteCount(text) + 32;
                if (budget < 0)
                {
                    keepTexts = false;
                    read.Clear();
                }
                else
                {
                    read.Add(text);
                }
            }
        return new State(lines, hits, keepTexts ? read : null);
    }

    /// <summary>The values of <paramref name="key"/> ranked over the current unit's lines.</summary>
    static TallyResult Rank(BulkLineReader reader, State state, Regex key, CancellationToken ct)
    {
        if (state.Blocks != null)
            return Tally.Run(ReadBlockLines(reader, state.Blocks, ct).Texts, key, int.MaxValue, ct: ct);
        return state.Texts is { } texts
            ? Tally.Run(texts, key, int.MaxValue, ct: ct)
            : Tally.Run(reader, state.Hits, key, int.MaxValue, ct: ct);
    }
}
