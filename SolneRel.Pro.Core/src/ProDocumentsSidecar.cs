// ProDocuments のサイドカーまわり。構築・追記・採用。
using SolneRel.Core;
using SolneRel.Pro.Core.Skeleton;

namespace SolneRel.Pro.Core;

public static partial class ProDocuments
{
    /// <summary>
    /// Read once when the type loads, so changing the variable later has no effect.
    /// </summary>
    private static readonly bool LogP2 = Environment.GetEnvironmentVariable("UVP_LOG_P2") == "1";
    /// <summary>
    /// Writes only when UVP_LOG_P2 was "1" at type load, sending each message to standard error
    /// with a "[p2] " prefix.
    /// </summary>
    private static void P2Log(string message)
    {
        if (LogP2) Console.Error.WriteLine("[p2] " + message);
    }

    /// <summary>索引づくりを止める。サイドカー生成もセッション側の索引も止める。</summary>
    public static void CancelIndexing(DocumentSession session)
    {
        // Both are cancelled because either the sidecar build or the session's own in-memory index
        // build may be the one running.
        GetState(session).BuildCts?.Cancel();
        session.CancelIndex();
    }

    private static bool ShouldBuildSidecar(string source)
    {
        try
        {
            // Sidecars are skipped below MinSidecarBytes (64 MiB by default), and any I/O or
            // access error also means no sidecar.
            var length = LinkedFile.Info(source).Length;
            if (length < MinSidecarBytes) return false;
            // DriveInfo にはファイルのあるマウント（一番長く一致するルート）を渡す。
            var full = Path.GetFullPath(source);
            // Among the drive roots that prefix the full path, the longest wins. For
            // "/mnt/data/x.log" with roots "/" and "/mnt/data/", "/mnt/data/" is chosen. The
            // path's own root is the fallback.
            var root = DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName)
                .Where(r => full.StartsWith(r, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .MaxBy(r => r.Length) ?? Path.GetPathRoot(full);
            // For a 600 MiB file with a ratio of 6, more than 100 MiB plus 1 GiB must be free.
            if (root is null) return false;
            // サイドカーの見込みの大きさに 1GB の余裕を足した空きが要る。
            return new DriveInfo(root).AvailableFreeSpace > length / AssumedRatio + 1024L * 1024 * 1024;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>検索を始める。先に走っている検索は止め、その終わりを待ってから始める。</summary>
    public static Task StartSearchAsync(DocumentSession session, SearchOptions options, bool invert = false)
    {
        // With Pro disabled, the session's standard search runs and no Pro state is created for
        // it.
        if (!ProEnabled()) return session.StartSearchAsync(options, invert);
        var state = GetState(session);
        // The previous search task is passed in so the new search can wait for it before starting.
        var task = SearchAsync(session, state, options, invert, state.SearchTask);
        // Stored so that the next call waits for this search and CleanupAsync can await it.
        state.SearchTask = task;
        return task;
    }

    /// <summary>止まっているサイドカーの構築を続ける。止めた後ろからなので、作りたかった分が作り終わる。</summary>
    private static void ResumeIndexing(DocumentSession session, PartialSidecar partial)
    {
        var state = GetState(session);
        // A partial sidecar that cannot be resumed, or that has no source, is discarded instead of
        // left half-written.
        if (!partial.CanResume || partial.SourcePath is not { } source)
        {
            // 止めた時にはもう書き終わって置かれていたなら、それを使う。
            if (partial.TmpPath.Length == 0 && partial.NextBlock >= partial.BlockCount && partial.SourcePath is not null)
            {
                // An empty TmpPath with every block written means the sidecar was already complete
                // and placed when the build stopped.
                AdoptFinishedSidecar(session, partial);
                return;
            }
            // 書き始める前に止めたなら、最初から作る。
            if (partial.TmpPath.Length == 0 && partial.SourcePath is null && !state.Closing)
            {
                // Nothing was written yet, so a fresh build starts and records its own task and
                // token in the state.
                StartIndexingAsync(session);
                return;
            }
            partial.Discard();
            _ = session.BuildIndexAsync();      // 続けられないならメモリ上で索引を作る
            return;
        }
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        var syncCtx = System.Threading.SynchronizationContext.Current;
        void OnUi(Action a)
        {
            if (syncCtx is null) a();
            else syncCtx.Post(_ => a(), null);
        }

        // Set before the task starts, so a search or cleanup that arrives during the resume can
        // cancel it and read its progress.
        state.BuildCts = cts;
        state.BuildPartial = partial;
        SessionInterop.SetIndexing(session, true, partial.Fraction);
        P2Log($"resume indexing from A={partial.ScannedTo / 1e9:F2}GB");

        // The token is also passed to Task.Run, so if it is already cancelled the body never runs.
        state.BuildTask = Task.Run(async () =>
        {
            // A partial that cannot be reopened for appending is discarded, and the index is then
            // built in memory on the UI context.
            var appender = SidecarAppender.Resume(partial);
            if (appender is null)
            {
                partial.Discard();
                OnUi(() => { SessionInterop.SetIndexing(session, false, 0); _ = session.BuildIndexAsync(); });
                return;
            }
            bool finished = false;
            try
            {
                // 4MB ずつ読んで追記する
                var buffer = new byte[4 * 1024 * 1024];
                // Buffer size 0 turns off FileStream's own buffering, because reads already come
                // in 4 MiB chunks.
                await using var fs = new FileStream(source!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.SequentialScan);
                var at = appender.NextOffset;
                // Each read starts at the appender's next offset, so bytes already appended by the
                // search are not written again.
                while (at < partial.SourceLength)
                {
                    token.ThrowIfCancellationRequested();
                    fs.Position = at;
                    var n = await fs.ReadAsync(buffer, token);
                    // A file shorter than the recorded SourceLength ends the loop early, and
                    // FinishAsync then decides whether the sidecar is complete.
                    if (n <= 0) break;
                    appender.Append(at, buffer.AsSpan(0, n));
                    at += n;
                    // The fraction is copied before posting so that the UI receives the value as
                    // of this chunk.
                    var p = partial.Fraction;
                    OnUi(() =>
                    {
                        if (!token.IsCancellationRequested) SessionInterop.SetIndexing(session, true, p);
                    });
                }
                finished = await appender.FinishAsync();
                // Extra sections are added only to a sidecar that FinishAsync reported as
                // finished.
                if (finished && UwvzOf(partial) is { } packed)
                    ExtraSections.AfterCreate(packed, token);
            }
            catch (Exception e) when (e is OperationCanceledException || token.IsCancellationRequested) { }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { partial.Discard(); }
            finally { await appender.DisposeAsync(); }

            // Runs after the appender is disposed. After cancellation nothing is done here,
            // leaving the next step to whoever cancelled.
            OnUi(() =>
            {
                if (finished) AdoptFinishedSidecar(session, partial);
                else
                {
                    // 止められたのでなければ、進捗表示を下ろしてメモリ上で索引を作る
                    if (!token.IsCancellationRequested)
                    {
                        SessionInterop.SetIndexing(session, false, 0);
                        _ = session.BuildIndexAsync();
                    }
                }
            });
        }, token);
    }

    /// <summary>作りかけが書いているサイドカーのパス。</summary>
    private static string? UwvzOf(PartialSidecar partial)
        => partial.UwvzPath.Length > 0 ? partial.UwvzPath : partial.SourcePath is { } s ? SidecarFiles.CompressedCachePathFor(s) : null;

    /// <summary>完成したサイドカーを、最初から完走したサイドカーと同じ形でこの表示に差し替える。</summary>
    private static void AdoptFinishedSidecar(DocumentSession session, PartialSidecar partial)
    {
        var state = GetState(session);
        // Without a source path, nothing is adopted and the indexing display is left as it is.
        if (partial.SourcePath is not { } source) return;
        // An empty UwvzPath means the partial sidecar did not record its path, so the default
        // sidecar path is used instead.
        var made = partial.UwvzPath.Length > 0 ? partial.UwvzPath : SidecarFiles.CompressedCachePathFor(source);
        // Loaded against the source path, so an index that no longer matches the current file is
        // rejected and the in-memory build below takes over.
        var persisted = PersistedLineIndex.TryLoad(made, source);
        var injected = persisted is not null && SessionInterop.TryInjectIndex(session, persisted);
        P2Log($"adopt persisted={(persisted is null ? "読めない" : "OK")} injected={injected}");
        var byteSource = CompressedByteSource.TryOpen(made, source);
        if (byteSource is not null)
        {
            state.SearchSource?.DisposeAsync();
            state.SearchSource = byteSource;
            state.SearchSourceKey = SidecarFiles.SourceKey(source);
        }
        // The indexing flag is cleared before the completion event is raised, in the same order as
        // a build that ran to the end.
        SessionInterop.SetIndexing(session, false, 1.0);
        if (injected) SessionInterop.RaiseIndexCompleted(session);
        else _ = session.BuildIndexAsync();
    }
}
