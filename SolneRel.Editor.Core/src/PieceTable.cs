namespace SolneRel.Editor.Core;

/// <summary>
/// One span of the virtual document: a run of bytes from the original file or from the
/// edit store, plus a cached newline count once known.
/// </summary>
public readonly record struct Piece(PieceSource Src, long SrcOffset, long Length, long LineCount)
{
    /// <summary><see cref="LineCount"/> value meaning the piece's newlines have not been counted yet.</summary>
    public const long LinesUnknown = -1;

    /// <summary>Returns the tail of this piece starting <paramref name="skip"/> bytes in.</summary>
    public Piece SliceFrom(long skip) => this with
    {
        SrcOffset = SrcOffset + skip,
        Length = Length - skip,
        LineCount = LinesUnknown
    };

    /// <summary>Returns the leading <paramref name="keep"/> bytes of this piece.</summary>
    public Piece SliceTo(long keep) => this with { Length = keep, LineCount = LinesUnknown };

    /// <summary>Returns the sub-span starting <paramref name="from"/> bytes in, <paramref name="len"/> long.</summary>
    public Piece Slice(long from, long len) => this with
    {
        SrcOffset = SrcOffset + from,
        Length = len,
        LineCount = LinesUnknown
    };
}

/// <summary>
/// A tree of <see cref="Piece"/>s keyed by byte offset, with newline counts summed in every
/// subtree so a byte offset, a line number and a whole-document line count can each be
/// located without walking the document.
/// </summary>
/// <remarks>
/// A treap rather than a red-black tree: a document is built once from consecutive pieces
/// only. Every later edit lands at arbitrary, usually interior, offsets — typing, deleting,
/// a rectangle cut or paste — and means a <see cref="Split"/> and a <see cref="Merge"/>,
/// and a treap gets that for one small random draw per node where a red-black tree has to
/// keep its rotations rebalanced on every such splice.
/// </remarks>
internal sealed class PieceTree
{
    /// <summary>xorshift state for node priorities: the key the treap's shape hangs off.</summary>
    private uint _rng = 0x9E3779B9;

    /// <summary>One treap node, owned by exactly one tree at a time.</summary>
    private sealed class Node
    {
        public Piece P;

        public Node? L, R;

        /// <summary>Heap key: each node's priority is no smaller than its children's.</summary>
        public uint Prio;

        /// <summary>Document bytes in this subtree.</summary>
        public long SubBytes;

        /// <summary>Line breaks in this subtree; meaningful only when <see cref="SubLinesKnown"/>.</summary>
        public long SubLines;

        /// <summary>False while any piece under this node still has an unknown <see cref="Piece.LineCount"/>.</summary>
        public bool SubLinesKnown;
    }

    private Node? _root;

    private uint NextPrio()
    {
        uint x = _rng;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _rng = x;
        return x;
    }

    private static long Bytes(Node? n) => n?.SubBytes ?? 0;

    private static void Update(Node n)
    {
        n.SubBytes = Bytes(n.L) + n.P.Length + Bytes(n.R);
        // One piece with an unknown line count poisons the whole subtree it sits in: a count
        // over a subtree that can't be summed fully is silently wrong, and "unknown" isn't the
        // same as "zero newlines" -- counting the pieces at query time, which is what we do
        // instead, is what makes the sum exact.
        bool known = n.P.LineCount >= 0 && (n.L == null || n.L.SubLinesKnown) && (n.R == null || n.R.SubLinesKnown);
        n.SubLinesKnown = known;
        // With an unknown piece below, SubLines is held at 0, so callers must run EnsureLines
        // before reading it.
        n.SubLines = known ? (n.L?.SubLines ?? 0) + n.P.LineCount + (n.R?.SubLines ?? 0) : 0;
    }

    /// <summary>The whole document's length in bytes.</summary>
    public long TotalBytes => Bytes(_root);

    /// <summary>The whole document's line count, counting any piece whose count isn't known yet first.</summary>
    public long TotalLines(Func<Piece, long> countLines)
    {
        EnsureLines(_root, countLines);
        return _root?.SubLines ?? 0;
    }

    /// <summary>
    /// Counts the newlines in every piece whose count is still <see cref="Piece.LinesUnknown"/>,
    /// writing the result back onto the piece. Idempotent: once a piece's count is known,
    /// <see cref="Update"/> marks its subtree <see cref="Node.SubLinesKnown"/> and the next call
    /// skips it without recounting.
    /// </summary>
    private static void EnsureLines(Node? n, Func<Piece, long> countLines)
    {
        // A known subtree needs no work below it, so repeat calls cost only the path down to
        // unknown pieces.
        if (n == null || n.SubLinesKnown) return;
        EnsureLines(n.L, countLines);
        EnsureLines(n.R, countLines);
        if (n.P.LineCount < 0)
            n.P = n.P with { LineCount = countLines(n.P) };
        // Update runs after the children have been counted, so the known flag spreads upward in
        // the same pass.
        Update(n);
    }

    private Node NewNode(Piece p)
    {
        var n = new Node { P = p, Prio = NextPrio() };
        Update(n);
        return n;
    }

    /// <summary>Splits <paramref name="n"/> by offset: <paramref name="left"/> holds the first <paramref name="at"/> bytes, <paramref name="right"/> the rest.</summary>
    private void Split(Node? n, long at, out Node? left, out Node? right)
    {
        if (n == null) { left = right = null; return; }
        long lb = Bytes(n.L);
        // Offsets at or left of the left subtree's end go left, so a split exactly on a piece
        // boundary never slices a piece or makes an empty one.
        if (at <= lb)
        {
            Split(n.L, at, out left, out var l2);
            n.L = l2;
            Update(n);
            right = n;
        }
        else if (at >= lb + n.P.Length)
        {
            Split(n.R, at - lb - n.P.Length, out var r2, out right);
            n.R = r2;
            Update(n);
            left = n;
        }
        else
        {
            // The offset falls strictly inside this piece, so both halves are non-empty; each gets
            // LinesUnknown and is counted again on the next line query.
            long skip = at - lb;
            Piece keep = n.P.SliceTo(skip);
            Piece tail = n.P.SliceFrom(skip);
            Node? nl = n.L, nr = n.R;
            n.L = n.R = null;
            n.P = keep;
            Update(n);
            // The tail takes a fresh random priority; merging it in front of the old right subtree
            // keeps the heap order without rotations.
            var second = NewNode(tail);
            // This node has already lost its children, so merging it back with its old left
            // subtree restores every offset before the split point.
            left = Merge(nl, n);
            right = Merge(second, nr);
        }
    }

    /// <summary>Merges two trees where every offset in <paramref name="a"/> precedes every offset in <paramref name="b"/>.</summary>
    private static Node? Merge(Node? a, Node? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        // The higher priority becomes the root, which keeps each node's priority no smaller than
        // its children's; ties go to b.
        if (a.Prio > b.Prio)
        {
            a.R = Merge(a.R, b);
            Update(a);
            return a;
        }
        // a lies entirely before b, so it can only merge into b's left side.
        b.L = Merge(a, b.L);
        Update(b);
        return b;
    }

    /// <summary>Inserts <paramref name="p"/> so its first byte lands at <paramref name="offset"/>, shifting everything after it right.</summary>
    public void InsertPiece(long offset, Piece p)
    {
        if (p.Length <= 0)
            return;
        Split(_root, offset, out var left, out var right);
        // Merging left, the new node, then right keeps document order; a random priority gives an
        // expected O(log n) depth.
        _root = Merge(Merge(left, NewNode(p)), right);
    }

    /// <summary>Removes <paramref name="length"/> bytes starting at <paramref name="offset"/>, closing the gap.</summary>
    public void DeleteRange(long offset, long length)
    {
        if (length <= 0)
            return;
        Split(_root, offset, out var left, out var rest);
        // The second split is relative to rest, so length counts from offset; the middle part is
        // dropped.
        Split(rest, length, out _, out var right);
        _root = Merge(left, right);
    }

    /// <summary>Every piece in document order. One stack walk, no per-piece search.</summary>
    public IEnumerable<Piece> AllPieces()
    {
        foreach (var (_, piece) in EnumerateFrom(0))
            yield return piece;
    }

    /// <summary>
    /// Every piece in document order along with the absolute offset where it starts, skipping
    /// whole subtrees before <paramref name="fromOffset"/> without descending into them — so
    /// walking the tail of a document of a million pieces is the same shape of work as
    /// walking a short one.
    /// </summary>
    public IEnumerable<(long Offset, Piece Piece)> EnumerateFrom(long fromOffset)
    {
        if (_root == null)
            yield break;
        // Explicit stack instead of recursion: a deep treap on a huge document would otherwise
        // risk the real stack on an enumerator the caller is free to stop at any point.
        var stack = new Stack<(Node n, long subStart, bool emitSelf)>();
        stack.Push((_root, 0, false));
        while (stack.Count > 0)
        {
            var (n, subStart, emitSelf) = stack.Pop();
            long selfStart = subStart + Bytes(n.L);
            if (emitSelf)
            {
                yield return (selfStart, n.P);
                continue;
            }
            long after = selfStart + n.P.Length;
            // The right subtree is pushed first so it pops last; it is skipped entirely when it
            // ends at or before fromOffset.
            if (n.R != null && after + Bytes(n.R) > fromOffset)
                stack.Push((n.R, after, false));
            // A piece whose end is at or before fromOffset is not yielded, but the piece holding
            // fromOffset is, starting before it.
            if (after > fromOffset)
                stack.Push((n, subStart, true));
            // Only descend left while part of the left subtree could still lie past fromOffset.
            if (n.L != null && selfStart > fromOffset)
                stack.Push((n.L, subStart, false));
        }
    }

    /// <summary>Tree descent: the piece containing <paramref name="offset"/>, and how far in it starts.</summary>
    public bool Find(long offset, out Piece piece, out long inPiece)
    {
        Node? n = _root;
        long start = 0;
        while (n != null)
        {
            long lb = start + Bytes(n.L);
            if (offset < lb)
            {
                n = n.L;
            }
            else if (offset >= lb + n.P.Length)
            {
                start = lb + n.P.Length;
                n = n.R;
            }
            else
            {
                piece = n.P;
                inPiece = offset - lb;
                return true;
            }
        }
        piece = default;
        inPiece = 0;
        return false;
    }

    /// <summary>
    /// Returns the byte offset just past the Nth newline (1-based), where N is
    /// <paramref name="skipNewlines"/> — i.e. where the next line starts. Returns the total
    /// length if the document has fewer than that many newlines.
    /// </summary>
    /// <remarks>
    /// Descends to the piece containing the Nth newline and then counts inside it —
    /// <c>O(log n)</c> treap steps plus one piece's length in counting.
    /// </remarks>
    public long OffsetAfterNewlines(long skipNewlines, Func<Piece, long> countLines, Func<Piece, long, long> offsetAfterNth)
    {
        if (skipNewlines <= 0) return 0;
        EnsureLines(_root, countLines);
        // After EnsureLines every count is known, so SubLines is exact; asking for more newlines
        // than exist gives the document's end.
        if (_root == null || _root.SubLines < skipNewlines)
            return TotalBytes;
        Node? n = _root;
        long nodeStart = 0;
        long need = skipNewlines;
        while (n != null)
        {
            long leftLines = n.L?.SubLines ?? 0;
            long nodeStartSelf = nodeStart + Bytes(n.L);
            // With need equal to leftLines the Nth newline lies in the left subtree, so the
            // descent goes left.
            if (need <= leftLines) { n = n.L; continue; }
            need -= leftLines;
            if (need <= n.P.LineCount)
                return nodeStartSelf + offsetAfterNth(n.P, need);
            need -= n.P.LineCount;
            nodeStart = nodeStartSelf + n.P.Length;
            n = n.R;
        }
        return TotalBytes;
    }

    /// <summary>
    /// Count of newlines in document bytes <c>[0, offset)</c> exactly — the exact 0-based index of the
    /// line whose start is <paramref name="offset"/>. O(log n) treap steps plus one piece's
    /// length in counting, the same shape as <see cref="OffsetAfterNewlines"/>: sum whole left subtrees
    /// on the way down and count only inside the single piece the boundary lands in.
    /// </summary>
    public long CountNewlinesBefore(long offset, Func<Piece, long> countLines, Func<Piece, long, long> countInPiece)
    {
        if (offset <= 0) return 0;
        EnsureLines(_root, countLines);
        Node? n = _root;
        long nodeStart = 0;
        long total = 0;
        while (n != null)
        {
            long nodeStartSelf = nodeStart + Bytes(n.L);
            // An offset equal to this piece's start counts only what lies before it, so the
            // descent goes left.
            if (offset <= nodeStartSelf) { n = n.L; continue; }
            total += n.L?.SubLines ?? 0;
            // A boundary inside the piece counts only its first offset - nodeStartSelf bytes; a
            // boundary at its end adds the whole LineCount.
            if (offset < nodeStartSelf + n.P.Length)
                return total + countInPiece(n.P, offset - nodeStartSelf);
            total += n.P.LineCount;
            nodeStart = nodeStartSelf + n.P.Length;
            n = n.R;
        }
        // Reached only for an offset at or past the end of the document: every newline was counted.
        return total;
    }

    /// <summary>
    /// Replaces the whole tree with <paramref name="pieces"/> in order, each inserted at the
    /// running end of the document.
    /// </summary>
    public void Reset(IEnumerable<Piece> pieces)
    {
        _root = null;
        long end = 0;
        foreach (var p in pieces)
        {
            if (p.Length <= 0)
                continue;
            // Every insert lands at the current end, so the split always leaves an empty right
            // side and pieces stay in input order.
            InsertPiece(end, p);
            end += p.Length;
        }
    }
}
