/*
 * Serves appended edit bytes from an EwvzFile through the IEditStore and IByteRangeSource
 * interfaces, and counts or locates newlines over any IByteRangeSource. EwvzEditStore passes
 * appends and reads to the file and its logical byte space. It counts newlines by scanning itself
 * through ByteScan. IndexedByteRangeSource wraps another source with an ILineCheckpoints table. It
 * counts the lines between consecutive checkpoints as BlockLines each and scans only the partial
 * ranges before the first checkpoint and after the last one.
 */
namespace SolneRel.Editor.Core;

/// <summary>
/// IEditStore / IByteRangeSource の .ewvz 実装。追記データの読み書きを EwvzFile に委ねる。
/// </summary>
public sealed class EwvzEditStore : IEditStore, IByteRangeSource
{
    readonly EwvzFile _file;
    public EwvzEditStore(EwvzFile file) => _file = file;

    /// <summary>
    /// This is the logical length of all appended data, not the size of the .ewvz file, which also
    /// holds headers, journal and snapshot records.
    /// </summary>
    public long Length => _file.LogicalLength;

    public long Append(ReadOnlySpan<byte> bytes) => _file.AppendData(bytes);

    public int Read(long offset, Span<byte> buffer) => _file.ReadData(offset, buffer);

    /// <summary>
    /// ByteScan reads back through this store's Read, so each scanned byte goes through
    /// EwvzFile.ReadData and its block decompression cache.
    /// </summary>
    public long CountNewlines(long offset, long length) => ByteScan.CountNewlines(this, offset, length);

    public long OffsetAfterNthNewline(long offset, long length, long n) => ByteScan.OffsetAfterNthNewline(this, offset, length, n);
}

/// <summary>行チェックポイント（一定行数ごとのオフセット）で改行計算を高速化する IByteRangeSource。
///  チェックポイント間はまとめて数え、端だけを走査する。</summary>
public sealed class IndexedByteRangeSource : IByteRangeSource
{
    readonly IByteRangeSource _inner;
    readonly ILineCheckpoints _cp;

    public IndexedByteRangeSource(IByteRangeSource inner, ILineCheckpoints checkpoints)
    { _inner = inner; _cp = checkpoints; }

    public long Length => _inner.Length;

    public int Read(long offset, Span<byte> buffer) => _inner.Read(offset, buffer);

    /// <summary>
    /// Returns 0 for an empty or reversed range, so callers can pass checkpoint bounds without
    /// checking their order first.
    /// </summary>
    long Scan(long from, long to) => to <= from ? 0 : ByteScan.CountNewlines(_inner, from, to - from);

    /// <summary>checkpoint[i] &gt;= offset を満たす最小の i（静的二分探索）。</summary>
    int FirstAtOrAfter(long offset)
    {
        // Returns CheckpointCount when every checkpoint is below offset. The binary search assumes
        // GetCheckpoint values are in ascending order.
        int lo = 0, hi = _cp.CheckpointCount;
        while (lo < hi) { int m = (lo + hi) >> 1; if (_cp.GetCheckpoint(m) >= offset) hi = m; else lo = m + 1; }
        return lo;
    }

    /// <summary>checkpoint[i] &lt;= offset を満たす最大の i（静的二分探索）。</summary>
    int LastAtOrBefore(long offset)
    {
        // Returns -1 when every checkpoint lies beyond offset.
        int lo = 0, hi = _cp.CheckpointCount - 1, ans = -1;
        while (lo <= hi) { int m = (lo + hi) >> 1; if (_cp.GetCheckpoint(m) <= offset) { ans = m; lo = m + 1; } else hi = m - 1; }
        return ans;
    }

    public long CountNewlines(long offset, long length)
    {
        if (length <= 0) return 0;
        // Clamps the range to the source length, so a length reaching past the end counts only the
        // bytes that exist.
        var end = Math.Min(offset + length, Length);
        if (end <= offset) return 0;

        int lo = FirstAtOrAfter(offset);
        int hi = LastAtOrBefore(end);
        // No checkpoint falls inside [offset, end], so the whole range is scanned directly.
        if (lo >= _cp.CheckpointCount || hi < 0 || lo > hi)
            return Scan(offset, end);  // 境界を含まない区間

        // Assumes each pair of adjacent checkpoints is exactly BlockLines newlines apart. Example:
        // BlockLines 100, checkpoints at 5000 and 9800 (indices 1 and 2), range 10..9900 gives
        // Scan(10,5000) + 1*100 + Scan(9800,9900).
        return Scan(offset, _cp.GetCheckpoint(lo))
             + (long)(hi - lo) * _cp.BlockLines
             + Scan(_cp.GetCheckpoint(hi), end);
    }

    public long OffsetAfterNthNewline(long offset, long length, long n)
    {
        // Asking for zero newlines, or searching an empty range, leaves the position unchanged.
        if (n <= 0 || length <= 0) return offset;
        var end = Math.Min(offset + length, Length);
        if (end <= offset) return offset;

        // 最初の checkpoint を探す
        int lo = FirstAtOrAfter(offset);
        // There is no checkpoint at or before end, so the checkpoints cannot shorten the search
        // and the range is scanned in full.
        if (lo >= _cp.CheckpointCount || _cp.GetCheckpoint(lo) > end)
            return ByteScan.OffsetAfterNthNewline(_inner, offset, end - offset, n);

        // Counts the newlines in the head, from offset up to the first checkpoint. If the target
        // is among them, only the head is searched.
        long headLines = Scan(offset, _cp.GetCheckpoint(lo));
        if (n <= headLines)
            return ByteScan.OffsetAfterNthNewline(_inner, offset, _cp.GetCheckpoint(lo) - offset, n);

        // Splits the remaining count into whole blocks plus a remainder. Example: BlockLines 100,
        // headLines 3, n 253 gives rem 250, skip 2, within 50. That jumps two checkpoints past lo
        // and then scans for 50 more newlines.
        long rem = n - headLines;
        long skip = rem / _cp.BlockLines;
        long within = rem % _cp.BlockLines;
        int idx = (int)(lo + skip);
        if (idx < _cp.CheckpointCount && _cp.GetCheckpoint(idx) <= end)
        {
            long anchor = _cp.GetCheckpoint(idx);
            // Returning the anchor itself when within is 0 treats each checkpoint as the offset
            // just past the newline that ends a block.
            return within == 0 ? anchor : ByteScan.OffsetAfterNthNewline(_inner, anchor, end - anchor, within);
        }
        // The target checkpoint is missing or lies beyond end, so the search falls back to
        // scanning rem newlines from the first checkpoint.
        var from = _cp.GetCheckpoint(lo);
        return ByteScan.OffsetAfterNthNewline(_inner, from, end - from, rem);
    }
}
