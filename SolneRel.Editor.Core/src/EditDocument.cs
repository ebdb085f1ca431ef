/*
 * Presents the displayed bytes as a plan of pieces over two sources, the original byte range
 * source and an append-only edit store, and maps reads, line lookups and edits onto that plan. An
 * edit appends new bytes to the edit store and then cuts or splices pieces in the tree; the
 * original source is only read here. A reader-writer lock makes Delete, Insert, Replace and
 * ResetTo wait for running reads such as Read, FirstDivergenceOffset and the line lookups, and the
 * reverse. Line queries hand the tree delegates that count newlines in a piece's own source, so a
 * piece with an unknown line count can still be measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolneRel.Editor.Core;

/// <summary>
/// 表示バイト列 = 元ファイルの計画 (<see cref="PieceTree"/>) を編集バッファで差し替えたもの。
/// Delete は計画を切る (O(log n))、Insert は置換計画を継ぎ足す (O(log n))。
/// 任意オフセット読みは O(log n + 片の長さ)。行インデックスは持たない (別途構築、編集で無効化)。
/// </summary>
public sealed class EditDocument
{
    /// <summary>
    /// _original and _edit are not readonly because ResetTo swaps both under the write lock;
    /// SourceOf picks between them by each piece's Src.
    /// </summary>
    private IByteRangeSource _original;
    private IEditStore _edit;
    private readonly PieceTree _tree = new();
    // 閲覧 (読み) と編集 (書き) を同時に起こさない。索引は結線時に一度待つだけで済む。
    private readonly System.Threading.ReaderWriterLockSlim _rw =
        new(System.Threading.LockRecursionPolicy.SupportsRecursion);

    public EditDocument(IByteRangeSource original, IEditStore edit, long originalLines = Piece.LinesUnknown)
    {
        _original = original;
        _edit = edit;
        // An empty original gets no piece at all, so the tree starts with zero bytes instead of
        // holding a zero-length piece.
        if (original.Length > 0)
            _tree.Reset(new[] { new Piece(PieceSource.Original, 0, original.Length, originalLines) });
    }

    // 読み取り中に、別スレッドの削除・挿入で木と索引が書き換わると食い違う
    // (「size inconsistent with rope」で落ちる)。編集 (書き込み) はこの区間の終わりまで
    // 進めず、索引はその間に一度だけ確定する。
    private T ReadLocked<T>(System.Func<T> f)
    {
        _rw.EnterReadLock();
        try { return f(); }
        finally { _rw.ExitReadLock(); }
    }
    /// <summary>
    /// Blocks until every reader has left; because the lock allows recursion, code already holding
    /// it can enter it again.
    /// </summary>
    private void WriteLocked(System.Action a)
    {
        _rw.EnterWriteLock();
        try { a(); }
        finally { _rw.ExitWriteLock(); }
    }

    /// <summary>計画を丸ごと差し替える (読み込み直後に使う)。</summary>
    public void ResetPieces(System.Collections.Generic.IEnumerable<Piece> pieces) => _tree.Reset(pieces);

    // ガードを張らないと、Budget が編集を退避へ送って _original/_edit を差し替えた
    // ちょうどその瞬間に読み込みが走ると、まだ外部ストアだった原本を編集ストアへ
    // 捜しに行ってしまう (退避中は編集がどちらにも無い死角になる)。
    public void ResetTo(IByteRangeSource original, IEditStore edit, long originalLines = Piece.LinesUnknown) => WriteLocked(() =>
    {
        _original = original;
        _edit = edit;
        // Like the constructor, an empty original resets to an empty plan, and originalLines
        // becomes the single piece's known line count.
        _tree.Reset(original.Length > 0
            ? new[] { new Piece(PieceSource.Original, 0, original.Length, originalLines) }
            : System.Array.Empty<Piece>());
    });

    /// <summary>いまの計画を片ごとに返す (編集/原本を見分けるのに使う)。</summary>
    public IEnumerable<Piece> Pieces() => _tree.AllPieces();

    /// <summary>原本と食い違いのあるオフセットを見つける。
    /// 計画の片を左から積み上げ、原本位置と等しくならない境界に当たったら、そこで終わる。
    /// 見つからなければ -1。</summary>
    public long FirstDivergenceOffset()
    {
        _rw.EnterReadLock();
        try
        {
            // origPos is the original offset the next piece must start at for the document to
            // still equal the original up to pos.
            long origPos = 0;
            foreach (var (pos, p) in _tree.EnumerateFrom(0))
            {
                if (p.Src == PieceSource.Edit) return pos;   // 編集バッファを向いている -> 食い違い
                // Example: pieces Original[0,100) then Original[150,200) leave origPos at 100; the
                // second piece has SrcOffset 150, not 100, so the result is its display position
                // 100.
                if (p.SrcOffset != origPos) return pos;       // 順番が原本と違う -> 食い違い
                origPos = p.SrcOffset + p.Length;
            }
            // A document that stops short of the original's end lost its tail: it diverges at its end.
            return origPos < _original.Length ? _tree.TotalBytes : -1;
        }
        finally { _rw.ExitReadLock(); }
    }

    /// <summary>指定範囲にまたがる計画の片。max で上限を切る (安全策)。</summary>
    public IReadOnlyList<(long Pos, Piece P)> PiecesInRange(long from, long to, int max = 4096)
    {
        _rw.EnterReadLock();
        try
        {
            var list = new List<(long, Piece)>();
            // Entries are kept until one starts at or past to, so a piece that starts before to
            // but runs past it is returned whole; the list stops growing at max entries.
            foreach (var (pos, p) in _tree.EnumerateFrom(from))
            {
                if (pos >= to)
                    break;
                if (list.Count >= max)
                    break;
                list.Add((pos, p));
            }
            return list;
        }
        finally { _rw.ExitReadLock(); }
    }

    public long TotalLength => _tree.TotalBytes;
    /// <summary>
    /// The tree is handed CountLines so it can measure a piece by reading its source.
    /// </summary>
    public long TotalLines => _tree.TotalLines(CountLines);

    /// <summary>
    /// Any Src other than Original reads from the edit store, including pieces added by
    /// InsertExisting.
    /// </summary>
    private IByteRangeSource SourceOf(Piece p) => p.Src != PieceSource.Original ? _edit : _original;

    private long CountLines(Piece p) => SourceOf(p).CountNewlines(p.SrcOffset, p.Length);
    /// <summary>
    /// OffsetAfterNthNewline answers in source coordinates; subtracting SrcOffset makes it an
    /// offset inside the piece. Example: a piece at SrcOffset 500 whose n-th newline ends at source
    /// 530 gives 30.
    /// </summary>
    private long OffsetAfterNth(Piece p, long n) =>
        SourceOf(p).OffsetAfterNthNewline(p.SrcOffset, p.Length, n) - p.SrcOffset;
    /// <summary>
    /// Counts newlines in only the first len bytes of the piece, for a position that falls inside
    /// it.
    /// </summary>
    private long CountInPiece(Piece p, long len) => SourceOf(p).CountNewlines(p.SrcOffset, len);

    /// <summary>[offset, offset+length) の表示バイトを削除する。</summary>
    public void Delete(long offset, long length) => WriteLocked(() => DeleteCore(offset, length));

    private void DeleteCore(long offset, long length)
    {
        // Validation comes before the zero-length check, so a zero-length delete at an
        // out-of-range offset still throws.
        Validate(offset, length);
        if (length == 0) return;
        _tree.DeleteRange(offset, length);
    }

    /// <summary>offset の前に bytes を挿入する。</summary>
    public void Insert(long offset, ReadOnlySpan<byte> bytes)
    {
        // 借りたスパンはロック内 (呼び出し側がバッファを書き換えうる) で丸める
        var snapshot = bytes.ToArray();
        WriteLocked(() => InsertCore(offset, snapshot));
    }

    private void InsertCore(long offset, ReadOnlySpan<byte> bytes)
    {
        // offset equal to TotalLength is allowed and appends at the end.
        if (offset < 0 || offset > TotalLength) throw new ArgumentOutOfRangeException(nameof(offset));
        if (bytes.IsEmpty) return;
        // The bytes go to the edit store first; the returned start is where the new piece points,
        // and its newline count is computed from the bytes so the piece's lines are known at once.
        long start = _edit.Append(bytes);
        _tree.InsertPiece(offset, new Piece(PieceSource.Edit, start, bytes.Length,
            SolneRel.Core.ByteScan.CountNewlines(bytes)));
    }

    /// <summary>外部ストアに既にあるバイト列を貼り付ける (ストリーミングの置換用。データはコピーしない)。</summary>
    internal void InsertExisting(long offset, PieceSource src, long srcOffset, long length)
    {
        // Zero or negative length adds nothing; the piece's line count stays unknown because the
        // bytes are not scanned here.
        if (length <= 0) return;
        WriteLocked(() => _tree.InsertPiece(offset, new Piece(src, srcOffset, length, Piece.LinesUnknown)));
    }

    /// <summary>[offset, offset+length) を bytes で置き換える。</summary>
    public void Replace(long offset, long length, ReadOnlySpan<byte> bytes)
    {
        // 借りたスパンはロック内で丸める (呼び出し側のリング等がすぐ再利用しうる)
        var snapshot = bytes.ToArray();
        WriteLocked(() => ReplaceCore(offset, length, snapshot));
    }

    private void ReplaceCore(long offset, long length, ReadOnlySpan<byte> bytes)
    {
        Validate(offset, length);
        // Delete and insert run under one write lock, so no reader sees the gap between them; the
        // new piece lands at offset, where the removed range began.
        if (length > 0) _tree.DeleteRange(offset, length);
        if (!bytes.IsEmpty)
        {
            long start = _edit.Append(bytes);
            _tree.InsertPiece(offset, new Piece(PieceSource.Edit, start, bytes.Length,
                SolneRel.Core.ByteScan.CountNewlines(bytes)));
        }
    }

    private void Validate(long offset, long length)
    {
        if (offset < 0 || offset > TotalLength) throw new ArgumentOutOfRangeException(nameof(offset));
        // Example: with TotalLength 10, offset 10 and length 0 pass, but offset 8 and length 3
        // throw for length.
        if (length < 0 || offset + length > TotalLength) throw new ArgumentOutOfRangeException(nameof(length));
    }

    public int Read(long offset, Span<byte> buffer)
    {
        // 読み込み全体を読み取り同期の内側にする (各片の実読みは外側の読みロックのおかげで割り込まれない)
        _rw.EnterReadLock();
        try { return ReadCore(offset, buffer); }
        finally { _rw.ExitReadLock(); }
    }

    private int ReadCore(long offset, Span<byte> buffer)
    {
        // A negative offset, an empty buffer or an offset at or past the end returns 0 instead of
        // throwing.
        if (offset < 0 || buffer.IsEmpty || offset >= TotalLength) return 0;
        int total = 0;
        foreach (var (pos, p) in _tree.EnumerateFrom(offset))
        {
            // skip is how far into this piece the next unread byte lies. Example: a piece at pos
            // 90 of length 20, with offset 100 and total 0, gives skip 10, so reading starts at
            // SrcOffset + 10.
            long skip = Math.Max(0, offset + total - pos);
            if (skip >= p.Length) continue;
            // want is capped by both the rest of the piece and the room left in buffer, so the int
            // cast cannot exceed buffer.Length.
            int want = (int)Math.Min(p.Length - skip, buffer.Length - total);
            if (want <= 0) break;
            int n = SourceOf(p).Read(p.SrcOffset + skip, buffer.Slice(total, want));
            // A source returning no bytes ends the read, so the result can be shorter than the
            // buffer before the document's end.
            if (n <= 0) break;
            total += n;
            if (total >= buffer.Length) break;
        }
        return total;
    }

    /// <summary>保存・エクスポート用。表示順で全バイトを流す (巨大でも一定メモリ)。</summary>
    public IEnumerable<ReadOnlyMemory<byte>> ReadSequential(int bufferSize = 1 << 20)
    {
        // One buffer is reused for every chunk, so each yielded memory is valid only until the
        // next step of the loop. The pieces and their sources are taken under the read lock, as
        // PiecesInRange does, so an edit or a ResetTo between chunks does not change what is read.
        var buf = new byte[bufferSize];
        // ToList fixes the piece list and each piece's source while the lock is held; the reading
        // below then runs without the lock against those captured sources.
        foreach (var (p, src) in ReadLocked(() => _tree.EnumerateFrom(0).Select(e => (e.Piece, SourceOf(e.Piece))).ToList()))
        {
            long remain = p.Length;
            long at = p.SrcOffset;
            while (remain > 0)
            {
                int want = (int)Math.Min(buf.Length, remain);
                int n = src.Read(at, buf.AsSpan(0, want));
                // A zero read stops the current piece and moves on to the next one.
                if (n <= 0) break;
                yield return buf.AsMemory(0, n);
                at += n;
                remain -= n;
            }
        }
    }

    // 索引は編集バッファとファイルの読みに当たる。読みと編集を同時に走らせない (終了の巻き戻し)。
    public long LineStartOffset(long lineIndex) => ReadLocked(() => LineStartOffsetCore(lineIndex));
    private long LineStartOffsetCore(long lineIndex)
    {
        if (lineIndex <= 0) return 0;
        // For line n the tree finds the offset just after the n-th newline, using OffsetAfterNth
        // inside the piece that holds it.
        return _tree.OffsetAfterNewlines(lineIndex, CountLines, OffsetAfterNth);
    }

    public long OffsetToLineIndex(long offset) => ReadLocked(() => OffsetToLineIndexCore(offset));
    private long OffsetToLineIndexCore(long offset)
    {
        if (offset <= 0) return 0;
        // Offsets past the end are clamped, so they map to the last line; the line index is the
        // count of newlines before offset.
        if (offset > TotalLength) offset = TotalLength;
        return _tree.CountNewlinesBefore(offset, CountLines, CountInPiece);
    }

    /// <summary>
    /// Enumerates the whole plan on every call.
    /// </summary>
    internal int PieceCount => Pieces().Count();   // 計画の片の数を試験から数える (差分保存の事後条件)
}
