/*
 * Keeps an editing session over a read-only original byte source, with every change journaled into
 * a sidecar file. Each edit appends its new bytes, and the bytes it overwrites, to the sidecar's
 * data area. It then records a journal entry, applies the entry to the piece-based document and
 * pushes it onto the undo stack. Opening a session rebuilds the document, the net line change and
 * both undo stacks from the sidecar's snapshot and journal. Undo and redo append further journal
 * entries, and entries that share a nonzero batch id move as one group. Disposing writes a
 * snapshot, then closes the sidecar and any original the session opened itself.
 */
using System.Collections.Generic;
using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// Owns the sidecar and, when opened through Open, the original source; both are released in
/// DisposeAsync.
/// </summary>
public sealed class EditSession : IAsyncDisposable
{
    /// <summary>
    /// Both stacks keep their newest entry at the end; entries with the same nonzero BatchId sit
    /// next to each other and are popped together.
    /// </summary>
    private readonly List<JournalEntry> _undoStack = new();
    private readonly List<JournalEntry> _redoStack = new();
    /// <summary>
    /// False when the restored journal could not be mapped back to original offsets, that is, when
    /// it has more than 20,000 entries whose offsets are not all non-increasing.
    /// </summary>
    public bool RestoredEditsMapped { get; private set; } = true;
    /// <summary>
    /// Batch ids start at 1 because 0 marks an entry that belongs to no batch.
    /// </summary>
    private long _nextBatchId = 1;

    private EwvzFile _ewvz;
    private IByteRangeSource _original;
    private UwvzOriginalSource? _owned;
    /// <summary>
    /// Journal entry count at the last save; compared with the current count by HasUnsavedEdits.
    /// </summary>
    private long _savedSeq;

    /// <summary>
    /// When set, Restore writes each phase and its elapsed milliseconds to standard error.
    /// </summary>
    public static bool RestoreLog;
    // 編集ごとの内訳を計る。計測用で、false の間は Stopwatch.GetTimestamp() も呼ばない
    public static bool StepTiming;
    /// <summary>
    /// Static totals of Stopwatch ticks summed over every session while StepTiming is on: stashing
    /// old bytes, appending new bytes, journaling, and applying to the piece tree.
    /// </summary>
    public static long TicksStash, TicksAppend, TicksJournal, TicksTree;

    /// <summary>
    /// Nesting depth of BeginBatch calls; only the outermost call assigns a batch id.
    /// </summary>
    private int _batchDepth;
    private long _batchId;

    private bool _disposed;

    /// <summary>開いた .uwvz（null ならテストで直接渡した原本）。</summary>
    public string? UwvzPath { get; private init; }

    public EditDocument Document { get; }

    /// <summary>前回クラッシュで復元した編集が残っている。</summary>
    public bool Recovered => _ewvz.Recovered;

    /// <summary>
    /// Undo and redo also append journal entries, so any edit, undo or redo after a save makes this
    /// true.
    /// </summary>
    public bool HasUnsavedEdits => _ewvz.Journal.Count != _savedSeq;

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    private long _originalLines;
    public long OriginalLines => _originalLines;
    public long OriginalNewlines { get; private set; }

    /// <summary>
    /// Original newline count plus the net newline change of all journaled entries; falls back to
    /// the document's own count when the original's line count is unknown (negative).
    /// </summary>
    public long ComposedNewlines
    {
        get
        {
            if (_originalLines < 0)
                return Document.TotalLines;

            return OriginalNewlines + _lineDelta;
        }
    }

    /// <summary>
    /// One item per journal entry, in journal order; offsets are mapped back to original positions
    /// only when Restore chose the approximate mapping.
    /// </summary>
    public IReadOnlyList<(long offset, long byteDelta, long lineDelta)> RestoredEdits
        => _restored ?? (IReadOnlyList<(long, long, long)>)Array.Empty<(long, long, long)>();
    private long _lineDelta;
    private List<(long offset, long byteDelta, long lineDelta)>? _restored;

    /// <summary>
    /// Same rule as ComposedNewlines but starting from the original's line count.
    /// </summary>
    public long ComposedTotalLines
    {
        get
        {
            if (_originalLines < 0)
                return Document.TotalLines;

            return _originalLines + _lineDelta;
        }
    }

    /// <summary>
    /// Raised with (offset, byte delta, newline delta) after each edit, undo step or redo step.
    /// </summary>
    public event Action<long, long, long>? EditApplied;

    // =================================================================
    //  オープン
    // =================================================================
    private EditSession(
        EwvzFile ewvz,
        IByteRangeSource original,
        UwvzOriginalSource? owned,
        long originalLines,
        System.Threading.CancellationToken ct = default)
    {
        _ewvz = ewvz;
        _original = original;
        _owned = owned;
        _originalLines = originalLines;
        // A negative (unknown) line count gives zero newlines here, so the document is then told
        // its line count is unknown.
        OriginalNewlines = NewlineCountOf(original, originalLines);
        Document = new EditDocument(original, new EwvzEditStore(ewvz), originalLines >= 0 ? OriginalNewlines : Piece.LinesUnknown);

        // Restore must run after Document exists, because it resets and replays the document's
        // pieces.
        Restore(ct);

        // Edits recovered from the journal count as saved, so HasUnsavedEdits starts out false.
        _savedSeq = _ewvz.Journal.Count;
    }

    /// <summary>
    /// .uwvz を開く。サイドカーがあればクラッシュリカバリを行う。
    /// 取り消しトークンは Restore() に渡す。取り消されたら開いた原本を
    /// ここで片付けてから例外を投げ直す
    /// </summary>
    public static EditSession Open(string uwvzPath, System.Threading.CancellationToken ct = default)
    {
        // The original is opened first; if the sidecar or restore then fails, the catch below
        // disposes it before rethrowing.
        var original = UwvzOriginalSource.TryOpen(uwvzPath)
            ?? throw new InvalidDataException(".uwvz を開けません: " + uwvzPath);
        EwvzFile? ewvz = null;
        try
        {
            ewvz = EwvzFile.OpenOrCreate(EwvzFile.PathFor(uwvzPath), EwvzTargetKey.From(uwvzPath));
            // The original is passed as the owned source, so the session disposes it when it is
            // itself disposed or reset.
            return new EditSession(ewvz, original, original, original.TotalLines, ct) { UwvzPath = uwvzPath };
        }
        catch
        {
            // The .ewvz opened for this session is closed too, so a retry or a discard can open it again.
            ewvz?.Dispose();
            original.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    /// <summary>元ファイルとサイドカー保存先を外から渡して開く（テスト用）</summary>
    public static EditSession OpenWith(
        IByteRangeSource original,
        string ewvzPath,
        EwvzTargetKey key,
        long originalLines = -1)
    {
        // With no owned source, the caller keeps responsibility for disposing the original.
        var ewvz = EwvzFile.OpenOrCreate(ewvzPath, key);
        // A failed restore closes the .ewvz, as Open does.
        try { return new EditSession(ewvz, original, originalLines: originalLines, owned: null); }
        catch { ewvz.Dispose(); throw; }
    }

    private void Restore(System.Threading.CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        void Log(string what)
        {
            if (RestoreLog)
                Console.Error.WriteLine($"[restore] {what} {sw.ElapsedMilliseconds} ms");
            sw.Restart();
        }
        // The journal holds every entry since the sidecar was created, including those already
        // folded into the snapshot.
        var entries = _ewvz.Journal;
        int i = 0;
        if (RestoreLog)
            Console.Error.WriteLine($"[restore] journal={entries.Count} snapshot={(_ewvz.Snapshot is null ? "なし" : $"seq={_ewvz.Snapshot.Seq} pieces={_ewvz.Snapshot.Pieces.Count}")}");

        // 確定済みの木は スナップショット から 組み戻す
        var snap = _ewvz.Snapshot;
        if (snap is not null)
        {
            Document.ResetPieces(snap.Pieces);
            // Entries at or below the snapshot's sequence number are already in the snapshot's
            // pieces; i marks the first entry that still needs replaying.
            while (i < entries.Count && entries[i].Seq <= snap.Seq)
                i++;
        }

        // Offsets count as mapped when each entry's offset is at or below the previous one, for
        // example edits made from the end backwards, so earlier edits never shift later positions.
        bool mapped = true;
        for (int k = 1; k < entries.Count && mapped; k++)
            if (entries[k].Offset > entries[k - 1].Offset)
                mapped = false;
        // Otherwise each offset is mapped back through the earlier edits, but only for up to
        // 20,000 entries, since each entry searches and inserts into a sorted list.
        bool approximate = !mapped && entries.Count <= 20_000;
        RestoredEditsMapped = mapped || approximate;
        var applied = new List<(long offset, long byteDelta)>();

        // The line delta is summed over all entries, snapshot-covered ones included, because it is
        // measured against the original rather than against the snapshot.
        _lineDelta = 0;
        _restored = new List<(long offset, long byteDelta, long lineDelta)>(entries.Count);
        for (int k = 0; k < entries.Count; k++)
        {
            // Cancellation is checked every 1024 entries.
            if ((k & 0x3FF) == 0)
                ct.ThrowIfCancellationRequested();
            var e = entries[k];
            long dl = LineDeltaOf(e);
            _lineDelta += dl;

            // Net byte change of the entry: inserted length minus removed length, for example -3
            // for a plain delete of 3 bytes.
            long byteDelta = e.EditLen - e.Length;
            long mappedOffset = e.Offset;

            if (approximate)
            {
                mappedOffset = ToOriginalOffset(applied, e.Offset);
                // Keeps applied sorted by mapped offset, which ToOriginalOffset requires when it
                // walks the list in order.
                int at = applied.FindIndex(x => x.offset >= mappedOffset);
                applied.Insert(at < 0 ? applied.Count : at, (mappedOffset, byteDelta));
            }

            _restored.Add((mappedOffset, byteDelta, dl));
        }
        Log("編集差分の集計");
        for (int j = i; j < entries.Count; j++)
        {
            if ((j & 0x3FF) == 0)
                ct.ThrowIfCancellationRequested();
            // Line deltas were already counted in the loop above, so replay must not add them a
            // second time.
            ApplyToDocument(entries[j], countLineDelta: false);
        }
        Log($"ジャーナル再生 ({entries.Count - i} 件)");

        // スタックの再構築
        long maxBatch = 0;
        foreach (var e in entries)
            if (e.BatchId > maxBatch)
                maxBatch = e.BatchId;
        // New batches get ids above any id in the journal, so they cannot merge with a restored
        // group.
        _nextBatchId = maxBatch + 1;
        Log("スタック再構築の前");

        _undoStack.Clear();
        _redoStack.Clear();
        // Replays the journal's own edit, undo and redo records against both stacks, so the stacks
        // match the state at the time of the crash.
        foreach (var e in entries)
        {
            switch (e.Kind)
            {
                case JournalKind.Edit:
                    _undoStack.Add(e);
                    // A fresh edit discards redo history, as Record does at run time.
                    _redoStack.Clear();
                    break;
                case JournalKind.Undo:
                {
                    // Undo and redo entries carry the sequence number of the edit they act on in
                    // TargetSeq.
                    int idx = _undoStack.FindLastIndex(x => x.Seq == e.TargetSeq);
                    if (idx >= 0)
                    {
                        // A group is undone newest first, and at run time its newest entry ends
                        // on top of the redo stack; so each later (older) entry of the same batch
                        // goes below the ones already moved.
                        int at = _redoStack.Count;
                        while (e.BatchId != 0 && at > 0 && _redoStack[at - 1].BatchId == e.BatchId)
                            at--;
                        _redoStack.Insert(at, _undoStack[idx]);
                        _undoStack.RemoveAt(idx);
                    }
                    break;
                }
                case JournalKind.Redo:
                {
                    int idx = _redoStack.FindLastIndex(x => x.Seq == e.TargetSeq);
                    if (idx >= 0)
                    {
                        _undoStack.Add(_redoStack[idx]);
                        _redoStack.RemoveAt(idx);
                    }
                    break;
                }
            }
        }
    }

    // 次の Undo / Redo で戻る件数
    public int NextUndoCount => GroupCount(_undoStack);
    public int NextRedoCount => GroupCount(_redoStack);

    /// <summary>
    /// Counts the entries that the next undo or redo would move: 1 for an ungrouped top entry,
    /// otherwise the run of top entries sharing its batch id.
    /// </summary>
    private static int GroupCount(List<JournalEntry> stack)
    {
        if (stack.Count == 0)
            return 0;
        long batch = stack[^1].BatchId;
        if (batch == 0)
            return 1;
        int count = 0;
        for (int i = stack.Count - 1; i >= 0 && stack[i].BatchId == batch; i--)
            count++;
        return count;
    }

    /// <summary>
    /// Removes and returns the top group with its newest entry first; an entry with batch id 0 is
    /// returned alone.
    /// </summary>
    private static List<JournalEntry> PopGroup(List<JournalEntry> stack)
    {
        var group = new List<JournalEntry> { stack[^1] };
        long batch = stack[^1].BatchId;
        stack.RemoveAt(stack.Count - 1);
        if (batch != 0)
            while (stack.Count > 0 && stack[^1].BatchId == batch)
            {
                group.Add(stack[^1]);
                stack.RemoveAt(stack.Count - 1);
            }
        return group;
    }

    /// <summary>
    /// Maps a current offset back through earlier edits sorted by original offset. Example: applied
    /// = [(10, +5)], current 20: position 10 lies before it and 20 is past the inserted span
    /// 10..15, so shift becomes 5 and 15 is returned. Current 12 falls inside the inserted span and
    /// maps to 10.
    /// </summary>
    private static long ToOriginalOffset(List<(long offset, long byteDelta)> applied, long current)
    {
        long shift = 0;
        foreach (var (at, d) in applied)
        {
            long here = at + shift;
            if (here >= current)
                break;
            if (d > 0 && current < here + d)
                return at;
            shift += d;
        }
        return current - shift;
    }

    // StepTiming の計測値を 0 に戻す
    public static void ResetTiming()
    {
        TicksStash = TicksAppend = TicksJournal = TicksTree = 0;
    }

    private static long NewlineCountOf(IByteRangeSource original, long lines)
    {
        // A zero or unknown line count, or an empty source, leaves no final byte to inspect.
        if (lines <= 0 || original.Length <= 0)
            return Math.Max(0, lines);
        Span<byte> one = stackalloc byte[1];
        // When the last byte is not a newline, the last line has no terminator, so there is one
        // newline fewer than lines.
        if (original.Read(original.Length - 1, one) != 1 || one[0] != (byte)'\n')
            return lines - 1;
        return lines;
    }

    /// <summary>この編集による改行数の増減（挿入した改行数 − 削除した改行数）</summary>
    private long LineDeltaOf(JournalEntry e)
    {
        long inserted = e.EditLen > 0 ? _ewvz.CountNewlinesInData(e.EditSrcOffset, e.EditLen) : 0;
        // Removed newlines come from the stashed old bytes, which only entries that remove
        // something (Length > 0) carry.
        long removed = e.Length > 0 && e.UndoLen > 0 ? _ewvz.CountNewlinesInData(e.UndoSrcOffset, e.UndoLen) : 0;
        return inserted - removed;
    }

    private void ApplyToDocument(JournalEntry e, bool countLineDelta = true)
    {
        // Restore passes false during replay because it has already summed every entry's line
        // delta.
        if (countLineDelta)
            _lineDelta += LineDeltaOf(e);
        switch (e.Op)
        {
            case JournalOp.Insert:
                Document.InsertExisting(e.Offset, PieceSource.Edit, e.EditSrcOffset, e.EditLen);
                break;
            case JournalOp.Delete:
                Document.Delete(e.Offset, e.Length);
                break;
            case JournalOp.Replace:
                // Replace is a delete followed by an insert at the same offset; the inserted bytes
                // are read from the sidecar's data area.
                Document.Delete(e.Offset, e.Length);
                Document.InsertExisting(e.Offset, PieceSource.Edit, e.EditSrcOffset, e.EditLen);
                break;
        }
    }

    public void Insert(long offset, ReadOnlySpan<byte> bytes)
    {
        // An empty insert records nothing and raises no event.
        if (bytes.IsEmpty)
            return;
        // The bytes are stored in the sidecar before the entry is recorded, because the entry and
        // the document piece both refer to their sidecar offset.
        long editSrcOffset = _ewvz.AppendData(bytes);
        long nl = ByteScan.CountNewlines(bytes);
        Record(new JournalEntry(
            _ewvz.NextSeq, JournalOp.Insert, JournalKind.Edit,
            0, offset, 0, editSrcOffset, bytes.Length, 0, 0, _batchId));
        EditApplied?.Invoke(offset, bytes.Length, nl);
    }

    public void Delete(long offset, long length)
    {
        // A zero or negative length records nothing and raises no event.
        if (length <= 0)
            return;
        // The deleted bytes are copied into the sidecar first, so undo can reinsert them and
        // newline counts can be recomputed later.
        long undoSrc = StashRange(offset, length, out long delNl);
        Record(new JournalEntry(
            _ewvz.NextSeq, JournalOp.Delete, JournalKind.Edit,
            0, offset, length, 0, 0, undoSrc, length, _batchId));
        EditApplied?.Invoke(offset, -length, -delNl);
    }

    /// <summary>対象範囲を置き換える</summary>
    public void Replace(long offset, long length, ReadOnlySpan<byte> bytes)
        => Replace(offset, length, bytes, default);

    /// <summary>
    /// 置き換え。<c>original</c> に置き換え前の中身を渡すと、
    /// 範囲を読み直さずにそれを退避する
    /// </summary>
    public void Replace(long offset, long length, ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> original)
    {
        // A replace that removes nothing becomes an insert, and one that inserts nothing becomes a
        // delete, so those cases get their simpler journal entries.
        if (length <= 0)
        {
            Insert(offset, bytes);
            return;
        }
        if (bytes.IsEmpty)
        {
            Delete(offset, length);
            return;
        }

        // Caller-supplied old bytes must cover exactly the range being replaced.
        if (!original.IsEmpty && original.Length != length)
            throw new ArgumentException("置換前のバイト列の長さが範囲と一致しません", nameof(original));
        // The range is checked before anything is journaled: caller-supplied original bytes skip
        // the read that would otherwise reject it.
        if (offset < 0 || offset + length > Document.TotalLength)
            throw new ArgumentOutOfRangeException(nameof(length));
        long nl = ByteScan.CountNewlines(bytes);
        long undoSrc = original.IsEmpty ? StashRange(offset, length, out long delNl) : StashBytes(original, out delNl);
        long at = StepTiming ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        // New bytes are stored after the old ones are stashed.
        long editSrcOffset = _ewvz.AppendData(bytes);
        if (StepTiming) TicksAppend += System.Diagnostics.Stopwatch.GetTimestamp() - at;

        Record(new JournalEntry(
            _ewvz.NextSeq, JournalOp.Replace, JournalKind.Edit,
            0, offset, length, editSrcOffset, bytes.Length, undoSrc, length, _batchId));
        EditApplied?.Invoke(offset, bytes.Length - length, nl - delNl);
    }

    /// <summary>
    /// 呼び出し側が持っている置き換え前の中身を、範囲を読み直さずにそのまま退避する
    /// </summary>
    private long StashBytes(ReadOnlySpan<byte> original, out long newlines)
    {
        long t = StepTiming ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        newlines = ByteScan.CountNewlines(original);
        long off = _ewvz.AppendData(original);
        if (StepTiming) TicksStash += System.Diagnostics.Stopwatch.GetTimestamp() - t;
        return off;
    }

    /// <summary>退避対象を退避し、退避先でのオフセットと含まれる改行の数を返す</summary>
    private long StashRange(long offset, long length, out long newlines)
    {
        // Reads the current composed content, edits included, not only the original.
        var buf = new byte[length];
        if (Document.Read(offset, buf) != length)
            throw new InvalidOperationException("退避対象を読み切れませんでした");
        newlines = ByteScan.CountNewlines(buf);
        return _ewvz.AppendData(buf);
    }

    // =================================================================
    //  ジャーナル
    // =================================================================
    private void Record(JournalEntry e)
    {
        // Order matters: the entry is journaled before the document changes, and any new edit
        // clears redo history.
        if (!StepTiming)
        {
            _ewvz.AppendJournal(e);
            ApplyToDocument(e);
            _undoStack.Add(e);
            _redoStack.Clear();
            return;
        }
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        _ewvz.AppendJournal(e);
        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        ApplyToDocument(e);
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        TicksJournal += t1 - t0;
        TicksTree += t2 - t1;
        _undoStack.Add(e);
        _redoStack.Clear();
    }

    // =================================================================
    //  複数件の置換
    // =================================================================

    /// <summary>
    /// 連続した編集を 1 つの操作として扱い始める。
    ///
    /// Undo / Redo は ジャーナルの1件ずつではなく、<c>BeginBatch</c> から
    /// <c>EndBatch</c> までを 1回として戻す
    /// </summary>
    public void BeginBatch()
    {
        // Nested calls only deepen the count, so inner batches join the outermost one.
        if (_batchDepth++ > 0)
            return;

        _batchId = _nextBatchId++;
    }

    public void EndBatch()
    {
        // Extra EndBatch calls at depth 0 do nothing; once the outermost batch ends, later edits
        // get batch id 0 again.
        if (_batchDepth > 0 && --_batchDepth == 0)
            _batchId = 0;
    }

    /// <summary>
    /// 複数件をすべて置き換える。
    /// hits は (offset, length)。後ろから適用することでオフセットがずれない。
    /// 全体で 1 回の Undo で戻る。
    /// </summary>
    public int ReplaceAll(
        IEnumerable<(long offset, long length)> hits,
        ReadOnlySpan<byte> replacement,
        IProgress<double>? progress = null,
        System.Threading.CancellationToken ct = default)
    {
        var list = hits.ToList();
        // Applied from the highest offset down so each replacement leaves the offsets still to be
        // used untouched. Example: hits (2,3) and (10,1) with a 5-byte replacement; doing 10 first
        // keeps 2 valid, while doing 2 first would move the second hit to 12.
        list.Sort((a, b) => b.offset.CompareTo(a.offset));
        // An empty list returns before a batch is opened, so no empty group is created.
        if (list.Count == 0)
            return 0;

        var rep = replacement.ToArray();
        int done = 0;
        BeginBatch();
        try
        {
            foreach (var (offset, len) in list)
            {
                ct.ThrowIfCancellationRequested();
                Replace(offset, len, rep);
                done++;
                // Progress is reported after every 256 replacements and once more at the end.
                if ((done & 0xFF) == 0)
                    progress?.Report((double)done / list.Count);
            }
            EndBatch();
            progress?.Report(1.0);
            return done;
        }
        catch
        {
            // 途中までの適用をまとめて戻す
            EndBatch();
            if (done > 0)
                Undo();
            throw;
        }
    }

    /// <summary>
    /// 範囲をすべて削除する。1 回の Undo で戻る
    /// </summary>
    public int DeleteAll(IEnumerable<(long offset, long length)> ranges, IProgress<double>? progress = null, System.Threading.CancellationToken ct = default)
        => ReplaceAll(ranges, ReadOnlySpan<byte>.Empty, progress, ct);

    // =================================================================
    //  Undo / Redo
    // =================================================================

    public void Undo()
        => UndoAsync(null).GetAwaiter().GetResult();

    /// <summary>
    /// 直近の 1 グループをまとめて戻す。
    /// <paramref name="onStep"/> には 256 件ごとと最後に、進んだ件数と全体の件数を渡す
    /// </summary>
    public async System.Threading.Tasks.Task<int> UndoAsync(System.Func<int, int, System.Threading.Tasks.Task>? onStep)
    {
        if (_undoStack.Count == 0)
            return 0;
        // The group comes newest first, so edits are reversed in the opposite order to the one
        // they were made in.
        var group = PopGroup(_undoStack);
        for (int i = 0; i < group.Count; i++)
        {
            UndoOne(group[i]);
            // onStep is awaited after the 256th, 512th and so on entries, then once with the full
            // count.
            if (onStep != null && (i & 0xFF) == 0xFF)
                await onStep(i + 1, group.Count);
        }
        // Pushed oldest first so the newest entry of the group ends on top of the redo stack.
        for (int i = group.Count - 1; i >= 0; i--)
            _redoStack.Add(group[i]);
        if (onStep != null)
            await onStep(group.Count, group.Count);
        return group.Count;
    }

    private void UndoOne(JournalEntry target)
    {
        // The inverse is journaled as an Undo entry pointing at the target's sequence number, so
        // Restore can rebuild the stacks.
        var inv = Inverse(target, JournalKind.Undo);
        // The byte delta is measured from the document's length change instead of from the entry
        // fields.
        long before = Document.TotalLength;
        _ewvz.AppendJournal(inv);
        ApplyToDocument(inv);
        NotifyApplied(inv, Document.TotalLength - before);
    }

    public void Redo()
        => RedoAsync(null).GetAwaiter().GetResult();

    public async System.Threading.Tasks.Task<int> RedoAsync(System.Func<int, int, System.Threading.Tasks.Task>? onStep)
    {
        if (_redoStack.Count == 0)
            return 0;
        // The group comes newest first, so it is reapplied from its last (oldest) element upward,
        // in the original edit order.
        var group = PopGroup(_redoStack);
        int done = 0;
        for (int i = group.Count - 1; i >= 0; i--)
        {
            RedoOne(group[i]);
            done++;
            if (onStep != null && (done & 0xFF) == 0xFF)
                await onStep(done, group.Count);
        }
        // Pushed oldest first so the newest entry ends on top of the undo stack again.
        for (int i = group.Count - 1; i >= 0; i--)
            _undoStack.Add(group[i]);
        if (onStep != null)
            await onStep(group.Count, group.Count);
        return group.Count;
    }

    private void RedoOne(JournalEntry target)
    {
        var entry = target;
        // The redo entry keeps the target's operation and sidecar data but gets a new sequence
        // number, kind Redo, and TargetSeq set to the target's sequence number.
        entry.Seq = _ewvz.NextSeq;
        entry.Kind = JournalKind.Redo;
        entry.TargetSeq = target.Seq;
        long before = Document.TotalLength;
        _ewvz.AppendJournal(entry);
        ApplyToDocument(entry);
        NotifyApplied(entry, Document.TotalLength - before);
    }

    /// <summary>Undo/Redo で適用した差分を EditApplied に伝える。</summary>
    private void NotifyApplied(JournalEntry e, long byteDelta)
    {
        if (EditApplied is null)
            return;
        // Newlines are counted in the same way as LineDeltaOf, from the entry's inserted bytes and
        // stashed removed bytes.
        long inserted = e.EditLen > 0 ? _ewvz.CountNewlinesInData(e.EditSrcOffset, e.EditLen) : 0;
        long removed = e.Length > 0 && e.UndoLen > 0 ? _ewvz.CountNewlinesInData(e.UndoSrcOffset, e.UndoLen) : 0;
        EditApplied(e.Offset, byteDelta, inserted - removed);
    }

    /// <summary>編集の逆操作のジャーナルエントリを組み立てる（全データはサイドカー内にある）。</summary>
    private JournalEntry Inverse(JournalEntry e, JournalKind kind)
    {
        // No new bytes are stored: every inverse points back at data already in the sidecar, and
        // it carries the target's batch id.
        return e.Op switch
        {
            // 挿入の逆 = その区間の削除
            JournalOp.Insert => new JournalEntry(
                _ewvz.NextSeq, JournalOp.Delete, kind, e.Seq,
                e.Offset, e.EditLen, 0, 0, e.EditSrcOffset, e.EditLen, e.BatchId),
            // 削除の逆 = 退避してあった元データの再挿入
            JournalOp.Delete => new JournalEntry(
                _ewvz.NextSeq, JournalOp.Insert, kind, e.Seq,
                e.Offset, 0, e.UndoSrcOffset, e.UndoLen, 0, 0, e.BatchId),
            // 置換の逆 = 入れ替え
            JournalOp.Replace => new JournalEntry(
                _ewvz.NextSeq, JournalOp.Replace, kind, e.Seq,
                e.Offset, e.EditLen, e.UndoSrcOffset, e.UndoLen, e.EditSrcOffset, e.EditLen, e.BatchId),
            _ => throw new InvalidOperationException(),
        };
    }

    // =================================================================
    //  永続化
    // =================================================================
    public void WriteSnapshot()
    {
        // Restore skips journal entries at or below this sequence number; an empty journal gives
        // 0.
        long seq = _ewvz.Journal.Count > 0 ? _ewvz.Journal[^1].Seq : 0;
        // Stores the current piece list so the next open can skip replaying the covered entries.
        _ewvz.WriteSnapshot(seq, [.. Document.Pieces()]);
    }

    public void Flush() => _ewvz.Flush();

    /// <summary>
    /// Marks the current journal length as saved, which makes HasUnsavedEdits false.
    /// </summary>
    internal void MarkSaved() => _savedSeq = _ewvz.Journal.Count;

    /// <summary>Save As 後に 保存直後の .uwvz を原本にし直し、編集履歴を空にして 続ける。</summary>
    internal async System.Threading.Tasks.Task ResetToSavedUwvzAsync(string uwvzPath)
    {
        // The new original is opened before anything is closed, so a failure here leaves the
        // session as it was.
        var newOriginal = UwvzOriginalSource.TryOpen(uwvzPath)
            ?? throw new InvalidDataException("保存した .uwvz を開けません: " + uwvzPath);
        _ewvz.Dispose();
        if (_owned != null) await _owned.DisposeAsync();

        // A new sidecar is created for the saved path; later edits journal against the new
        // original.
        var newEwvz = EwvzFile.Create(EwvzFile.PathFor(uwvzPath), EwvzTargetKey.From(uwvzPath));
        _owned = newOriginal;
        _original = newOriginal;
        _ewvz = newEwvz;
        Document.ResetTo(newOriginal, new EwvzEditStore(newEwvz),
            newOriginal.TotalLines >= 0 ? NewlineCountOf(newOriginal, newOriginal.TotalLines) : Piece.LinesUnknown);
        _originalLines = newOriginal.TotalLines;
        OriginalNewlines = NewlineCountOf(newOriginal, newOriginal.TotalLines);
        _lineDelta = 0;
        // The edits restored at open belong to the old original.
        _restored = null;
        RestoredEditsMapped = true;
        _undoStack.Clear();
        _redoStack.Clear();
        // Saved count 0 means a journal with no entries counts as saved.
        _savedSeq = 0;
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        // A final snapshot lets the next open skip replaying this session's journal entries.
        WriteSnapshot();
        _ewvz.Dispose();
        if (_owned != null)
            await _owned.DisposeAsync();
    }
}
