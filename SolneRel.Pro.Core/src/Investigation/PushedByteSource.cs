using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// A read-only byte source fed by a push: chunks are added as they arrive off the wire and
/// the reader blocks for more only when it is asked for bytes that do not exist yet, so the
/// indexes on top of it run while the archive is still downloading instead of after the
/// whole file is on disk.
///
/// Everything before the retained window is dropped (oldest-first past 64 MB held) because
/// a 27 GB archive held in RAM is worse than the problem. Re-reads further back than a
/// window are an error rather than a silent wrong answer.
///
/// Single reader at a time: the builder calls Read from one thread. Reads below
/// <see cref="_windowStart"/> are a programming error.
/// </summary>
internal sealed class PushedByteSource : IByteSource, IAsyncDisposable
{
    private const long RetainedBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The bounded capacity makes Push block once 16 chunks are waiting, which applies backpressure
    /// to the download.
    /// </summary>
    private readonly BlockingCollection<(byte[]? Data, int Length, Exception? Error)> _ready = new(boundedCapacity: 16);
    private readonly CancellationTokenSource _abandon = new();
    private readonly List<(long Start, byte[] Data, int Length)> _held = new();

    public void Push(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty || _abandon.IsCancellationRequested) return;
        // A rented array may be larger than asked for, so the true length travels with it.
        var owned = ArrayPool<byte>.Shared.Rent(bytes.Length);
        bytes.CopyTo(owned);
        try { _ready.Add((owned, bytes.Length, null), _abandon.Token); }
        catch (OperationCanceledException) { ArrayPool<byte>.Shared.Return(owned); }
    }

    public void Complete(Exception? error = null)
    {
        if (_abandon.IsCancellationRequested) return;
        // A null Data entry marks the end, carrying the download's error, if any, to the reader.
        try { _ready.Add((null, 0, error), _abandon.Token); }
        catch (OperationCanceledException) { /* nobody is reading any more */ }
    }

    /// <summary>The download was dropped: discard what has not been consumed and stop.</summary>
    public void Abandon()
    {
        if (_abandon.IsCancellationRequested) return;
        _abandon.Cancel();
        // Return what the reader will never get to, or a rejected archive leaks its buffers.
        while (_ready.TryTake(out var leftover))
            if (leftover.Data is not null) ArrayPool<byte>.Shared.Return(leftover.Data);
    }

    // ---- IByteSource ------------------------------------------------------

    /// <summary>Grows as chunks arrive; <see cref="long.MaxValue"/> is a lie until EOF lands, which is the point.</summary>
    public long Length => _eof ? _total : long.MaxValue;
    private bool _eof;
    private long _total;
    private long _heldBytes;
    private long _windowStart;

    public int Read(long offset, Span<byte> buffer)
    {
        // No bounds check on offset: a negative value lands below _windowStart (0 at first) only
        // if data has already been dropped.
        int filled = 0;
        while (filled < buffer.Length)
        {
            var position = offset + filled;
            if (position < _windowStart)
                throw new InvalidDataException($"cannot re-read data more than {RetainedBytes >> 20} MB back (a line may be too long)");
            if (position < _total)
            {
                var segment = LocateSegment(position);
                var inSegment = (int)(position - segment.Start);
                var take = Math.Min(buffer.Length - filled, segment.Length - inSegment);
                segment.Data.AsSpan(inSegment, take).CopyTo(buffer.Slice(filled));
                filled += take;
            }
            // Not there yet: wait for the next chunk, or stop at the end.
            else if (_eof || !Pull()) break;
        }
        return filled;
    }

    private (long Start, byte[] Data, int Length) LocateSegment(long position)
    {
        // Searched from the newest segment, because reads mostly follow the tail.
        for (var i = _held.Count - 1; i >= 0; i--)
            if (_held[i].Start <= position) return _held[i];
        throw new IndexOutOfRangeException(); // unreachable: the caller checked the window first
    }

    private bool Pull()
    {
        (byte[]? Data, int Length, Exception? Error) next;
        try { next = _ready.Take(_abandon.Token); }
        catch (OperationCanceledException) { _eof = true; return false; }

        if (next.Data is not null)
        {
            _held.Add((_total, next.Data, next.Length));
            _heldBytes += next.Length;
            _total += next.Length;
            // Keep already-consumed data only back to the window.
            while (_held.Count > 1 && _heldBytes - _held[0].Length >= RetainedBytes)
            {
                _heldBytes -= _held[0].Length;
                ArrayPool<byte>.Shared.Return(_held[0].Data);
                _held.RemoveAt(0);
            }
            _windowStart = _held[0].Start;
            return true;
        }

        _eof = true;
        // Rethrown with its original stack trace on the reader's thread; _eof is set first, so
        // later reads end without pulling again.
        if (next.Error is not null) ExceptionDispatchInfo.Throw(next.Error);
        return false;
    }

    public ValueTask DisposeAsync()
    {
        Abandon();
        // Abandon has already drained the queue; this returns the chunks the reader was still
        // holding.
        foreach (var chunk in _held) ArrayPool<byte>.Shared.Return(chunk.Data);
        _held.Clear();
        return ValueTask.CompletedTask;
    }
}
