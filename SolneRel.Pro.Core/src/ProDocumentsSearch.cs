/*
 * Runs searches for a session and manages their lifetime through the per-session state. Each
 * search cancels the one before it, waits for its task, and then either waits for an unfinished
 * sidecar build or stops it. A stopped build's partial sidecar is extended from the bytes the
 * search reads; it is adopted as finished when the search covers everything, and otherwise handed
 * back to indexing. Ownership is tracked by the identity of SearchCts, so a superseded search
 * stops touching the session's hits and completion. CleanupAsync cancels all work, awaits it, and
 * then removes the state.
 */
using System.Runtime.ExceptionServices;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

// ProDocuments の検索まわり。
public static partial class ProDocuments
{
    /// <summary>
    /// Only FileStream lets SearchAsync open a separate reader; Mmap keeps the session's own
    /// source.
    /// </summary>
    public enum RawSearchIo
    {
        /// <summary>メモリマップで読む。</summary>
        Mmap,
        /// <summary>ファイルを開いて順に読む。</summary>
        FileStream,
    }

    /// <summary>検索が走査する対象。サイドカーが本体と合っていればそっち、
    /// そうでなければ本体。</summary>
    public static IByteSource ScanSource(DocumentSession session)
    {
        var state = GetState(session);
        if (state.SearchSource is { } cmp && state.SourcePath is { } src)
        {
            try
            {
                var (size, mtime) = SidecarFiles.SourceKey(src);
                var (savedSize, savedMtime) = state.SearchSourceKey;
                // The sidecar is used only while the source's current size and mtime equal the
                // saved key. Appending to the source changes its size, so the scan falls back to
                // session.Source, and so does a key read that throws IOException.
                if (size == savedSize && mtime == savedMtime) return cmp;
            }
            catch (IOException) { }
        }
        return session.Source;
    }

    /// <summary>走っている検索を止める。</summary>
    public static void CancelSearch(DocumentSession session) => GetState(session).SearchCts?.Cancel();

    /// <summary>覚えている走査結果を捨て、走っている検索があれば止めて完了扱いにする。</summary>
    public static void ForgetScan(DocumentSession session)
    {
        var state = GetState(session);
        state.LastScan = null;
        state.LastScanOptions = null;

        var cts = state.SearchCts;
        if (cts is not null)
        {
            cts.Cancel();
            state.SearchCts = null;
            // Clearing SearchCts makes IsCurrent false for the running search, so it neither adds
            // hits nor completes itself; completion is reported here instead.
            SessionInterop.CompleteSearch(session, false);
        }
    }

    /// <summary>覚えている走査結果を、今の検索と同じ条件で件数も合うときだけ返す。</summary>
    public static ParallelSearchService.ScanHits? ScanForCurrentSearch(DocumentSession session)
    {
        var state = GetState(session);
        var scan = state.LastScan;
        if (scan is null) return null;
        var active = session.ActiveSearch;
        if (active is null || !Equals(state.LastScanOptions, active)) return null;
        // A cached scan is returned only when its options equal the active search and its offset
        // count equals the current hit count; for example, 1,200 cached offsets against 1,150
        // shown hits gives null.
        if (scan.Offsets.Length != session.SearchHits.Count) return null;
        return scan;
    }

    /// <summary>セッションを閉じる前に、構築・検索・変換を止めて終わりを待ち、付属状態を片付ける。</summary>
    public static async ValueTask CleanupAsync(DocumentSession session)
    {
        var state = GetState(session);
        // Closing is set first, so a search that ends during cleanup discards its partial sidecar
        // instead of resuming indexing.
        state.Closing = true;
        state.BuildCts?.Cancel();
        state.SearchCts?.Cancel();
        state.ConvertCts?.Cancel();

        var tasks = new[] { state.SearchTask, state.BuildTask, state.ConvertTask };
        foreach (var task in tasks)
        {
            if (task is null) continue;
            // Each task is awaited in turn with every exception ignored, so one failed task does
            // not stop the others from being awaited.
            try { await task; } catch { }
        }

        state.BuildPartial?.Discard();

        if (state.SearchSource is { } source)
        {
            // The field is cleared before the await that disposes the source.
            state.SearchSource = null;
            await source.DisposeAsync();
        }

        States.Remove(session);
    }

    private static async Task SearchAsync(DocumentSession session, ProSessionState state, SearchOptions options, bool invert, Task? previous)
    {
        // An invalid pattern cancels any current search and reports completion without starting a
        // new search.
        try { SearchService.BuildRegex(options); }
        catch (ArgumentException)
        {
            state.SearchCts?.Cancel();
            state.SearchCts = null;
            if (session.IsSearching) SessionInterop.CompleteSearch(session, false);
            return;
        }

        state.SearchCts?.Cancel();
        state.LastScan = null;
        state.LastScanOptions = null;
        // Publishing a new token makes this call the current search. LastScan was cleared just
        // before, so a cache made under earlier options cannot match.
        var mine = state.SearchCts = new CancellationTokenSource();
        var ct = mine.Token;

        bool IsCurrent(CancellationTokenSource cts) => ReferenceEquals(state.SearchCts, cts);

        if (previous is not null) { try { await previous; } catch { } }
        // If another search replaced this one while it waited for the previous task, this call
        // returns without touching session state.
        if (!IsCurrent(mine)) return;

        // 止めたサイドカー構築の作りかけ。検索しながら続きを書き足す。
        PartialSidecar? partial = null;
        // This applies only to an unindexed session whose build is still running or still holds
        // its token.
        if (!session.IsIndexed && state.BuildTask is { } build
            && (state.BuildCts is not null || !build.IsCompleted))
        {
            // 小さいファイルか、もう十分進んでいれば作りきってから検索する（P1）。
            // そうでなければ構築を止め、検索で読んだ分を作りかけに追記する（P2）。
            var buildCts = state.BuildCts;
            // Example: a 20 GB file whose build is 10% done is over FinishIndexMaxBytes and under
            // FinishIndexFraction, so the build is stopped. A 3 GB file, or one that is 30% done,
            // is built to the end first.
            bool fullComplete = buildCts is null
                || session.Source.Length <= FinishIndexMaxBytes
                || (state.BuildPartial?.Fraction ?? 0) >= FinishIndexFraction;

            P2Log($"size={session.Source.Length / 1e9:F1}GB fraction={state.BuildPartial?.Fraction:P1} " +
                  $"→ {(fullComplete ? "P1（作りきってから検索）" : "P2（止めて追記）")}");
            if (fullComplete)
            {
                try { await build; } catch (OperationCanceledException) { }
            }
            else
            {
                buildCts!.Cancel();
                try { await build; } catch (OperationCanceledException) { }
            }
            if (!IsCurrent(mine)) return;
            if (!fullComplete)
            {
                // This search takes over the partial sidecar and clears the build fields, so
                // CleanupAsync and later searches no longer wait on it or discard it.
                partial = state.BuildPartial;
                state.BuildPartial = null;
                state.BuildCts = null;
                state.BuildTask = null;
                SessionInterop.SetIndexing(session, false, 0);
            }
        }

        // The session decides whether this search may start.
        if (!SessionInterop.TryBeginSearch(session, options)) return;

        var source = ScanSource(session);
        FileByteSource? separateReader = null;
        // When the scan would read the live, unchanged source in FileStream mode, the search gets
        // its own FileByteSource, disposed at the end; if opening fails, the shared source is
        // used.
        if (ReferenceEquals(source, session.Source) && session.Source is LiveFileByteSource
            && session.ExternalChange == FileChange.None
            && RawSearchMode == RawSearchIo.FileStream
            && state.SourcePath is { } sourcePath && File.Exists(sourcePath))
        {
            try
            {
                // 表示とは別に開いて読む。
                separateReader = new FileByteSource(sourcePath);
                source = separateReader;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 開けなければ表示と同じ読み先を使う。
            }
        }

        var syncCtx = System.Threading.SynchronizationContext.Current;
        // Hit batches go to the captured context when there is one, and each batch is dropped once
        // this search is no longer current.
        Action<IReadOnlyList<long>> appendBatch = syncCtx is null
            ? b => { if (IsCurrent(mine)) SessionInterop.AppendHits(session, b); }
            : b => syncCtx.Post(_ => { if (IsCurrent(mine)) SessionInterop.AppendHits(session, b); }, null);

        state.LiveHitCount = 0;
        var liveCounters = new ParallelSearchService.LiveCounters();

        SidecarAppender? appender = null;
        Exception? failure = null;
        bool truncated = false;

        try
        {
            Task<ParallelSearchService.ScanHits>? scanTask = null;
            Task<SearchOutcome>? task = null;

            // Indexed sessions take the scan path, where each offset is converted to a line.
            // Unindexed sessions stream their hits and may feed the partial sidecar.
            if (session.IsIndexed)
            {
                // 走査に使う追加セクションが要るなら、先に揃える。
                if (source is CompressedByteSource cmp && SolneRel.Pro.Core.Skeleton.ExtraSections.Wanted(cmp.FilePath))
                    await Task.Run(() => SolneRel.Pro.Core.Skeleton.ExtraSections.EnsureFor(cmp.FilePath, ct), ct);
                var lines = BulkLineReader.For(session);
                scanTask = ParallelSearchService.ScanAsync(
                    source, session.Document.BomLength, session.Document.Encoding, options,
                    state.SearchShardCount,
                    offset => lines.OffsetsToLines(new(offset), progress: null, default)[0],
                    highlightClusterBytes: 512L * 1024 * 1024,
                    ct, liveCounters, invert);
            }
            else
            {
                // Appending resumes only for a partial that was taken over and only when no
                // sidecar search source is set; raw bytes read by the search are passed to it with
                // their offsets.
                appender = partial is { } pp && state.SearchSource is null
                    ? SidecarAppender.Resume(pp) : null;
                if (partial is { } tracked)
                    P2Log($"A={tracked.ScannedTo / 1e9:F2}GB canResume={tracked.CanResume} " +
                          $"searchSource={(state.SearchSource is null ? "生ファイル" : "uwvz")} appender={(appender is null ? "なし" : "あり")}");
                var writer = appender;
                ParallelSearchService.ByteSink? onSidecarByte = writer is null
                    ? null : (at, bytes) => writer.Append(at, bytes);
                task = ParallelSearchService.SearchAsync(
                    source, session.Document.BomLength, session.Document.Encoding, options,
                    state.SearchShardCount, appendBatch,
                    liveCounters: liveCounters, ct: ct, invert: invert, onSidecarByte: onSidecarByte);
            }

            // 検索中のヒット数と進み具合を 300ms ごとに出す。
            Task runningTask = (Task?)scanTask ?? task!;
            // Each round waits at most 300 ms. The delay is not tied to the token, and the loop
            // stops when the search ends or is superseded.
            while (!runningTask.IsCompleted)
            {
                await Task.WhenAny(runningTask, Task.Delay(300, CancellationToken.None));
                if (runningTask.IsCompleted || !IsCurrent(mine)) break;
                state.LiveHitCount = liveCounters.Hits;
                SessionInterop.SetSearchProgress(session, liveCounters.Fraction);
            }

            if (scanTask is not null)
            {
                var hits = await scanTask;
                truncated = hits.Truncated;
                if (IsCurrent(mine))
                {
                    // The scan is cached with its options only for the current search;
                    // ScanForCurrentSearch checks this cache later.
                    state.LastScan = hits;
                    state.LastScanOptions = options;
                    if (hits.Offsets.Length > 0)
                        SessionInterop.AppendHits(session, hits.Offsets);
                }
            }
            else
            {
                var searchOutcome = await task!;
                truncated = searchOutcome.Truncated;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { failure = ex; }
        if (appender is not null)
        {
            // 検索が全区間を読み切り、追記も完走できていれば、そのファイルを完成形にする（P2）。
            // そうでなければ、構築を止めたところから続ける。
            // 書き上げたファイルを置けなければ（書けない・移せない）、作りかけとして続きへ回す。
            bool finished = false;
            // FinishAsync is tried only when the search was neither truncated nor cancelled, and
            // an I/O error from it leaves finished false.
            try { finished = !truncated && !mine.IsCancellationRequested && await appender.FinishAsync(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            await appender.DisposeAsync();
            if (finished && UwvzOf(partial!) is { } made)
                await Task.Run(() => SolneRel.Pro.Core.Skeleton.ExtraSections.AfterCreate(made, default(CancellationToken)));
            P2Log($"finish done={finished} truncated={truncated} cancelled={mine.IsCancellationRequested} current={IsCurrent(mine)}");
            if (finished) AdoptFinishedSidecar(session, partial!);
            else if (state.Closing) partial!.Discard();
            else ResumeIndexing(session, partial!);
            P2Log($"indexed={session.IsIndexed} mode={session.Mode} lines={session.Document.TotalLines}");
        }
        else if (partial is not null)
        {
            // 追記しなかった作りかけも、続きから作る（閉じるところなら捨てる）。
            if (state.Closing) partial.Discard();
            else ResumeIndexing(session, partial);
        }
        // Only the current search reports completion; for a superseded search, that is left to its
        // successor or to ForgetScan.
        if (IsCurrent(mine)) SessionInterop.CompleteSearch(session, truncated);
        if (separateReader is not null) await separateReader.DisposeAsync();
        // A failure other than cancellation is rethrown with its original stack, but only after
        // sidecar handling and reader disposal.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
