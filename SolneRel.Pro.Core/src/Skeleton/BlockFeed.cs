using System.IO;
using System.Threading;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Skeleton;

/// <summary>
/// A byte source whose bytes are appended as they arrive rather than being there up
/// front, so a natural-key index can walk a build that is still writing a .uwvz instead
/// of waiting for the whole thing to exist.
///
/// <para>Consumers pipeline over the one feed, each reading whatever the feed has
/// reached so far.</para>
///
/// <para>Single writer, and readers that block rather than fail while the build fills in.</para>
/// </summary>
public sealed partial class BlockFeed : IByteSource, IAsyncDisposable
{
    private const int Poll = 50;
    /// <summary>
    /// A block is handed out only when this many bytes beyond its end have arrived, so a reader
    /// that crosses into the next block finds it there.
    /// </summary>
    private const long Overlap = 65538;

    private readonly object _gate = new();
    private readonly List<byte[]> _buffers = new();
    private readonly List<int> _lengths = new();
    private readonly List<bool> _done = new();
    private readonly int _blockSize;
    private readonly int _maxBuffered;
    private long _end;
    private bool _complete;
    private bool _closed;
    private bool _failed;
    private bool _broken;
    private int _released;
    private int _handed;
    private int _doneUpTo = -1;

    internal int MinBlocks { get; }

    /// <remarks>
    /// The floor on how much the feed is asked for before it reports itself.
    /// </remarks>
    internal BlockFeed(int blockSize, long minBytes = 0)
    {
        _blockSize = blockSize;
        // For example, minBytes of 10 MB with 4 MB blocks gives 2; a negative minBytes is treated
        // as 0.
        MinBlocks = (int)Math.Min(int.MaxValue, Math.Max(0L, minBytes) / blockSize);

        // Bounded by how far readers lag, not by file size: the most a build may sit
        // ahead of its consumers before it waits for them. Sized from the processor count
        // rather than a byte budget.
        _maxBuffered = Math.Max(16, Environment.ProcessorCount * 2 + Ahead / blockSize + 4);
    }

    internal int BlockSize => _blockSize;

    /// <summary>Unknown until the build completes: an open feed reports <see cref="long.MaxValue"/>.</summary>
    public long Length
    {
        get { lock (_gate) { return _complete ? _end : long.MaxValue; } }
    }

    internal int BlockCount
    {
        get { lock (_gate) return _buffers.Count; }
    }

    // ---------- writer side: a CompressedWriter ----------

    /// <summary>
    /// Takes a block rented from <see cref="System.Buffers.ArrayPool{T}"/> - the feed
    /// returns it once every reader is past it.
    /// </summary>
    public void Add(byte[] buffer, int length)
    {
        lock (_gate)
        {
            if (_closed || _failed)
            {
                // the consumer went away mid-build
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                return;
            }

            // only the final block may be short: readers address by block number, so any other
            // length would make the files lie about where a block begins
            if (_buffers.Count > 0 && _lengths[^1] != _blockSize) _broken = true;

            // A block only stops being buffered once every reader is past it: without a
            // bound, a build with nothing reading would hold the whole file. Every consumer
            // blocks inside Read, which needs this same lock, until its block exists, so
            // the bound costs nothing while they keep pace.
            while (!_closed && !_failed && _buffers.Count - _released >= _maxBuffered)
                Monitor.Wait(_gate, Poll);

            if (_closed || _failed)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                return;
            }

            _buffers.Add(buffer);
            _lengths.Add(length);
            _done.Add(false);
            _end += length;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Marks the build as finished: no more blocks will be added.</summary>
    public void Complete()
    {
        lock (_gate)
        {
            _complete = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// The build is not going to finish: wake everything that is waiting and let it see
    /// the failure for itself.
    /// </summary>
    public void Fail()
    {
        lock (_gate)
        {
            _failed = true;
            ReleaseAll();
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>A reader has gone away; if the build is still going, it is told to stop.</summary>
    internal void Close()
    {
        lock (_gate)
        {
            _closed = true;
            ReleaseAll();
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Hands out block numbers in order, shared among all enumerations. <paramref name="upTo"/>
    /// caps handing out more than the reader will read.
    /// </summary>
    internal IEnumerable<int> Blocks(int upTo, CancellationToken ct)
    {
        while (true)
        {
            int block;
            lock (_gate)
            {
                for (;;)
                {
                    ThrowIfStopped(ct);
                    if (_handed >= upTo) yield break;

                    var n = _buffers.Count;
                    // Every block has been handed out and the build is over.
                    if (_complete && _handed >= n) yield break; // past the end: a tail request for data that was never there
                    // An open feed hands out block k only once byte (k+1)*blockSize+Overlap has
                    // arrived; after Complete the overlap is no longer required.
                    if (_handed < n && (_complete || _end >= (long)(_handed + 1) * _blockSize + Overlap)) break;

                    Monitor.Wait(_gate, Poll);
                }

                block = _handed++;
            }
            yield return block;
        }
    }

    /// <summary>Waits until at least <paramref name="count"/> blocks exist (or the build is over).</summary>
    internal int AtLeast(int count, CancellationToken ct)
    {
        lock (_gate)
        {
            // Returns early when the build completes, so the count can come back smaller than
            // asked for.
            while (!_complete && _buffers.Count < count)
            {
                ThrowIfStopped(ct);
                Monitor.Wait(_gate, Poll);
            }
            ThrowIfStopped(ct);
            return _buffers.Count;
        }
    }

    /// <summary>
    /// The consumer a block was handed to has read it. Once a contiguous prefix has all
    /// been read, those buffers go back to the pool, bar the last of them - that is the
    /// difference between streaming the file and holding it in memory.
    /// </summary>
    internal void Done(int block)
    {
        lock (_gate)
        {
            // A block number beyond those that exist is ignored but still goes on to the release
            // scan.
            if (block < _done.Count)
            {
                _done[block] = true;
            }
            while (_doneUpTo + 1 < _done.Count && _done[_doneUpTo + 1]) _doneUpTo++;

            // Stops before _doneUpTo, so the last fully read block is kept: a reader crossing a
            // block boundary may still need it.
            while (_released < _doneUpTo)
            {
                var buffer = _buffers[_released];
                if (buffer is not null) System.Buffers.ArrayPool<byte>.Shared.Return(buffer);

                // slot kept null rather than removed: _released is the first live block
                _buffers[_released] = null!;
                _released++;
            }

            Monitor.PulseAll(_gate); // unblocks a producer waiting for readers to catch up
        }
    }

    // ---------- reader side: DecompressedReader, over whatever exists so far ----------

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));

        lock (_gate)
        {
            // blocks the caller until the bytes it asked for have been written
            for (;;)
            {
                ThrowIfStopped(CancellationToken.None);
                // An open feed waits for the whole range; after Complete it reads whatever exists,
                // which may be short.
                if (_complete || offset + buffer.Length <= _end) break;
                Monitor.Wait(_gate, Poll);
            }

            if (offset >= _end || buffer.IsEmpty) return 0;

            var n = (int)Math.Min(buffer.Length, _end - offset);
            var written = 0;
            while (written < n)
            {
                var at = offset + written;
                var block = (int)(at / _blockSize);
                var inBlock = (int)(at - (long)block * _blockSize);

                // A released slot is null, so reading below the release line fails loudly instead
                // of copying pool memory that has been reused.
                var buf = _buffers[block] ?? throw new InvalidOperationException($"block {block} was already released");

                var take = Math.Min(n - written, _lengths[block] - inBlock);
                buf.AsSpan(inBlock, take).CopyTo(buffer.Slice(written));
                written += take;
            }
            return written;
        }
    }

    /// <summary>Disposing the feed closes it: the build, if still going, is told to stop.</summary>
    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }

    private void ThrowIfStopped(CancellationToken ct)
    {
        // Stopping outranks corruption and cancellation, so a closed feed always reports
        // cancellation.
        if (_failed || _closed) throw new OperationCanceledException("the .uwvz build stopped");
        if (_broken) throw new InvalidDataException("block sizes do not match");
        ct.ThrowIfCancellationRequested();
    }

    private void ReleaseAll()
    {
        for (var i = _released; i < _buffers.Count; i++)
        {
            var buffer = _buffers[i];
            if (buffer is not null) System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            _buffers[i] = null!;
        }
        // Everything is released, so Add's bound no longer holds back a writer that is still
        // running.
        _released = _buffers.Count;
    }
}
