/*
 * The Pro search: the text is cut into line-aligned shards searched at once, one task each.
 * A hit is the start offset of a line that matches (or, inverted, that does not); hits are handed
 * on in file order. SearchAsync streams them in batches; ScanAsync returns them all at once with
 * their line numbers. Both stop at MaxHits and say so (Truncated).
 *
 * When a stopped sidecar build is to be finished from the bytes the search reads (SidecarAppender),
 * the search runs as one shard from offset 0, so the sink sees every byte once, in order.
 */
using System.Text;
using System.Text.RegularExpressions;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>How a streamed search ended.</summary>
public sealed record SearchOutcome(long Hits, bool Truncated);

public static class ParallelSearchService
{
    /// <summary>Most hit lines one search keeps.</summary>
    public const int MaxHits = 5_000_000;
    private const int BatchHits = 4096;

    /// <summary>Receives the raw bytes a search read, at their file offset.</summary>
    public delegate void ByteSink(long fileOffset, ReadOnlySpan<byte> bytes);

    /// <summary>Every hit of a scan, ascending, with the line number of each.</summary>
    public sealed class ScanHits
    {
        public long[] Offsets = [];
        public long[] Lines = [];
        public bool Truncated;
    }

    /// <summary>Counters the shards update while they run (read by the progress display).</summary>
    public sealed class LiveCounters
    {
        private long _hits;
        private long _bytesDone;
        internal long Total = 1;

        public long Hits => Interlocked.Read(ref _hits);
        public double Fraction => Math.Min(1.0, (double)Interlocked.Read(ref _bytesDone) / Math.Max(1, Total));

        internal void AddHit() => Interlocked.Increment(ref _hits);
        internal void AddBytes(long n) => Interlocked.Add(ref _bytesDone, n);
    }

    /// <summary>
    /// Scans the whole text and returns every hit. <paramref name="lineOf"/> gives the line of an
    /// offset through the session's index; it is asked once per cluster of hits (hits more than
    /// <paramref name="highlightClusterBytes"/> after the cluster's first start a new cluster), and
    /// lines inside a cluster are counted while scanning.
    /// </summary>
    public static async Task<ScanHits> ScanAsync(IByteSource source, int bomLength, Encoding encoding, SearchOptions options,
        int shardCount, Func<long, long> lineOf, long highlightClusterBytes, CancellationToken ct,
        LiveCounters? liveCounters = null, bool invert = false)
    {
        var run = new Run(source, bomLength, encoding, options, invert, liveCounters, ct);
        var shards = run.Split(shardCount);
        await Task.WhenAll(shards.Select(s => Task.Run(() => run.Search(s, lineOf, highlightClusterBytes), ct)));
        var result = new ScanHits();
        var offsets = new List<long>();
        var lines = new List<long>();
        foreach (var s in shards)
        {
            offsets.AddRange(s.Hits);
            lines.AddRange(s.Lines);
        }
        result.Truncated = offsets.Count > MaxHits || shards.Any(s => s.Truncated);
        if (offsets.Count > MaxHits)
        {
            offsets.RemoveRange(MaxHits, offsets.Count - MaxHits);
            lines.RemoveRange(MaxHits, lines.Count - MaxHits);
        }
        result.Offsets = [.. offsets];
        result.Lines = [.. lines];
        return result;
    }

    /// <summary>
    /// Searches the text and hands the hits to <paramref name="onBatch"/> in ascending batches.
    /// With <paramref name="onSidecarByte"/>, every byte read also goes to it, ascending and without gaps.
    /// </summary>
    public static async Task<SearchOutcome> SearchAsync(IByteSource source, int bomLength, Encoding encoding, SearchOptions options,
        int shardCount, Action<IReadOnlyList<long>> onBatch, LiveCounters? liveCounters = null, CancellationToken ct = default,
        bool invert = false, ByteSink? onSidecarByte = null)
    {
        if (onSidecarByte is not null)
        {
            shardCount = 1;
            source = new TeeSource(source, onSidecarByte);
            // The BOM is not searched but belongs to the sidecar's bytes.
            if (bomLength > 0)
            {
                var bom = new byte[bomLength];
                int n = source.Read(0, bom);
                if (n < bomLength) throw new IOException("source ended inside its BOM");
            }
        }
        var run = new Run(source, bomLength, encoding, options, invert, liveCounters, ct);
        var shards = run.Split(shardCount);
        var delivery = new Delivery(shards, onBatch);
        run.OnProgress = delivery.Flush;
        await Task.WhenAll(shards.Select(s => Task.Run(() =>
        {
            try { run.Search(s, null, 0); }
            finally { s.Done = true; delivery.Flush(); }
        }, ct)));
        delivery.Flush();
        return new SearchOutcome(Math.Min(MaxHits, delivery.Delivered), delivery.Delivered > MaxHits || shards.Any(s => s.Truncated) || delivery.Capped);
    }

    /// <summary>One line-aligned stretch of the text and the hits found in it.</summary>
    private sealed class Shard(int index, long from, long to)
    {
        public readonly int Index = index;
        public readonly long From = from;
        public readonly long To = to;
        public readonly List<long> Hits = new();
        public readonly List<long> Lines = new();
        public long Count;                 // hits so far, read by later shards to know when to stop
        public volatile bool Done;
        public bool Truncated;
        public int Handed;                 // hits already passed on by Delivery
    }

    /// <summary>The state one search shares between its shards.</summary>
    private sealed class Run
    {
        private readonly IByteSource _source;
        private readonly int _bom;
        private readonly Encoding _encoding;
        private readonly LineSeparator _separator;
        private readonly Regex _regex;
        private readonly bool _invert;
        private readonly LiveCounters? _live;
        private readonly CancellationToken _ct;
        private readonly long _end;
        public Action? OnProgress;
        public List<Shard> Shards = new();

        public Run(IByteSource source, int bom, Encoding encoding, SearchOptions options, bool invert, LiveCounters? live, CancellationToken ct)
        {
            _source = source;
            _bom = bom;
            _encoding = encoding;
            _end = source.Length;
            var head = new byte[(int)Math.Min(64 * 1024, Math.Max(0, _end - bom))];
            int n = EncodingDetector.ReadFully(source, bom, head);
            _separator = LineSeparator.For(EncodingDetector.DetectNewline(head.AsSpan(0, n), encoding), encoding);
            _regex = SearchService.BuildRegex(options);
            _invert = invert;
            _live = live;
            _ct = ct;
            if (live is not null) live.Total = Math.Max(1, _end - bom);
        }

        /// <summary>Cuts [BOM, end) into at most <paramref name="count"/> stretches that start on line starts.</summary>
        public List<Shard> Split(int count)
        {
            count = Math.Max(1, count);
            var starts = new List<long> { _bom };
            long size = (_end - _bom) / count;
            var doc = new LineDocument(_source, _encoding, _bom, _separator);
            for (int i = 1; i < count && size > 0; i++)
            {
                long at = _bom + i * size;
                at -= (at - _bom) % _separator.UnitSize;
                long start = doc.SkipLines(Math.Max(at, starts[^1]), 1);
                if (start > starts[^1] && start < _end) starts.Add(start);
            }
            Shards = new List<Shard>();
            for (int i = 0; i < starts.Count; i++)
                Shards.Add(new Shard(i, starts[i], i + 1 < starts.Count ? starts[i + 1] : _end));
            return Shards;
        }

        /// <summary>Searches one shard. It stops early once the shards before it hold MaxHits between them.</summary>
        public void Search(Shard shard, Func<long, long>? lineOf, long clusterBytes)
        {
            var doc = new LineDocument(_source, _encoding, _bom, _separator);
            long anchor = -1, anchorLine = 0, sinceAnchor = 0, lastAt = shard.From;
            int sinceCheck = 0;
            foreach (var (offset, text) in doc.EnumerateLines(shard.From, shard.To, _ct))
            {
                _live?.AddBytes(offset - lastAt);
                lastAt = offset;
                if (_regex.IsMatch(text) != _invert)
                {
                    if (lineOf is not null && (anchor < 0 || offset - anchor > clusterBytes))
                    {
                        anchor = offset;
                        anchorLine = lineOf(offset);
                        sinceAnchor = 0;
                    }
                    lock (shard)
                    {
                        shard.Hits.Add(offset);
                        if (lineOf is not null) shard.Lines.Add(anchorLine + sinceAnchor);
                        shard.Count++;
                    }
                    _live?.AddHit();
                    if (shard.Count >= MaxHits) { shard.Truncated = true; break; }
                    if (shard.Count % BatchHits == 0) OnProgress?.Invoke();
                }
                if (anchor >= 0) sinceAnchor++;
                if (++sinceCheck == 65536)
                {
                    sinceCheck = 0;
                    if (HitsBefore(shard.Index) >= MaxHits) { shard.Truncated = true; return; }
                    OnProgress?.Invoke();
                }
            }
            _live?.AddBytes(shard.To - lastAt);
        }

        /// <summary>Hits held by the shards before <paramref name="index"/> (the counts only grow).</summary>
        private long HitsBefore(int index)
        {
            long sum = 0;
            for (int i = 0; i < index; i++) sum += Volatile.Read(ref Shards[i].Count);
            return sum;
        }
    }

    /// <summary>Passes hits on shard by shard in file order, as soon as the shards before are done.</summary>
    private sealed class Delivery(List<Shard> shards, Action<IReadOnlyList<long>> onBatch)
    {
        private int _current;
        public long Delivered;
        public bool Capped;

        public void Flush()
        {
            lock (this)
            {
                while (_current < shards.Count && !Capped)
                {
                    var shard = shards[_current];
                    bool done = shard.Done;
                    long[] batch;
                    lock (shard)
                    {
                        batch = shard.Hits.Skip(shard.Handed).ToArray();
                        shard.Handed += batch.Length;
                    }
                    if (Delivered + batch.Length > MaxHits)
                    {
                        batch = batch[..(int)(MaxHits - Delivered)];
                        Capped = true;
                    }
                    if (batch.Length > 0) { Delivered += batch.Length; onBatch(batch); }
                    if (!done) return;
                    lock (shard) if (shard.Handed < shard.Hits.Count) continue;
                    _current++;
                }
            }
        }
    }

    /// <summary>A source that hands every byte read to a sink.</summary>
    private sealed class TeeSource(IByteSource inner, ByteSink sink) : IByteSource
    {
        public long Length => inner.Length;

        public int Read(long offset, Span<byte> buffer)
        {
            int n = inner.Read(offset, buffer);
            if (n > 0) sink(offset, buffer[..n]);
            return n;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
