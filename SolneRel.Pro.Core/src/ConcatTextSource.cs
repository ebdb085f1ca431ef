using System.Buffers;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using SolneRel.Core;
using SolneRel.Core.Cli;
using SolneRel.Core.Documents;
using SolneRel.Pro.Core.Documents;

namespace SolneRel.Pro.Core;

/// <summary>
/// Read the files one after another as if they were a single file.
///
/// Decompression and the UTF-8 conversion of the codepages run ahead: as many files past the
/// one being read as there are workers (`ahead` of them) are started at once.
///
/// How many bytes the files other than the head may read ahead of their own turn is capped by a
/// shared budget; the head file has a small room of its own.
///
/// A line feed is inserted between two files when the first does not end with one.
/// </summary>
public sealed class ConcatTextSource : ISequentialTextSource
{
    /// <summary>
    /// Pieces are read strictly in list order; _index walks them once and never goes back.
    /// </summary>
    private readonly List<MergedPiece> _pieces;
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// How many chunks the head file may have waiting for the reader.
    /// </summary>
    private const int HeadChunks = 8;
    private readonly List<SidecarSource> _sources = [];
    /// <summary>
    /// Slot i holds the prefetch for piece i from the moment it is started until CloseCurrent
    /// clears it, so DisposeAsync only sees files not yet closed.
    /// </summary>
    private readonly Prefetch?[] _prefetch;
    /// <summary>
    /// Workers beyond the first one; with one thread this is 0 and only the file being read is
    /// decoded.
    /// </summary>
    private readonly int _ahead;
    /// <summary>
    /// The decoding threads that are handed to each file.
    /// </summary>
    private readonly int _decodeThreads;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Counts chunks, not bytes: each permit stands for one ChunkSize block held by a non-head
    /// file.
    /// </summary>
    private readonly SemaphoreSlim _budget;
    /// <summary>The file currently being read.</summary>
    private Prefetch? _current;
    /// <summary>Where the rest of the current block starts; <c>_chunk.Buffer</c> is null when nothing is left.</summary>
    private Chunk _chunk;
    /// <summary>
    /// Offset inside _chunk of the next byte to copy; only meaningful while _chunk.Buffer is set.
    /// </summary>
    private int _chunkAt;
    private readonly CommandProgress _progress;
    private int _started;
    /// <summary>
    /// An eighth of the memory the GC may use, held between 64 MiB and 1 GiB; with 4 GiB available
    /// this gives 512 MiB, which is 512 chunks.
    /// </summary>
    private static long DefaultBudget() =>
        Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 8, 64L << 20, 1L << 30);
    private long _finishedSize;
    /// <summary>
    /// Bytes handed out by ReadBlock including inserted separators; VerifyComplete compares it with
    /// what the caller wrote.
    /// </summary>
    private long _emitted;
    /// <summary>
    /// _currentStart and _currentFirstLine record _emitted and _lines when a file opens, so each
    /// source gets its offset and first line in the merged stream.
    /// </summary>
    private long _currentStart;
    private long _currentRead;
    private long _lines;
    private long _currentFirstLine;
    private int _index = -1;
    /// <summary>
    /// Last byte handed out, checked when a file closes to decide whether a separator is needed.
    /// </summary>
    private byte _lastByte;
    private bool _pendingSeparator;
    private bool _done;
    private const byte Lf = 0x0A;
    /// <summary>
    /// Only the compressed kinds map to a CompressedKind; office, zip entries and plain files count
    /// as None when choosing decoder threads.
    /// </summary>
    private static SolneRel.Core.CompressedKind KindOf(MergedPiece piece) =>
        piece.Kind is "gz" or "xz" or "br" or "bz2" or "zst" or "lz4" or "lzma"
            ? SidecarSource.CompressedKindOf(piece.Kind) : CompressedKind.None;

    public ConcatTextSource(IReadOnlyList<string> files)
        : this(MergedPiece.Expand(files, null, null, null, false), 0)
    {
    }

    public ConcatTextSource(List<MergedPiece> pieces, int threads = 0, long budgetBytes = 0)
    {
        // Fails at once because Source is taken from the first piece.
        if (pieces.Count == 0) throw new ArgumentException("no files", nameof(pieces));
        _pieces = pieces;
        CompressedLength = pieces.Sum(p => p.CompressedLength);
        Source = pieces[0].ToSource(0, 0);
        _progress = CommandProgress.Current;
        _progress?.Plan(pieces.Count, CompressedLength);
        int t = threads > 0 ? threads : CompressedFormats.DecodeThreads;
        _ahead = Math.Max(0, t - 1);
        _decodeThreads = CompressedFormats.DecodeThreadsFor(
            pieces.Select(KindOf), t);
        _prefetch = new Prefetch?[pieces.Count];
        // Budget is turned into a chunk count with at least one permit, so a budget smaller than
        // ChunkSize still lets a non-head file make progress.
        _budget = new((int)Math.Max(1L, (budgetBytes > 0 ? budgetBytes : DefaultBudget()) / ChunkSize));
    }

    /// <summary>
    /// Files can only be merged when their line separator is a single LF.
    /// </summary>
    public static bool CanMerge(LineSeparator separator) => separator.IsSingleByteLf;

    /// <summary>
    /// Reads the start of one piece into <paramref name="destination"/> and returns how many
    /// bytes were read.
    /// </summary>
    public static int ReadHead(MergedPiece piece, Span<byte> destination)
    {
        using var file = Piece.Open(piece);
        int read = 0;
        while (read < destination.Length)
        {
            int got = file.Read(destination[read..]);
            if (got <= 0) break;
            read += got;
        }
        return read;
    }

    /// <summary>
    /// Whether the file starts with a gzip signature.
    /// </summary>
    public static bool IsGzip(string path) => CompressedInput.Probe(path).Kind == CompressedKind.Gzip;

    /// <summary>
    /// Whether the file holds a single compressed stream we can decompress rather than an
    /// archive of files. Judged by the start of the file, so what is <em>inside</em> a .gz
    /// is the same whether it holds one file or a thousand.
    /// </summary>
    public static bool IsCompressed(string path) =>
        CompressedFormats.IsSingleStream(CompressedInput.Probe(path).Kind);

    public long CompressedLength { get; }
    public long CompressedPosition => _finishedSize + (_current?.Position ?? 0);
    public SidecarSource Source { get; }
    /// <summary>The source of each file read to its end so far, in order.</summary>
    public IReadOnlyList<SidecarSource>? AllSources => _sources.Count > 0 ? _sources : null;

    public int ReadBlock(Span<byte> dest)
    {
        int produced = 0;
        while (produced < dest.Length)
        {
            // The separator comes before opening the next file, so it falls between the two files
            // and is counted in _emitted and _lines.
            if (_pendingSeparator)
            {
                dest[produced++] = Lf;
                _lines++;
                _emitted++;
                _lastByte = Lf;
                _pendingSeparator = false;
                continue;
            }
            if (_current is null)
            {
                if (!OpenNext()) break;
                continue;
            }
            if (_chunk.Buffer is null)
            {
                // Next blocks until the background task publishes a chunk or completes; false
                // means the file is fully consumed.
                if (!_current.Next(out _chunk))
                {
                    CloseCurrent();
                    continue;
                }
                _chunkAt = 0;
            }
            int n = Math.Min(dest.Length - produced, _chunk.Length - _chunkAt);
            _chunk.Buffer.AsSpan(_chunkAt, n).CopyTo(dest[produced..]);
            // Lines are counted on the copied bytes, so a chunk split across calls is never
            // counted twice.
            _lines += NewlineCounter.Count(dest.Slice(produced, n));
            _chunkAt += n;
            produced += n;
            _emitted += n;
            _currentRead += n;
            // produced is at least 1 here, because n is positive whenever a chunk with data is
            // held.
            _lastByte = dest[produced - 1];
            // The chunk is released only once fully copied, freeing its permit for further
            // read-ahead.
            if (_chunkAt == _chunk.Length) ReleaseChunk();
        }
        return produced;
    }

    /// <summary>
    /// Returns a fully read chunk to the pool and frees its place in the head room or in the
    /// shared budget.
    /// </summary>
    private void ReleaseChunk()
    {
        var finished = _chunk;
        _chunk = default;
        // Every chunk carries exactly one permit, either from the shared budget or from the head
        // room, and Budgeted says which one to give back.
        ArrayPool<byte>.Shared.Return(finished.Buffer!);
        if (finished.Budgeted) _budget.Release();
        else _current!.HeadRoom.Release();
    }

    private bool OpenNext()
    {
        if (_done) return false;
        _index++;
        if (_index >= _pieces.Count) { _done = true; return false; }

        // Start the files up to `_ahead` past the one that is opened now.
        while (_started < _pieces.Count && _started <= _index + _ahead)
        {
            _prefetch[_started] = Prefetch.Start(
                _pieces[_started], _decodeThreads, _budget, _stop.Token);
            _started++;
        }
        _current = _prefetch[_index]!;
        // Must follow the start loop, because the head file's prefetch has to exist before it can
        // switch away from the shared budget.
        _current.BecomeHead();
        _currentStart = _emitted;
        _currentFirstLine = _lines;
        _currentRead = 0;
        return true;
    }

    private void CloseCurrent()
    {
        if (_current is null) return;
        var ended = _current;
        _current = null;
        // Clearing the slot keeps DisposeAsync from disposing this prefetch a second time.
        _prefetch[_index] = null;
        _finishedSize += _pieces[_index].CompressedLength;
        _progress?.FileDone(_pieces[_index].CompressedLength);
        // A failed background read surfaces here; the prefetch is disposed either way.
        try
        {
            ended.ThrowIfFailed();
        }
        finally
        {
            ended.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        // Encoding is read after DisposeAsync has awaited the task, so the value set at the end of
        // the decode is seen.
        _sources.Add(_pieces[_index].ToSource(_currentStart, _currentRead, _currentFirstLine) with { Encoding = ended.Encoding });

        // A line feed goes between this file and the next when this one does not end with one.
        if (_index + 1 < _pieces.Count && _currentRead > 0 && _lastByte != Lf)
            _pendingSeparator = true;
    }

    public bool NeedsWholeCrc => false;

    public void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc)
    {
        // Each fully read file adds one source, so a shortfall means reading stopped before the
        // last file.
        if (_sources.Count != _pieces.Count)
            throw new InvalidDataException($"could not read all files ({_sources.Count}/{_pieces.Count})");
        if (written != _emitted)
            throw new InvalidDataException($"merged length mismatch: wrote {written}, read {_emitted}");
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancel first so background tasks waiting on the budget or head room wake up before they
        // are awaited below.
        _stop.Cancel();
        if (_chunk.Buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(_chunk.Buffer);
            _chunk = default;
        }
        foreach (var p in _prefetch)
            if (p is not null) await p.DisposeAsync();
        _current = null;
        _stop.Dispose();
        _budget.Dispose();
    }

    /// <summary>
    /// A decoded block handed to the reader; <c>Budgeted</c> tells whether it holds a place in
    /// the shared budget or in the head room.
    /// </summary>
    private readonly record struct Chunk(byte[]? Buffer, int Length, bool Budgeted);

    private sealed class Prefetch : IAsyncDisposable
    {
        /// <summary>
        /// Independent of the shared budget: the head may hold up to HeadChunks chunks waiting even
        /// while the budget is used up by files further ahead.
        /// </summary>
        private readonly SemaphoreSlim _headRoom = new(HeadChunks);
        /// <summary>
        /// Unbounded because the semaphores, not the channel, limit how many chunks are held.
        /// </summary>
        private readonly System.Threading.Channels.Channel<Chunk> _chunks = System.Threading.Channels.Channel.CreateUnbounded<Chunk>(
            new() { SingleReader = true, SingleWriter = true });
        private readonly CancellationTokenSource _head = new();
        private Task _task = Task.CompletedTask;
        private ExceptionDispatchInfo? _error;
        private long _position;

        /// <summary>The room is only needed while a file is the head.</summary>
        public SemaphoreSlim HeadRoom => _headRoom;
        public long Position => Interlocked.Read(ref _position);
        public SourceEncoding Encoding { get; private set; }

        public static Prefetch Start(
            MergedPiece piece, int threads, SemaphoreSlim budget, CancellationToken stop)
        {
            var p = new Prefetch();
            p._task = Task.Run(() => p.RunAsync(piece, threads, budget, stop));
            return p;
        }

        /// <summary>
        /// From now on the file waits on its own head room instead of the shared budget.
        /// </summary>
        public void BecomeHead()
        {
            // Cancelling _head wakes a task waiting on the shared budget, which then waits on the
            // head room instead; all later chunks are unbudgeted.
            _head.Cancel();
        }

        private async Task RunAsync(
            MergedPiece source, int threads, SemaphoreSlim budget, CancellationToken stop)
        {
            try
            {
                using var file = Piece.Open(source, threads);
                // Codepage text is converted only when lines end in a single LF; anything else is
                // passed through as raw bytes.
                bool transcode = source.Encoding is { IsUtf8: false } && source.LineSeparator.IsSingleByteLf;
                using var decoder = transcode ? Utf8Transcoder.For(source.Encoding!) : null;
                Encoding = transcode ? decoder!.EffectiveEncoding : SourceEncoding.Utf8;
                var writer = transcode ? new ArrayBufferWriter<byte>(ChunkSize + 1024) : null;
                long written = 0;
                uint crc = uint.MaxValue;
                while (true)
                {
                    // A file that is not the head waits on the shared budget until it becomes
                    // the head; the head waits on its own room.
                    bool budgeted = !_head.IsCancellationRequested;
                    if (budgeted)
                    {
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop, _head.Token);
                        try
                        {
                            await budget.WaitAsync(linked.Token);
                        }
                        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                        {
                            budgeted = false;
                        }
                    }
                    if (!budgeted) await _headRoom.WaitAsync(stop);

                    if (transcode)
                    {
                        writer!.ResetWrittenCount();
                        decoder!.Decode(file, ChunkSize, writer);
                        Publish(writer, budgeted, budget);
                        // An empty decode ends the file; Publish has already returned that round's
                        // permit.
                        if (writer.WrittenCount == 0) break;
                    }
                    else
                    {
                        byte[] buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
                        int got = file.ReadFully(buffer.AsSpan(0, ChunkSize));
                        // End of input: the rented buffer and its permit are returned before the
                        // loop ends.
                        if (got == 0)
                        {
                            Recycle(buffer, budgeted, budget);
                            break;
                        }
                        written += got;
                        // The CRC runs only over raw bytes and only for gzip and zip entry
                        // sources.
                        if (file.NeedsCrc) crc = Crc32.Update(crc, buffer.AsSpan(0, got));
                        // TryWrite cannot fail on an unbounded channel that is still open.
                        _chunks.Writer.TryWrite(new(buffer, got, budgeted));
                    }
                    Interlocked.Exchange(ref _position, file.Position);
                }
                // Transcoded output differs from the source bytes, so length and CRC are checked
                // only for untransformed data.
                if (!transcode) file.Verify(written, Crc32.Finish(crc));
                Encoding = decoder?.EffectiveEncoding ?? Encoding;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                _error = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                // Completing in every case lets Next return false instead of waiting forever.
                _chunks.Writer.TryComplete();
            }
        }

        public bool Next(out Chunk chunk)
        {
            while (!_chunks.Reader.TryRead(out chunk))
            {
                // Blocks the reader thread; false only when the writer is completed and nothing is
                // left.
                if (!_chunks.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                {
                    chunk = default;
                    return false;
                }
            }
            return true;
        }

        public void ThrowIfFailed()
        {
            _error?.Throw();
        }

        private void Publish(ArrayBufferWriter<byte> data, bool budgeted, SemaphoreSlim budget)
        {
            if (data.WrittenCount == 0)
            {
                if (budgeted) budget.Release();
                else HeadRoom.Release();
                return;
            }
            // Rent may return a larger array; Length in the chunk, not the array size, marks the
            // data.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(data.WrittenCount);
            data.WrittenSpan.CopyTo(buffer);
            _chunks.Writer.TryWrite(new(buffer, data.WrittenCount, budgeted));
        }

        private void Recycle(byte[] buffer, bool budgeted, SemaphoreSlim budget)
        {
            ArrayPool<byte>.Shared.Return(buffer);
            if (budgeted) budget.Release();
            else HeadRoom.Release();
        }

        public async ValueTask DisposeAsync()
        {
            // Errors were already captured in _error; awaiting here only makes sure the task has
            // stopped before buffers are reclaimed.
            try { await _task; }
            catch { }
            // Chunks that were never read go back to the pool.
            while (_chunks.Reader.TryRead(out var remaining))
                ArrayPool<byte>.Shared.Return(remaining.Buffer!);
            _head.Dispose();
            _headRoom.Dispose();
        }
    }

    /// <summary>
    /// One piece opened for reading according to its kind.
    /// </summary>
    private sealed class Piece : IDisposable, IRawReader
    {
        private readonly MergedPiece _piece;
        private readonly System.IO.FileStream? _plain;
        private readonly ISequentialTextSource? _gzip;
        private readonly ZipArchive? _zip;
        private readonly Stream? _entry;
        private readonly Stream? _office;
        private double _officeFraction;
        private readonly long _entryLength;
        private readonly uint _entryCrc;

        private Piece(
            MergedPiece piece,
            System.IO.FileStream? plain = null,
            ISequentialTextSource? gzip = null,
            ZipArchive? zip = null,
            Stream? entry = null,
            long entryLength = 0,
            uint entryCrc = 0,
            bool office = false)
        {
            _piece = piece;
            // The progress callback updates _officeFraction, which Position turns into an
            // estimated byte offset.
            if (office) _office = OfficeText.OpenStream(piece.Path, OfficeSidecarKinds.KindOf(piece.Kind), piece.Kind == "xlsxRaw",
                f => _officeFraction = f);
            _plain = plain;
            _gzip = gzip;
            _zip = zip;
            _entry = entry;
            _entryLength = entryLength;
            _entryCrc = entryCrc;
        }

        public static Piece Open(MergedPiece piece, int threads = 0) => piece.Kind switch
        {
            "gz" or "xz" or "br" or "bz2" or "zst" or "lz4" or "lzma" =>
                new Piece(piece,
                    gzip: CompressedTextSource.Open(piece.Path, SidecarSource.CompressedKindOf(piece.Kind), threads)),
            "zipEntry" => OpenEntry(piece),
            "pdf" or "docx" or "xlsx" or "xlsxRaw" =>
                new Piece(piece, office: true),
            _ => new Piece(piece, new System.IO.FileStream(piece.Path,
                System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete,
                bufferSize: ChunkSize, System.IO.FileOptions.SequentialScan))
        };

        private static Piece OpenEntry(MergedPiece piece)
        {
            var zip = ZipFile.OpenRead(piece.Path);
            try
            {
                var found = zip.GetEntry(piece.Entry!)
                    ?? throw new InvalidDataException($"missing zip entry: {piece.Name}");
                var stream = found.Open();
                return new Piece(piece, zip: zip, entry: stream,
                    entryLength: found.Length, entryCrc: found.Crc32);
            }
            catch { zip.Dispose(); throw; }
        }

        /// <summary>
        /// Whether the data read must be checked against a CRC: sources that ask for it (gzip) and zip entries.
        /// </summary>
        public bool NeedsCrc => _gzip?.NeedsWholeCrc == true || _entry is not null;

        /// <summary>
        /// Office progress is a fraction clamped to 0..1 and multiplied by the file length; 0.25 of
        /// a 4,000,000-byte file reports 1,000,000.
        /// </summary>
        public long Position => _office is not null ? (long)(Math.Clamp(_officeFraction, 0, 1) * _piece.CompressedLength)
            : (_gzip?.CompressedPosition ?? _plain?.Position ?? 0);
        public int Read(Span<byte> dest) => _gzip is not null ? _gzip.ReadBlock(dest)
            : _office is not null ? _office.ReadAtLeast(dest, dest.Length, throwOnEndOfStream: false)
            : _entry is not null ? _entry.Read(dest) : _plain!.Read(dest);

        /// <summary>
        /// Loops because a single Read may return fewer bytes than asked; a short result means end
        /// of input.
        /// </summary>
        public int ReadFully(Span<byte> dest)
        {
            int read = 0;
            while (read < dest.Length)
            {
                int got = Read(dest[read..]);
                if (got <= 0) break;
                read += got;
            }
            return read;
        }

        public void Verify(long written, uint crc)
        {
            if (_gzip is not null)
            {
                _gzip.VerifyComplete(written, crc, length => GzipSuffixCrc(_piece.Path, written, length));
                return;
            }
            // A zip entry must match both the length and the CRC-32 stored in the archive.
            if (_entry is not null &&
                (written != _entryLength || crc != _entryCrc))
                throw new InvalidDataException(
                    $"could not read the zip entry to the end: {_piece.Name} " +
                    $"(read={written}, expected={_entryLength})");
        }

        public void Dispose()
        {
            _plain?.Dispose();
            _entry?.Dispose();
            _office?.Dispose();
            _zip?.Dispose();
            _gzip?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// CRC-32 of the last <paramref name="length"/> of the <paramref name="total"/> decoded
        /// bytes, found by decoding the file once more.
        /// </summary>
        private static uint GzipSuffixCrc(string path, long total, long length)
        {
            var reader = new GzipTextSource(path);
            try
            {
                var buffer = new byte[ChunkSize];
                long start = 0;
                uint crc = uint.MaxValue;
                // Bytes before wholeStart are skipped; with total 100 and length 30 the CRC covers
                // bytes 70 to 99.
                long wholeStart = total - length;
                int n;
                while ((n = reader.ReadBlock(buffer)) > 0)
                {
                    long end = start + n;
                    if (end > wholeStart)
                    {
                        // Only the first block that crosses wholeStart starts partway; later
                        // blocks are taken whole.
                        int from = (int)Math.Max(0, wholeStart - start);
                        crc = Crc32.Update(crc, buffer.AsSpan(from, n - from));
                    }
                    start = end;
                }
                return Crc32.Finish(crc);
            }
            finally
            {
                reader.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }
}
