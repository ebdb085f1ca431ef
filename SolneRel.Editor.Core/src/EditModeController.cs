/*
 * Keeps an edit session, a display session and a composed line index in step while editing.
 * StartAsync opens the session on the thread pool, builds a display over the edited document and
 * an index from the original's line checkpoints, replays restored edits into that index and binds
 * it to the display; on failure it disposes what it made. Each edit goes to the session, whose
 * EditApplied event shifts the index, and then RefreshView re-binds the index to the display and
 * raises ViewInvalidated. Batch operations sort targets from the end backwards and wrap both
 * session and index in BeginBatch and EndBatch, yielding to the UI between chunks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolneRel.Core;
using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// 編集モードの状態機械。EditSession と表示セッションと行インデックスの三者の一致を一箇所で保つ。
/// View だけが扱う遷移 (標準→編集) をここで閉じることで、SolneRel.Core と既存ツールを変更せずに済む。
///
///   Closed --StartAsync--> Editing --DiscardAsync--> Closed
///                              |
///                              +- Insert/Delete/Replace/Undo/Redo で自己遷移
///                              +- SaveAsync で .uwvz 書き出し後に Editing のまま継続
///
/// 表示と編集バッファは同じ EditSession を共有するので、コピー数は編集中でも変わらない。
/// 表示セッションは PushIndex で EditDocument と常に束ねる (結線は表示側の一回だけ)。
/// </summary>
public sealed class EditModeController : System.IAsyncDisposable
{
    /// <summary>立ち上げの局面 (進捗表示用)。</summary>
    public enum StartPhase { Edits, View, Lines }
    /// <summary>立ち上げの局面ごとの時間を標準エラーへ出すか。</summary>
    public static bool StartPhaseLog;
    /// <summary>計測の出力先。null なら一括編集の内訳は計らない。</summary>
    public static System.Action<string> Trace;
    readonly EditSession _session;
    readonly ComposedLineIndex _index;
    readonly NewlineStyle _newline;

    /// <summary>
    /// Set on the first DisposeAsync so the display and session are not disposed by a second call.
    /// </summary>
    bool _disposed;

    public DocumentSession Display { get; }
    public EditSession Session => _session;
    public EditDocument Document => _session.Document;
    public bool IndexRebuilding => _index.NeedsRebuild;
    public ComposedLineIndex Index => _index;
    public double IndexProgress => _index.RebuildProgress;
    public bool HasUnsavedEdits => _session.HasUnsavedEdits;
    public bool CanUndo => _session.CanUndo;
    public bool CanRedo => _session.CanRedo;

    /// <summary>索引を差し込んだ後に発火する。表示側はキャッシュを作り直す。</summary>
    public event System.Action ViewInvalidated;

    EditModeController(EditSession session, DocumentSession display,
                        ComposedLineIndex index, NewlineStyle newline)
    {
        _session = session;
        Display = display;
        _index = index;
        _newline = newline;
        // From here on every edit the session applies shifts the index; DiscardAsync and
        // DisposeAsync remove this handler.
        _session.EditApplied += OnEditApplied;
    }

    /// <summary>読み済みの行インデックスを差し込んで始める (巨大ファイルで10秒超の見開き待ちを出さない)。</summary>
    public static async Task<EditModeController> StartAsync(
        string uwvzPath, string displayName, ILineCheckpoints sourceCheckpoints,
        NewlineStyle newline, bool discardExistingEdits = false,
        CancellationToken ct = default, System.IProgress<StartPhase> phase = null)
    {
        // A record that cannot be deleted fails the start, so the edits asked to be discarded are
        // not restored.
        if (discardExistingEdits)
            System.IO.File.Delete(EwvzFile.PathFor(uwvzPath));

        // 編集モードの立ち上げが遅れると表示コンパネが「読み込み中」のまま出ない
        // -> 利用者は OPEN まで固まったように見える。局面ごとの時間を出し、所在を割り出す。
        var swPhase = System.Diagnostics.Stopwatch.StartNew();
        // Static and given the stopwatch by ref so it can restart it; it prints only while
        // StartPhaseLog is set.
        static void mark(string what, ref System.Diagnostics.Stopwatch s)
        {
            if (StartPhaseLog) System.Console.Error.WriteLine($"[start] {what} {s.ElapsedMilliseconds} ms");
            s.Restart();
        }

        // 編集バッファの計算 (表側の凍結とハッシュ検証を含む) は読み込みスレッドで行う。
        // EditSession.Open はファイル容量つきの同期処理なので 2 GB 級の編集で秒単位の遅れになる。
        phase?.Report(StartPhase.Edits);
        // Task.Run moves the synchronous open off the calling thread; ct is passed both to
        // Task.Run and into Open.
        var session = await Task.Run(() => EditSession.Open(uwvzPath, ct), ct);
        mark("ewvz 読み込み", ref swPhase);
        // Declared outside the try so the catch can dispose the display if a later step throws;
        // the session is disposed in every failing case.
        DocumentSession? display = null;
        try
        {
            phase?.Report(StartPhase.View);
            // The display reads session.Document through an EditDocumentByteSource, so it sees the
            // edited bytes rather than a separate copy.
            display = await DocumentSession.CreateAsync(displayName, new EditDocumentByteSource(session.Document), ct);
            mark("表示準備", ref swPhase);
            phase?.Report(StartPhase.Lines);
            // 索引は「巻いた時点までのファイルの本文」と開いた時の表示とを結んで作る。
            // 途中で書き足されたファイル読みは本文に含めない。
            var index = ComposedLineIndex.FromOriginal(session.Document, sourceCheckpoints,
                session.OriginalLines >= 0 ? session.OriginalNewlines : session.ComposedNewlines);

            // 編集の復元。原本から作り直した索引へ編集を足して戻す。
            var edits = session.RestoredEdits;
            // With a known original line count and edits already mapped to original offsets, the
            // edits replay as one index batch; otherwise any restored edits correct the newline
            // total when the original count is known and invalidate the index from the first
            // differing offset; with no edits the index stays as built.
            if (edits.Count > 0 && session.OriginalLines >= 0 && session.RestoredEditsMapped)
            {
                // 写像済みの編集が届いていれば、原本上の編集一式として当て直す。
                index.BeginBatch();
                foreach (var (offset, byteDelta, lineDelta) in edits)
                    index.ApplyEdit(offset, byteDelta, lineDelta);
                index.EndBatch();
            }
            else if (edits.Count > 0)
            {
                if (session.OriginalLines >= 0)
                    // 改行数を復元後の総数に正す。
                    index.SetNewlineCount(session.ComposedNewlines);
                // A result of -1 means the plan still matches the original, so nothing is
                // invalidated.
                long firstChange = session.Document.FirstDivergenceOffset();
                if (firstChange >= 0) index.InvalidateFrom(firstChange);
            }
            mark("索引への反映", ref swPhase);

            var controller = new EditModeController(session, display, index, newline);
            // The index is bound before the mode switches to Composed, so the display has it when
            // it first shows the composed view.
            controller.PushIndex();
            display.Mode = ViewMode.Composed;
            return controller;
        }
        catch
        {
            if (display != null) await display.DisposeAsync();
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>一括処理の合間に UI へ制御を返す手段。既定は Task.Yield。</summary>
    public static System.Func<Task> YieldToUi { get; set; } = DefaultYield;
    static async Task DefaultYield() => await Task.Yield();

    /// <summary>
    /// Converts Stopwatch timestamp ticks to milliseconds. Example: 5,000,000 ticks at a Frequency
    /// of 10,000,000 gives 500 ms.
    /// </summary>
    internal static double TicksToMs(long t) => t * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    void OnEditApplied(long offset, long byteDelta, long lineDelta) => _index.ApplyEdit(offset, byteDelta, lineDelta);

    /// <summary>外部から Replace を呼んだ後、Display 側のキャッシュを作り直す。</summary>
    public void RefreshView()
    {
        PushIndex();
        ViewInvalidated?.Invoke();
    }

    /// <summary>
    /// Runs after every edit, batch, undo or redo, index step and save, re-binding the current
    /// index and newline style to the display.
    /// </summary>
    void PushIndex()
    {
        Display.Document.OnSourceExtended();
        ComposedSessionInterop.InjectIndex(Display, _index, _newline);
    }

    /// <summary>索引の作り直しを少し進める。残りが無ければ何もしない。まだ残りがあれば true。</summary>
    public bool StepIndexRebuild(long byteBudget = 8L << 20)
    {
        // Passes byteBudget (8 MiB by default) to RebuildStep and re-binds the index after each
        // step, so the view follows the rebuild as it proceeds.
        if (!_index.NeedsRebuild) return false;
        bool more = _index.RebuildStep(byteBudget);
        PushIndex();
        ViewInvalidated?.Invoke();
        return more;
    }

    // ---- 編集 ----

    public void Insert(long offset, System.ReadOnlySpan<byte> bytes) { _session.Insert(offset, bytes); RefreshView(); }
    /// <summary>
    /// Each single edit refreshes the view at once; the index was already shifted by the
    /// EditApplied handler during the session call.
    /// </summary>
    public void Delete(long offset, long length) { _session.Delete(offset, length); RefreshView(); }
    public void Replace(long offset, long length, System.ReadOnlySpan<byte> bytes) { _session.Replace(offset, length, bytes); RefreshView(); }

    /// <summary>
    /// Undo and redo run inside an index batch, so a step that reverts many edits updates the index
    /// once.
    /// </summary>
    public void Undo() => UndoRedo(_session.Undo);
    public void Redo() => UndoRedo(_session.Redo);
    public int UndoCount => _session.NextUndoCount;
    public int RedoCount => _session.NextRedoCount;

    /// <summary>巻き戻し/やり直しを進捗を報告しながら行う。件数が0なら本体に触れない。</summary>
    public async Task<int> UndoRedoAsync(bool redo, System.IProgress<EditProgress> detail)
    {
        // With nothing to undo or redo, no batch is opened and 0 is returned.
        if ((redo ? RedoCount : UndoCount) == 0) return 0;
        _index.BeginBatch();
        try
        {
            // Each progress callback reports and then yields to the UI; the finally closes the
            // batch and refreshes even when the session throws.
            return redo
                ? await _session.RedoAsync(async (done, all) => { detail?.Report(new EditProgress(done, all)); await YieldToUi(); })
                : await _session.UndoAsync(async (done, all) => { detail?.Report(new EditProgress(done, all)); await YieldToUi(); });
        }
        finally
        {
            _index.EndBatch();
            RefreshView();
        }
    }

    void UndoRedo(System.Action act)
    {
        _index.BeginBatch();
        try { act(); }
        finally
        {
            _index.EndBatch();   // Insert が例外を投げる経路でも表側の再開を止めない
            RefreshView();
        }
    }

    /// <summary>行削除 (Del)。fromLine..toLine の本文を削る。</summary>
    public void DeleteLines(long fromLine, long toLine)
    {
        long from = Document.LineStartOffset(fromLine);
        // Past the last line the next line start is the end of the document, so the last line
        // runs to the end, including a trailing line without a newline.
        long to = Document.LineStartOffset(toLine + 1);
        if (to > from) Delete(from, to - from);
    }

    /// <summary>ヒット群のオフセットを、それを含む行の範囲 (重複なし、開始順) へ畳む。</summary>
    IEnumerable<(long Pos, long Length)> HitLineRanges(IEnumerable<long> hitOffsets)
    {
        // Keyed by line start, so several hits on one line give one range, and the sorted keys
        // yield ranges in ascending order.
        var set = new System.Collections.Generic.SortedDictionary<long, long>();
        foreach (long hit in hitOffsets)
        {
            long line = Document.OffsetToLineIndex(hit);
            long from = Document.LineStartOffset(line);
            if (!set.ContainsKey(from))
            {
                long to = Document.LineStartOffset(line + 1);
                set[from] = to - from;
            }
        }
        // ToList runs every line lookup now rather than when the caller enumerates.
        return set.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>ヒット群 (オフセットと長さ) を逆順に1件ずつ編集する。chunk 件ごとに進捗を知らせる。
    /// 逆順なので先に切った部分が後ろの処理の位置に影響しない。</summary>
    Task<int> ApplyBatchAsync(List<(long Pos, long Length)> list, System.Action<(long Pos, long Length)> apply,
                              System.IProgress<double> progress, CancellationToken ct, int chunk, System.IProgress<EditProgress> detail = null)
        => ApplyBatchAsync<(long Pos, long Length)>(list, h => h.Pos, apply, progress, ct, chunk, detail);

    /// <summary>同じ処理で、各件の開始位置を offsetOf で取る版。</summary>
    async Task<int> ApplyBatchAsync<T>(System.Collections.Generic.List<T> list, System.Func<T, long> offsetOf, System.Action<T> apply,
                              System.IProgress<double> progress, CancellationToken ct, int chunk, System.IProgress<EditProgress> detail = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        void mark(string what) { Trace?.Invoke($"{what} {sw.ElapsedMilliseconds} ms"); sw.Restart(); }
        // Sorting by descending start means each edit only moves bytes after it, so the offsets
        // still waiting stay valid. Example: hits at 10 and 50 apply 50 first, then 10.
        list.Sort((a, b) => offsetOf(b).CompareTo(offsetOf(a)));
        mark($"並べ替え ({list.Count} 件)");
        // An empty list returns here, before the try, so no batch is opened and the view is not
        // refreshed.
        if (list.Count == 0) { return 0; }
        int done = 0;
        _session.BeginBatch();
        _index.BeginBatch();    // 索引の更新も同じ一括処理にまとめる
        try
        {
            // Trace があるときだけ、編集・進捗報告・UI 待ちの内訳を計る
            long ticksApply = 0, ticksReport = 0, ticksYield = 0;
            bool timing = Trace != null;
            foreach (var h in list)
            {
                ct.ThrowIfCancellationRequested();
                long t0 = timing ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                apply(h);
                if (timing) ticksApply += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                done++;
                // Example: with chunk 512 and 1,300 items, reports and yields come after 512 and
                // 1,024; the final report after the loop covers the rest.
                if (done % chunk == 0)
                {
                    long t1 = timing ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                    progress?.Report((double)done / list.Count);
                    detail?.Report(new EditProgress(done, list.Count));
                    long t2 = timing ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                    await YieldToUi();      // UI へ制御を返す
                    if (timing) { ticksReport += t2 - t1; ticksYield += System.Diagnostics.Stopwatch.GetTimestamp() - t2; }
                }
            }
            if (timing)
                Trace?.Invoke($"内訳: 編集 {TicksToMs(ticksApply):F0} ms / 進捗報告 {TicksToMs(ticksReport):F0} ms / " +
                              $"UIへ戻る待ち {TicksToMs(ticksYield):F0} ms");
            mark("本体の適用");
            _session.EndBatch();    // 原本記録を一つに束ねて永続化
            mark("編集のまとめ終了");
            _index.EndBatch();    // 索引の更新をまとめて反映
            mark("索引のまとめ反映");
            progress?.Report(1);
            detail?.Report(new EditProgress(done, list.Count));
            mark("進捗の最終報告");
            return done;
        }
        catch
        {
            // Cancellation and failures from apply land here; both batches are closed first, then
            // one Undo is issued for the batch just closed.
            _session.EndBatch();       // 例外でも一括処理を必ず閉じる
            _index.EndBatch();
            if (done > 0) { _session.Undo(); }   // 一件も適用していなければ何もしない (履歴を汚さない)
            throw;
        }
        finally
        {
            // 適用した分だけ見え方を作り直す (巻き戻しに届いていれば原本の内容)
            RefreshView();
            mark("表示の作り直し");
        }
    }

    /// <summary>ヒットごとに replacement で置き換える。各件の Bytes も編集セッションへ渡す。</summary>
    public Task<int> ReplaceAllAsync(List<(long Pos, long Length, byte[] Bytes)> hits,
                                      byte[] replacement, System.IProgress<double> progress = null,
                                      CancellationToken ct = default, int chunk = 512,
                                      System.IProgress<EditProgress> detail = null) =>
        ApplyBatchAsync(hits, h => h.Pos, h => _session.Replace(h.Pos, h.Length, replacement, h.Bytes), progress, ct, chunk, detail);

    /// <summary>
    /// Copies hits into a new list and passes no per-hit bytes to the session; the overload above
    /// sorts the caller's own list in place.
    /// </summary>
    public Task<int> ReplaceAllAsync(IEnumerable<(long Pos, long Length)> hits, byte[] replacement,
                                      System.IProgress<double> progress = null,
                                      CancellationToken ct = default, int chunk = 512, System.IProgress<EditProgress> detail = null) =>
        ApplyBatchAsync(hits.ToList(), h => _session.Replace(h.Pos, h.Length, replacement), progress, ct, chunk, detail);

    /// <summary>
    /// Ranges are deleted from the highest start down, in chunks of 512 by default.
    /// </summary>
    public Task<int> DeleteAllAsync(IEnumerable<(long Pos, long Length)> ranges,
                                     System.IProgress<double> progress = null,
                                     CancellationToken ct = default, int chunk = 512, System.IProgress<EditProgress> detail = null) =>
        ApplyBatchAsync(ranges.ToList(), r => _session.Delete(r.Pos, r.Length), progress, ct, chunk, detail);

    /// <summary>
    /// Hit offsets are widened to whole lines first, then deleted with the default chunk size.
    /// </summary>
    public Task<int> DeleteHitLinesAsync(IEnumerable<long> hitOffsets,
                                          System.IProgress<double> progress = null,
                                          CancellationToken ct = default, System.IProgress<EditProgress> detail = null) =>
        DeleteAllAsync(HitLineRanges(hitOffsets), progress, ct, detail: detail);

    // ---- 保存・破棄 ----

    /// <summary>現在の合成ビューを .uwvz に書き出す。表示モードは変わらず編集を継続できる。</summary>
    public async Task<SidecarBuildResult> SaveAsync(string outPath,
                                                     IProgress<double> progress = null,
                                                     CancellationToken ct = default)
    {
        var result = await EditorIo.SaveAsUwvzAsync(_session, outPath, progress, ct);
        RefreshView();    // 編集バッファが書き戻り先に付け替わるので見え方を作り直す
        return result;
    }

    /// <summary>編集を捨てる。編集セッションを閉じ、編集記録のファイルを消す。</summary>
    public async Task DiscardAsync()
    {
        // The path is read before the session is disposed, because the record file is removed
        // afterwards.
        string uwvz = _session.UwvzPath;
        // The display is not disposed on this path. A later DisposeAsync still disposes it; the
        // session's own DisposeAsync does nothing the second time.
        _session.EditApplied -= OnEditApplied;
        await _session.DisposeAsync();
        // An IOException while removing the record is ignored, so the discard still completes.
        if (uwvz != null) { try { System.IO.File.Delete(EwvzFile.PathFor(uwvz)); } catch (System.IO.IOException) { } }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _session.EditApplied -= OnEditApplied;
        // The display is disposed before the session whose document it reads.
        await Display.DisposeAsync();
        await _session.DisposeAsync();
    }
}
