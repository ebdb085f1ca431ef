/*
 * Opens documents on a Pro path. Sidecar paths (.uwvz/.uwvidx) are mapped back to their source
 * file. A converted standalone sidecar is preferred while its recorded source still matches;
 * otherwise the source is opened and any existing sidecar index and compressed search source are
 * attached to it. Extra per-session state lives in a weak table keyed by the session; it is filled
 * on open and read by indexing and search. Indexing then picks one of three routes: an in-memory
 * index, a background transcoded sidecar, or a cancellable sidecar build whose progress is kept in
 * a PartialSidecar that search can later take over. Shard counts come from measured read speed,
 * taken from the file head on open or from the sidecar build rate.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SolneRel.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Pro.Core.Skeleton;

namespace SolneRel.Pro.Core;

/// <summary>
/// 通常版が持たない機能（サイドカー・並列検索）を Pro 版に足す層。
/// セッション全体に効くので、先頭の <see cref="ProDocuments.ProEnabled"/>
/// が偽ならここを通らなかったのと同じ処理を走らせる。
/// </summary>
public static partial class ProDocuments
{
    /// <summary>読み速度がこれ未満なら低速ストレージとみなし、検索を分割しない。</summary>
    public const double SlowStorageBytesPerSec = 2e8;
    /// <summary>
    /// ProbeReadSpeed times at most this many bytes (16 MiB) from the head of the file.
    /// </summary>
    private const long ProbeBytes = 16L * 1024 * 1024;
    private const int AssumedRatio = 6;

    /// <summary>
    /// IndexAsync calls this before anything else, and a false result sends it straight to the core
    /// in-memory index build.
    /// </summary>
    public static Func<bool> ProEnabled { get; set; } = () => true;

    /// <summary>
    /// サイドカーを作るかの線引き。小さいファイルは作るのに数秒で、
    /// サイドカーを作るより毎回読むほうが早い。
    /// </summary>
    public static long MinSidecarBytes = 64L * 1024 * 1024;

    /// <summary>生のファイルを読む経路。検索速度の実測用。本番は出荷時に固定する。</summary>
    public static RawSearchIo RawSearchMode = RawSearchIo.FileStream;

    /// <summary>検索の分割数の上限。<see cref="SetMaxThreads"/> で決める。</summary>
    public static int SearchShardCount { get; private set; } = 8;

    /// <summary>
    /// セッションごとの付属状態。コア側のセッションには生やしていないので、
    /// ProEnabled が偽のときはここへ来ず、通常版の挙動はそのまま。
    /// </summary>
    private static readonly ConditionalWeakTable<DocumentSession, ProSessionState> States = new();

    /// <summary>サイドカー生成割合がこれ未満なら、中断→追記→完走の方が中断なし完走より速い。出荷値。</summary>
    public static double FinishIndexFraction = 0.25;
    /// <summary>これ以下の大きさなら、作りかけのサイドカーを作りきってから検索する。</summary>
    public static long FinishIndexMaxBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>低速ストレージなら分割しない。</summary>
    public static int PickShardCount(double bytesPerSecond)
        => bytesPerSecond < SlowStorageBytesPerSec ? 1 : SearchShardCount;

    /// <summary>ファイルの先頭を読んで読み速度（バイト/秒）を測る。測れない時は最大値。</summary>
    public static double ProbeReadSpeed(string path)
    {
        // The handle is opened with ReadWrite and Delete sharing, so the probe can run while other
        // handles write to or delete the file.
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan);
            long toRead = Math.Min(RandomAccess.GetLength(handle), ProbeBytes);
            // Less than 1 MiB to read counts as unmeasurable fast storage: a 500 KB file returns
            // double.MaxValue, so PickShardCount keeps the full SearchShardCount.
            if (toRead < 1024 * 1024) return double.MaxValue;

            var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                var timer = Stopwatch.StartNew();
                long read = 0;
                while (read < toRead)
                {
                    // These are positional reads at offset read, each capped at the rented buffer
                    // length or the bytes still wanted. A zero-byte read (end of file) stops the
                    // loop early.
                    int n = RandomAccess.Read(handle, buffer.AsSpan(0, (int)Math.Min(buffer.Length, toRead - read)), read);
                    if (n <= 0) break;
                    read += n;
                }
                double seconds = timer.Elapsed.TotalSeconds;
                // Example: 16 MiB (16,777,216 bytes) read in 0.05 s gives 335,544,320 B/s, which
                // is above the 2e8 threshold, so PickShardCount splits the search.
                return seconds <= 0 ? double.MaxValue : read / seconds;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file counts as fast storage, so a failed measurement never
            // lowers the shard count.
            return double.MaxValue;
        }
    }

    /// <summary>検索と展開に使うスレッド数を決める。環境変数 UVP_MAX_THREADS があればそちらを使う。</summary>
    public static int SetMaxThreads(int configured, Action<string>? warn = null)
    {
        // The environment value and the configured value both go to ThreadBudget.Resolve. The
        // result also becomes the decoder thread count, so search shards and decompression share
        // one budget.
        SearchShardCount = ThreadBudget.Resolve(Environment.GetEnvironmentVariable("UVP_MAX_THREADS"), configured, warn);
        CompressedFormats.DecodeThreads = SearchShardCount;
        return SearchShardCount;
    }

    /// <summary>
    /// A .uwvz path gets the sidecar-specific check; any other path gets the plain-file check.
    /// </summary>
    public static bool IsUtf32(string path)
        => path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)
            ? Utf32Guard.UwvzIsUtf32(path)
            : Utf32Guard.FileIsUtf32(path);

    /// <summary>
    /// GetOrCreateValue creates a fresh ProSessionState the first time a session is seen. The entry
    /// lasts only as long as the session object, or until CleanupAsync removes it.
    /// </summary>
    public static ProSessionState GetState(DocumentSession session) => States.GetOrCreateValue(session);

    /// <summary>ファイルを開く。UTF-32 は通常経路に任せて null を返す。</summary>
    public static DocumentSession? Open(string path)
    {
        if (IsUtf32(path)) return null;

        try
        {
            // サイドカー（.uwvz/.uwvidx）を開いたら、本体のパスに読み替える。
            string? sourcePath = null;
            // Stripping the suffix maps "a.log.uwvz" or "a.log.uwvidx" to "a.log", so sidecars are
            // expected to sit beside the source with the extension appended.
            if (path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
                sourcePath = path[..^".uwvz".Length];
            else if (path.EndsWith(".uwvidx", StringComparison.OrdinalIgnoreCase))
                sourcePath = path[..^".uwvidx".Length];

            if (sourcePath is null)
            {
                // 通常のファイルを開く。前回作った本体変換済みの別ファイルがあれば、
                // そっちに差し替えて開く（毎回の変換をやめる）。
                var converted = ConvertedFor(path);
                // A matching converted sidecar takes priority over the source file, so a file that
                // needs transcoding is not converted again on every open.
                return converted is not null ? OpenStandalone(converted, path) : OpenSource(path);
            }

            // 本体があって、サイドカーが変換先でなければ本体を開く。
            if (File.Exists(sourcePath) && !IsConverted(path, sourcePath))
                return OpenSource(sourcePath);

            // This is reached when the source file is missing or the sidecar is its conversion. If
            // the conversion no longer matches a source that still exists, a plain source is
            // reopened directly; a stale conversion of any other kind opens nothing.
            if (StaleConversion(path) is var stale && stale is not null)
                return stale.Value.TranscodedSource ? OpenSource(stale.Value.FilePath) : null;

            // This is the last resort. An .uwvidx path can also end up here, and then it is its
            // .uwvz sibling that gets opened.
            var uwvzPath = SidecarFiles.CompressedCachePathFor(sourcePath);
            return File.Exists(uwvzPath) ? OpenStandalone(uwvzPath, sourcePath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // 開けないファイルは「開けない」として返す。
            return null;
        }
    }

    /// <summary><paramref name="path"/> の変換済みサイドカーがあり、本体と合っていればそのパスを返す。</summary>
    public static string? ConvertedFor(string path)
    {
        var uwvzPath = SidecarFiles.CompressedCachePathFor(path);
        SidecarSource? primary;
        // Returns null unless the .uwvz exists, has readable metadata with a primary source, and
        // that source can stand alone (any non-plain kind, or a plain one that was transcoded).
        if (!File.Exists(uwvzPath) || (primary = SidecarMetadata.Read(uwvzPath)?.PrimarySource) is null || !StandsAlone(primary))
            return null;
        // 変換を抱えていても、本体が変わっていれば古い。
        return primary.Matches(SidecarSource.FromFile(primary.Kind, path, default)) ? uwvzPath : null;
    }

    /// <summary>開こうとしているファイルが、抱えている変換の元として古いなら、元を返す。</summary>
    public static (string FilePath, bool TranscodedSource)? StaleConversion(string uwvzPath)
    {
        // Only a .uwvz with exactly one recorded source, whose original file still exists, is
        // examined.
        if (!uwvzPath.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
            return null;
        var original = uwvzPath[..^".uwvz".Length];
        if (!File.Exists(original) || SidecarMetadata.Read(uwvzPath) is not { Sources.Count: 1 } metadata)
            return null;
        var primary = metadata.PrimarySource;
        if (!StandsAlone(primary) || primary.Kind == "zipEntry")
            return null;                              // アーカイブの中身は、取り出して使うファイルではない
        // Returns null while the recorded source still matches the file on disk. Otherwise it
        // returns the original path, flagged true only for the plain kind.
        return primary.Matches(SidecarSource.FromFile(primary.Kind, original, default))
            ? null
            : (original, primary.Kind == "plain");     // プレーンなら本体は元から使える
    }

    /// <summary>これを単独で開けるか。プレーンは変換済みの時だけ。</summary>
    private static bool StandsAlone(SidecarSource source) => source.Kind != "plain" || source.Transcoded;

    /// <summary>開こうとしているファイルが、抱えている本体の変換先かどうか。</summary>
    private static bool IsConverted(string uwvzPath, string sourcePath)
    {
        var metadata = SidecarMetadata.Read(uwvzPath);
        // Without metadata the source itself is probed, and a compressed source makes the .uwvz
        // count as its conversion. With metadata, the .uwvz is a conversion when its primary
        // source can stand alone.
        return metadata is null ? CompressedInput.Probe(sourcePath).Kind != CompressedKind.None
            : metadata.PrimarySource is { } primary && StandsAlone(primary);
    }

    private static DocumentSession OpenSource(string path)
    {
        // The raw source always opens first; each sidecar part is then attached only if it loads.
        var session = DocumentSession.Open(path);
        var state = GetState(session);
        state.SourcePath = path;
        var uwvzPath = SidecarFiles.CompressedCachePathFor(path);

        // サイドカーがあれば索引と検索の読み先をそっちにする。
        // サイドカーが無い・読めないなら生の本体を使う。
        var persisted = PersistedLineIndex.TryLoad(uwvzPath, path);
        if (persisted is not null) SessionInterop.TryInjectIndex(session, persisted);
        var byteSource = CompressedByteSource.TryOpen(uwvzPath, path);
        if (byteSource is not null)
        {
            state.SearchSource = byteSource;
            // The source key (size and mtime) is saved so that ScanSource can later tell whether
            // the sidecar still matches the source.
            state.SearchSourceKey = SidecarFiles.SourceKey(path);
        }
        // サイドカーがあってどちらかが読めないもの、または .uwvidx だけ残っているものは「作りかけ」。
        state.HasStaleSidecars = File.Exists(uwvzPath) && (persisted is null || byteSource is null)
                              || !File.Exists(uwvzPath) && File.Exists(SidecarFiles.IndexPathFor(path));

        // 読み速度は、検索で読む側（サイドカーがあればそっち）で測る。
        state.SearchShardCount = PickShardCount(ProbeReadSpeed(byteSource is not null ? uwvzPath : path));
        // HasStaleSidecars is set, for example, when the .uwvz exists but its index failed to
        // load, or when only the .uwvidx is present.
        return session;
    }

    private static DocumentSession? OpenStandalone(string uwvzPath, string sourcePath)
    {
        // A null source path is passed, so this path never consults the source file.
        var source = CompressedByteSource.TryOpen(uwvzPath, null);
        if (source is null) return null;

        // Blocks the calling thread while the session is created, because Open is synchronous.
        // A session that cannot be created closes the source it was given.
        DocumentSession session;
        try { session = DocumentSession.CreateAsync(uwvzPath, source, default).GetAwaiter().GetResult(); }
        catch { source.DisposeAsync(); throw; }
        var state = GetState(session);
        state.IsStandalone = true;                  // 本体を探しに行かない印
        var persisted = PersistedLineIndex.TryLoad(uwvzPath, null);
        // The index is used only when its recorded length equals the sidecar stream length; for
        // example, an index saved for 4,000,000 bytes is ignored on a 3,999,000-byte stream.
        if (persisted is not null && persisted.FileLength == source.Length)
            SessionInterop.TryInjectIndex(session, persisted);

        // Speed is measured on the .uwvz, because that file is what search reads here.
        state.SearchShardCount = PickShardCount(ProbeReadSpeed(uwvzPath));
        return session;
    }

    /// <summary>
    /// .uwvz だけを開く（本体を探さず、何も書かず、読み速度も測らない）。開けなければ null。
    /// Used by tools that only read (uvg mcp).
    /// </summary>
    public static DocumentSession? OpenUwvzOnly(string uwvzPath)
    {
        // This follows the same steps as OpenStandalone, except that it skips the speed probe and
        // the index length check.
        if (IsUtf32(uwvzPath)) return null;
        try
        {
            var source = CompressedByteSource.TryOpen(uwvzPath, null);
            if (source is null) return null;
            DocumentSession session;
            try { session = DocumentSession.CreateAsync(uwvzPath, source, default).GetAwaiter().GetResult(); }
            catch { source.DisposeAsync(); throw; }
            GetState(session).IsStandalone = true;
            if (PersistedLineIndex.TryLoad(uwvzPath, null) is { } persisted)
                SessionInterop.TryInjectIndex(session, persisted);
            return session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>索引づくりを始める。</summary>
    public static Task StartIndexingAsync(DocumentSession session)
    {
        var task = IndexAsync(session);
        // BuildTask is stored so that SearchAsync and CleanupAsync can wait on this build.
        GetState(session).BuildTask = task;
        return task;
    }

    private static async Task IndexAsync(DocumentSession session)
    {
        var state = GetState(session);
        if (session.IsIndexed) return;
        if (!ProEnabled()) { await session.BuildIndexAsync(); return; }
        if (state.RebuildDeclined) { await session.BuildIndexAsync(); return; }
        // Each early return uses the core in-memory build: the session is already indexed, Pro is
        // off, a rebuild was declined, or a standalone .uwvz has no source to build from.
        if (state.IsStandalone) { await session.BuildIndexAsync(); return; }

        // パスが無い/小さい/空きが無いならメモリ上で作る
        if (state.SourcePath is not { } source || !ShouldBuildSidecar(source)) { await session.BuildIndexAsync(); return; }

        // 文字コードの変換が要るファイルは、変換済みサイドカーを裏で作り、索引はメモリ上で作る。
        // 次回以降は変換済みサイドカーで開く（Open の優先順）。
        if (SidecarEncoding.FileNeedsTranscoding(source))
        {
            var convert = new CancellationTokenSource();
            state.ConvertCts = convert;
            // The conversion runs detached with its own token, which is kept in the state so
            // CleanupAsync can cancel and await it. Cancellation and I/O failures are swallowed.
            state.ConvertTask = Task.Run(async () =>
            {
                try { await InvestigationIo.CreateTranscodedSidecarAsync(source, convert.Token); }
                catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException) { }
            });

            await session.BuildIndexAsync();
            return;
        }

        state.BuildCts = new CancellationTokenSource();
        // SearchAsync can stop this build and keep appending to BuildPartial from the point the
        // build reached.
        state.BuildPartial = new PartialSidecar();      // どこまで作れたかを残す
        var ct = state.BuildCts.Token;
        // The context is captured before the first await, so completion work runs on the caller's
        // context, or inline when there is none.
        var syncCtx = System.Threading.SynchronizationContext.Current;

        void OnUi(Action a)
        {
            if (syncCtx is null) a();
            else syncCtx.Post(_ => a(), null);
        }

        SessionInterop.SetIndexing(session, true, 0);
        // Reports that arrive after cancellation are dropped, so they cannot set the indexing flag
        // again after it has been cleared.
        var progress = new Progress<double>(p =>
        {
            if (!ct.IsCancellationRequested) SessionInterop.SetIndexing(session, true, p);
        });
        try
        {
            var buildTimer = Stopwatch.StartNew();
            // 追加セクションは本体から並行して作り、サイドカーの書き出し後に付ける。
            var built = SidecarFiles.CompressedCachePathFor(source);
            // Extra sections are built from the source alongside the main build, and pending is
            // disposed in the finally whether the build succeeds or not.
            var pending = ExtraSections.StartFromSource(source, built, ct);
            try
            {
                // Example for the shard decision that follows: a 10 GB source built in 40 s gives
                // 2.5e8 B/s, which is above 2e8, so shards are kept. Math.Max guards against a
                // zero elapsed time.
                var result = await SidecarBuilder.BuildAsync(
                    source, session.Document.BomLength, session.Newline, session.Document.BlockLines,
                    progress: progress, ct: ct, partial: state.BuildPartial, encoding: session.Document.Encoding);
                // 作るのにかかった時間から読み速度を出して、分割数を決める（追加セクションの時間は含めない）。
                state.SearchShardCount = PickShardCount(result.SourceLength / Math.Max(0.001, buildTimer.Elapsed.TotalSeconds));
                // Runs off the calling thread, and only after the sidecar file has been written.
                await Task.Run(() => ExtraSections.AfterCreate(built, pending, ct), ct);
                OnUi(() =>
                {
                    var persisted = PersistedLineIndex.TryLoad(SidecarFiles.CompressedCachePathFor(source), source);
                    var injected = persisted is not null && SessionInterop.TryInjectIndex(session, persisted);

                    // サイドカーが揃ったので、スキャンはこっちに切り替える。
                    var newByteSource = CompressedByteSource.TryOpen(SidecarFiles.CompressedCachePathFor(source), source);
                    if (newByteSource is not null)
                    {
                        // The previous search source is released before the new one replaces it.
                        state.SearchSource?.DisposeAsync();
                        state.SearchSource = newByteSource;
                        state.SearchSourceKey = SidecarFiles.SourceKey(source);
                    }

                    // 進捗の解除は、索引を差し込んだあとに置く。
                    SessionInterop.SetIndexing(session, false, 1.0);
                    // The completion event is raised only when the loaded index was injected.
                    // Otherwise an in-memory build is started and not awaited.
                    if (injected)
                        SessionInterop.RaiseIndexCompleted(session);
                    else
                        _ = session.BuildIndexAsync();     // 索引が読めなければメモリ上で作る
                });
            }
            finally { pending?.Dispose(); }
        }
        catch (Exception e) when (e is OperationCanceledException || e is IOException or UnauthorizedAccessException && ct.IsCancellationRequested)
        {
            // A failure once the build was stopped counts as the stop, so a stopped build does not
            // fall back to a full in-memory build.
            OnUi(() => SessionInterop.SetIndexing(session, false, 0));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // サイドカーを作れなかった（書けない・置けない）。メモリ上で索引を作る。
            OnUi(() => SessionInterop.SetIndexing(session, false, 0));
            // This fallback build starts only after the cleared indexing flag has been posted to
            // the caller's context.
            await session.BuildIndexAsync();
        }
    }

    /// <summary>作りかけのサイドカーを、索引と検索の読み先として使う。
    /// 読み取りを開きっぱなしにしないので、次に本当に構築する時の書き込みは止まらない。</summary>
    public static bool TryUseStaleSidecars(DocumentSession session)
    {
        var state = GetState(session);
        // Returns false when no source path was recorded, which is the case for sessions opened by
        // OpenStandalone or OpenUwvzOnly.
        if (state.SourcePath is not { } source) return false;
        var made = SidecarFiles.CompressedCachePathFor(source);

        var persisted = PersistedLineIndex.TryLoad(made, null);
        var indexUsed = persisted is not null && SessionInterop.TryInjectIndex(session, persisted);

        var byteSource = CompressedByteSource.TryOpen(made, null);
        // The byte source is used only when its length equals the session source length; any other
        // length is disposed at once.
        if (byteSource is not null && byteSource.Length == session.Source.Length)
        {
            state.SearchSource?.DisposeAsync();
            state.SearchSource = byteSource;
            try { state.SearchSourceKey = SidecarFiles.SourceKey(source); }
            catch (IOException) { state.SearchSource = null; }
            if (state.SearchSource is null) byteSource.DisposeAsync();
        }
        else byteSource?.DisposeAsync();

        // Returns true when either the index or the search source was taken up.
        return indexUsed || state.SearchSource is not null;
    }
}
