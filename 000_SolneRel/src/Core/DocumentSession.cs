/*
 * One open document: its byte source, its lines (LineDocument), and what the viewer does with it:
 * build the line index, search (hits are the start offsets of matching lines, ascending), keep
 * bookmarks, follow a growing file (tail), and tell the views through events. Events are raised
 * on the thread that was current when the work started (the UI thread in the program), through
 * its SynchronizationContext when there is one.
 *
 * The Pro layer and the editor drive the same state through the internal members at the end
 * (SessionInterop / ComposedSessionInterop), so every caller sees one session.
 */
using System.Text;

namespace SolneRel.Core;

public partial class DocumentSession : IAsyncDisposable
{
    /// <summary>Bytes looked at to detect the encoding and newline.</summary>
    public const int DetectBytes = 256 * 1024;
    /// <summary>The standard search stops after this many hit lines and reports it as truncated.</summary>
    public const int MaxSearchHits = 5_000_000;

    private readonly object _gate = new();
    private readonly DetectedEncoding _detected;
    private readonly NewlineStyle _detectedNewline;
    private CancellationTokenSource? _indexCts;
    private CancellationTokenSource? _searchCts;
    private readonly List<long> _hits = new();
    private readonly SortedSet<long> _bookmarks = new();
    private Timer? _tailTimer;
    private SynchronizationContext? _tailContext;
    private TextDecoding _decoding = TextDecoding.Auto;

    private DocumentSession(string displayName, IByteSource source, DetectedEncoding detected, NewlineStyle newline)
    {
        DisplayName = displayName;
        Source = source;
        _detected = detected;
        _detectedNewline = newline;
        Document = new LineDocument(source, detected.Encoding, detected.BomLength, LineSeparator.For(newline, detected.Encoding));
    }

    /// <summary>Opens a file on disk (not yet indexed). Throws IOException, UnauthorizedAccessException or InvalidDataException.</summary>
    public static DocumentSession Open(string path)
    {
        var source = new LiveFileByteSource(path);
        try
        {
            return Create(path, source);
        }
        catch
        {
            source.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    /// <summary>A session over any byte source (a decompressed .uwvz, the editor's composed bytes).</summary>
    public static Task<DocumentSession> CreateAsync(string displayName, IByteSource source, CancellationToken ct)
        => Task.Run(() => Create(displayName, source), ct);

    private static DocumentSession Create(string displayName, IByteSource source)
    {
        var head = new byte[(int)Math.Min(DetectBytes, source.Length)];
        int n = EncodingDetector.ReadFully(source, 0, head);
        var detected = EncodingDetector.Detect(head.AsSpan(0, n), n >= source.Length);
        var newline = EncodingDetector.DetectNewline(head.AsSpan(detected.BomLength, n - detected.BomLength), detected.Encoding);
        return new DocumentSession(displayName, source, detected, newline);
    }

    /// <summary>The path or name the session was opened with.</summary>
    public string DisplayName { get; }

    /// <summary>The bytes shown.</summary>
    public IByteSource Source { get; }

    /// <summary>The document's lines.</summary>
    public LineDocument Document { get; }

    /// <summary>The line separator in use.</summary>
    public LineSeparator Newline => Document.Separator;

    /// <summary>The line break style in use (what an edit inserts).</summary>
    public NewlineStyle NewlineStyle => Document.Separator.Style;

    /// <summary>What was detected at open (before any decoding chosen by the user).</summary>
    public DetectedEncoding Detected => _detected;

    /// <summary>The source as it is, or the editor's composed view.</summary>
    public ViewMode Mode { get; set; }

    // ---- line index ----

    /// <summary>True when the line index is complete (built here or handed in).</summary>
    public bool IsIndexed => Document.IsIndexed;

    /// <summary>True while an index is being made (here or by the Pro layer's sidecar build).</summary>
    public bool IsIndexing { get; private set; }

    /// <summary>Progress of the index being made, 0..1.</summary>
    public double IndexProgress { get; private set; }

    /// <summary>Index progress changed, or the index was completed or replaced.</summary>
    public event EventHandler? IndexProgressChanged;

    /// <summary>Builds the line index in memory by scanning the source, reporting progress.</summary>
    public async Task BuildIndexAsync()
    {
        if (IsIndexed) return;
        _indexCts?.Cancel();
        var cts = _indexCts = new CancellationTokenSource();
        var ctx = SynchronizationContext.Current;
        SetIndexing(true, Document.IndexedFraction);
        long lastTick = 0;
        var progress = new InlineProgress(p =>
        {
            // Reported about every 1% so the UI is not flooded.
            long tick = (long)(p * 100);
            if (tick == Interlocked.Exchange(ref lastTick, tick)) return;
            Post(ctx, () => { if (!cts.IsCancellationRequested) SetIndexing(true, p); });
        });
        try
        {
            await Task.Run(() => Document.BuildIndex(progress, cts.Token), cts.Token);
            Post(ctx, () => SetIndexing(false, 1.0));
        }
        catch (OperationCanceledException)
        {
            Post(ctx, () => SetIndexing(false, Document.IndexedFraction));
        }
    }

    /// <summary>Stops <see cref="BuildIndexAsync"/>; what was indexed so far stays usable.</summary>
    public void CancelIndex() => _indexCts?.Cancel();

    // ---- decoding ----

    /// <summary>The decoding in use: Auto (as detected) or one chosen by the user. Setting it re-indexes.</summary>
    public TextDecoding Decoding
    {
        get => _decoding;
        set
        {
            if (value == _decoding) return;
            _decoding = value;
            var encoding = EncodingDetector.EncodingOf(value) ?? _detected.Encoding;
            CancelIndex();
            Document.Redecode(encoding, LineSeparator.For(_detectedNewline, encoding));
            IndexProgressChanged?.Invoke(this, EventArgs.Empty);
            // Line breaks in other bytes (8-bit ↔ UTF-16) need the index made again.
            if (!IsIndexed) _ = BuildIndexAsync();
        }
    }

    // ---- search ----

    /// <summary>The running or last search.</summary>
    public SearchOptions? ActiveSearch { get; private set; }

    /// <summary>Start offsets of the lines that matched, ascending.</summary>
    public IReadOnlyList<long> SearchHits => _hits;

    /// <summary>Search progress, 0..1.</summary>
    public double SearchProgress { get; private set; }

    public bool IsSearching { get; private set; }

    /// <summary>The search stopped at its hit limit.</summary>
    public bool SearchTruncated { get; private set; }

    /// <summary>Hits arrived, progress moved, or the search ended or was cleared.</summary>
    public event EventHandler? SearchUpdated;

    /// <summary>
    /// The standard search: every line matching <paramref name="options"/> (with
    /// <paramref name="invert"/>, every line that does not), one thread, streamed in batches.
    /// </summary>
    public async Task StartSearchAsync(SearchOptions options, bool invert = false)
    {
        _searchCts?.Cancel();
        var regex = SearchService.BuildRegex(options);
        var cts = _searchCts = new CancellationTokenSource();
        var ct = cts.Token;
        var ctx = SynchronizationContext.Current;
        if (!TryBeginSearch(options)) return;
        bool truncated = false;
        try
        {
            await Task.Run(() =>
            {
                var batch = new List<long>();
                long count = 0, length = Document.TotalLength, lastReport = 0;
                foreach (var (offset, text) in Document.EnumerateLines(Document.BomLength, length, ct))
                {
                    if (regex.IsMatch(text) == invert) continue;
                    batch.Add(offset);
                    if (++count >= MaxSearchHits) { truncated = true; break; }
                    if (batch.Count >= 4096 || offset - lastReport > 64L * 1024 * 1024)
                    {
                        var ready = batch.ToArray(); batch.Clear(); lastReport = offset;
                        double p = length > 0 ? (double)offset / length : 1;
                        Post(ctx, () => { if (ReferenceEquals(_searchCts, cts)) { AppendHits(ready); SetSearchProgress(p); } });
                    }
                }
                var last = batch.ToArray();
                Post(ctx, () => { if (ReferenceEquals(_searchCts, cts)) AppendHits(last); });
            }, ct);
        }
        catch (OperationCanceledException) { }
        Post(ctx, () => { if (ReferenceEquals(_searchCts, cts)) CompleteSearch(truncated); });
    }

    /// <summary>Stops the search and drops its hits.</summary>
    public void ClearSearch()
    {
        _searchCts?.Cancel();
        _searchCts = null;
        lock (_gate) _hits.Clear();
        ActiveSearch = null;
        IsSearching = false;
        SearchTruncated = false;
        SearchProgress = 0;
        SearchUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Index of the hit at or before <paramref name="offset"/> (-1 when none is).</summary>
    public int HitIndexOfOffset(long offset)
    {
        lock (_gate)
        {
            int i = _hits.BinarySearch(offset);
            return i >= 0 ? i : ~i - 1;
        }
    }

    /// <summary>The first hit after <paramref name="from"/>, or null.</summary>
    public long? NextHit(long from)
    {
        lock (_gate)
        {
            int i = _hits.BinarySearch(from);
            i = i >= 0 ? i + 1 : ~i;
            return i < _hits.Count ? _hits[i] : null;
        }
    }

    /// <summary>The last hit before <paramref name="from"/>, or null.</summary>
    public long? PrevHit(long from)
    {
        lock (_gate)
        {
            int i = _hits.BinarySearch(from);
            i = i >= 0 ? i - 1 : ~i - 1;
            return i >= 0 ? _hits[i] : null;
        }
    }

    // ---- bookmarks ----

    /// <summary>Bookmarked line starts, ascending.</summary>
    public IReadOnlyCollection<long> Bookmarks => _bookmarks;

    public event EventHandler? BookmarksChanged;

    /// <summary>Sets or clears the bookmark on the line holding <paramref name="offset"/>.</summary>
    public void ToggleBookmark(long offset)
    {
        long start = Document.LineStartOffset(Document.LineIndexOfOffset(offset));
        if (!_bookmarks.Remove(start)) _bookmarks.Add(start);
        BookmarksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The first bookmark after <paramref name="from"/>, or null.</summary>
    public long? NextBookmark(long from)
    {
        foreach (var b in _bookmarks.GetViewBetween(from, long.MaxValue))
            if (b > from) return b;
        return null;
    }

    /// <summary>The last bookmark before <paramref name="from"/>, or null.</summary>
    public long? PrevBookmark(long from)
    {
        foreach (var b in _bookmarks.GetViewBetween(long.MinValue, from).Reverse())
            if (b < from) return b;
        return null;
    }

    // ---- tail and changes on disk ----

    /// <summary>True when the source is a file that can grow.</summary>
    public bool SupportsTail => Source is LiveFileByteSource;

    public bool IsTailing => _tailTimer is not null;

    /// <summary>The file grew while tailing; the document already holds the new lines.</summary>
    public event EventHandler? TailGrew;

    /// <summary>How the file changed on disk since it was opened (checked while tailing and by <see cref="CheckExternalChange"/>).</summary>
    public FileChange ExternalChange { get; private set; }

    /// <summary>Polls the file every <paramref name="intervalMs"/> ms and shows what was appended.</summary>
    public void StartTail(int intervalMs)
    {
        if (Source is not LiveFileByteSource || _tailTimer is not null) return;
        _tailContext = SynchronizationContext.Current;
        _tailTimer = new Timer(_ => TailTick(), null, intervalMs, intervalMs);
    }

    public void StopTail()
    {
        _tailTimer?.Dispose();
        _tailTimer = null;
    }

    /// <summary>Re-checks the file on disk and updates <see cref="ExternalChange"/>.</summary>
    public FileChange CheckExternalChange()
    {
        if (Source is LiveFileByteSource live) ExternalChange = live.CheckChange();
        return ExternalChange;
    }

    private int _tailBusy;
    private void TailTick()
    {
        if (Interlocked.Exchange(ref _tailBusy, 1) == 1) return;
        try
        {
            if (Source is LiveFileByteSource live && live.Refresh())
            {
                Document.OnSourceExtended();
                ExternalChange = live.CheckChange();
                Post(_tailContext, () => TailGrew?.Invoke(this, EventArgs.Empty));
            }
        }
        catch (IOException) { }
        finally { Volatile.Write(ref _tailBusy, 0); }
    }

    public async ValueTask DisposeAsync()
    {
        StopTail();
        _indexCts?.Cancel();
        _searchCts?.Cancel();
        await Source.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    // ---- state the Pro layer and the editor drive (SessionInterop, ComposedSessionInterop) ----

    /// <summary>Uses a persisted checkpoint index; false when it does not fit this document.</summary>
    internal bool TryInjectCheckpoints(Func<int, long> checkpoint, int count, int blockLines, long totalLines, long fileLength)
    {
        // A running in-memory build stops first (it would scan on under the new index); it goes on when the index does not fit.
        var running = _indexCts is { IsCancellationRequested: false } cts ? cts : null;
        running?.Cancel();
        if (Document.TryInjectCheckpoints(checkpoint, count, blockLines, totalLines, fileLength)) return true;
        if (running is not null) _ = BuildIndexAsync();
        return false;
    }

    /// <summary>Uses an outside line index (the editor's composed view) with its newline style.</summary>
    internal void UseLineIndex(ILineIndex index, NewlineStyle newline)
    {
        _indexCts?.Cancel();
        Document.Redecode(Document.Encoding, LineSeparator.For(newline, Document.Encoding));
        Document.UseIndex(index);
    }

    internal void SetIndexing(bool active, double fraction)
    {
        IsIndexing = active;
        IndexProgress = fraction;
        IndexProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void RaiseIndexCompleted() => IndexProgressChanged?.Invoke(this, EventArgs.Empty);

    internal bool TryBeginSearch(SearchOptions options)
    {
        lock (_gate) _hits.Clear();
        ActiveSearch = options;
        IsSearching = true;
        SearchTruncated = false;
        SearchProgress = 0;
        SearchUpdated?.Invoke(this, EventArgs.Empty);
        return true;
    }

    internal void AppendHits(IReadOnlyList<long> hits)
    {
        if (hits.Count == 0) return;
        lock (_gate) _hits.AddRange(hits);
        SearchUpdated?.Invoke(this, EventArgs.Empty);
    }

    internal void SetSearchProgress(double fraction)
    {
        SearchProgress = fraction;
        SearchUpdated?.Invoke(this, EventArgs.Empty);
    }

    internal void CompleteSearch(bool truncated)
    {
        IsSearching = false;
        SearchTruncated = truncated;
        SearchProgress = 1;
        SearchUpdated?.Invoke(this, EventArgs.Empty);
    }

    private static void Post(SynchronizationContext? ctx, Action a)
    {
        if (ctx is null) a();
        else ctx.Post(_ => a(), null);
    }

    /// <summary>An IProgress that runs its handler on the reporting thread (the handler posts on its own).</summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
