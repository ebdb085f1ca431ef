using System.Buffers;
using System.Threading.Channels;
using System.IO.Hashing;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>Adds source bytes to an unfinished .uwvz sidecar, block by block.</summary>
/// <remarks>
///     Full blocks are compressed by several workers at once and written to the temporary file in order.
///     Offsets, checksums and line counts are updated as each block is written.
///     A gap in the incoming bytes makes the appender fail, so <see cref="FinishAsync"/> returns false.
/// </remarks>
public sealed class SidecarAppender : IAsyncDisposable
{
    private readonly PartialSidecar _state;
    private readonly FileStream     _out;

    private readonly Channel<(int Idx, byte[] Staging, int Len)>            _toCompress;
    private readonly Channel<(int Idx, byte[] Staging, int Len, byte[] Comp, int CompLen)> _done;
    private readonly Task _workers;
    private readonly Task _collector;

    private byte[] _staging;
    private int    _stagingLen;
    private int    _nextIdx;
    private long   _expectedOffset;
    private volatile bool _failed;

    /// <summary>Gets at which source offset the next <see cref="Append"/> expects new bytes.</summary>
    public long NextOffset => _expectedOffset;

    private SidecarAppender(PartialSidecar state)
    {
        _state      = state;
        _out        = new FileStream(state.TmpPath, FileMode.Open, FileAccess.Write, FileShare.None, 1 * 1024 * 1024);
        // Resuming writes over anything after the last completed block, so a partly written block
        // is discarded.
        _out.Seek(state.Offsets[state.NextBlock], SeekOrigin.Begin);
        _nextIdx         = state.NextBlock;
        _expectedOffset  = state.ScannedTo;
        _staging         = ArrayPool<byte>.Shared.Rent(state.BlockSize);

        _toCompress = Channel.CreateBounded<(int, byte[], int)>(new BoundedChannelOptions(16) { SingleWriter = true  });
        _done       = Channel.CreateBounded<(int, byte[], int, byte[], int)>(new BoundedChannelOptions(32) { SingleReader = true });

        int workers = SidecarBuilder.CompressWorkers;
        var tasks = new Task[workers];
        for (int i = 0; i < workers; i++)
            tasks[i] = Task.Run(async () =>
            {
                using var compressor = new ZstdBlockCompressor(1);
                await foreach (var (idx, staging, len) in _toCompress.Reader.ReadAllAsync())
                {
                    // Leaves headroom over the input for data that does not shrink; with a 64 KiB
                    // block this rents at least 70,656 bytes.
                    var comp    = ArrayPool<byte>.Shared.Rent(len + len / 16 + 1024);
                    var compLen = compressor.Wrap(staging.AsSpan(0, len), comp);
                    await _done.Writer.WriteAsync((idx, staging, len, comp, compLen));
                }
            });
        // Completing _done only after every worker ends lets the collector's loop finish; a worker
        // fault is passed on to the collector.
        _workers   = Task.Run(async () => { try { await Task.WhenAll(tasks); _done.Writer.Complete(); } catch (Exception ex) { _done.Writer.TryComplete(ex); } });
        _collector = Task.Run(CollectAsync);
    }

    /// <summary>Picks up an existing unfinished sidecar.</summary>
    /// <param name="state">The unfinished sidecar.</param>
    /// <returns>An open appender, or null if it cannot be resumed or the file could not be opened.</returns>
    public static SidecarAppender? Resume(PartialSidecar state)
    {
        if (!state.CanResume) return null;
        try { return new SidecarAppender(state); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Creates a new temporary file and starts appending to it.</summary>
    /// <param name="state">An unfinished sidecar that has no blocks written yet.</param>
    /// <returns>An open appender, or null if the state does not fit or the file could not be opened.</returns>
    public static SidecarAppender? Begin(PartialSidecar state)
    {
        // A new sidecar must start at block zero with at least one block and a known temporary
        // path.
        if (state.NextBlock != 0 || state.BlockCount <= 0 || state.TmpPath.Length == 0) return null;
        // Creates or truncates the temporary file before the constructor opens it for writing.
        try { using (new FileStream(state.TmpPath, FileMode.Create, FileAccess.Write, FileShare.None)) { }
              return new SidecarAppender(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Adds bytes of the source file.</summary>
    /// <remarks>
    ///     The part that lies before <see cref="NextOffset"/> is skipped.
    ///     Bytes that start after <see cref="NextOffset"/> leave a gap and make the appender fail.
    /// </remarks>
    /// <param name="fileOffset">Where <paramref name="bytes"/> is in the source file.</param>
    /// <param name="bytes">The new bytes.</param>
    public void Append(long fileOffset, ReadOnlySpan<byte> bytes)
    {
        if (_failed || bytes.IsEmpty) return;
        // A gap cannot be filled later, so the appender stops taking bytes for good.
        if (fileOffset > _expectedOffset) { _failed = true; return; }

        // Overlap with bytes already taken is dropped; if the span lies wholly before NextOffset,
        // skip covers all of it and nothing is added.
        var skip = (int)Math.Min(bytes.Length, _expectedOffset - fileOffset);
        var rest = bytes[skip..];
        // Bytes past SourceLength (a log that grew since the build started) belong to no block the
        // header will declare, so they are left out.
        rest = rest[..(int)Math.Min(rest.Length, Math.Max(0, _state.SourceLength - _expectedOffset))];
        while (!rest.IsEmpty && !_failed)
        {
            int take = Math.Min(_state.BlockSize - _stagingLen, rest.Length);
            rest[..take].CopyTo(_staging.AsSpan(_stagingLen));
            _stagingLen    += take;
            _expectedOffset += take;
            rest = rest[take..];
            // Only full blocks are sent here; a short last block is sent by FinishAsync.
            if (_stagingLen == _state.BlockSize) Flush();
        }
    }

    private void Flush()
    {
        if (_stagingLen == 0) return;
        // Blocks when the bounded queue is full, which holds back the caller while workers catch
        // up.
        if (!_toCompress.Writer.TryWrite((_nextIdx, _staging, _stagingLen)))
        {
            // The queue is closed when the collector failed; the appender has failed with it.
            try { _toCompress.Writer.WriteAsync((_nextIdx, _staging, _stagingLen)).AsTask().GetAwaiter().GetResult(); }
            catch (ChannelClosedException) { _failed = true; return; }
        }
        _nextIdx++;
        // A fresh buffer is needed because the previous one now belongs to a worker until the
        // collector returns it.
        _staging    = ArrayPool<byte>.Shared.Rent(_state.BlockSize);
        _stagingLen = 0;
    }

    private async Task CollectAsync()
    {
        try { await CollectBlocksAsync(); }
        catch (Exception ex)
        {
            // A write that failed (disk full, I/O error) stops the collector. The workers would then
            // block on the full _done queue and the caller on _toCompress, so the queue is closed and
            // _done drained until the workers have ended.
            _failed = true;
            _toCompress.Writer.TryComplete(ex);
            try
            {
                await foreach (var (_, staging, _, comp, _) in _done.Reader.ReadAllAsync())
                {
                    ArrayPool<byte>.Shared.Return(staging);
                    ArrayPool<byte>.Shared.Return(comp);
                }
            }
            catch (Exception) { /* the workers ended with the same failure */ }
        }
    }

    private async Task CollectBlocksAsync()
    {
        var pending = new Dictionary<int, (byte[] Staging, int Len, byte[] Comp, int CompLen)>();
        int next        = _state.NextBlock;
        long lineNo     = _state.NewlineCount;
        byte lastByte   = _state.LastByte;
        bool endsWithSeparator = _state.EndsWithSeparator;
        LineSeparator sep = _state.Separator;

        await foreach (var (idx, staging, len, comp, compLen) in _done.Reader.ReadAllAsync())
        {
            pending[idx] = (staging, len, comp, compLen);
            // Workers finish out of order; finished blocks wait here until every lower index has
            // been written, e.g. block 5 is held until 4 arrives.
            while (pending.Remove(next, out var block))
            {
                // Blocks are written strictly in index order, so the file position always equals
                // Offsets[next] and the next offset can be derived from it.
                _out.Write(block.Comp, 0, block.CompLen);
                _state.Offsets[next + 1] = _state.Offsets[next] + block.CompLen;
                _state.Checksums[next]   = XxHash3.HashToUInt64(block.Comp.AsSpan(0, block.CompLen));

                long textStart = (long)next * _state.BlockSize;
                var  bytes     = block.Staging.AsSpan(0, block.Len);
                // Lines are counted in block order so the running count and endsWithSeparator
                // carry correctly across block boundaries.
                lineNo = SidecarBuilder.CountLines(bytes, textStart, _state.BomLength, sep, _state.BlockLines, lineNo, _state.Checkpoints, ref endsWithSeparator);
                if (block.Len > 0) lastByte = block.Staging[block.Len - 1];
                // The staging buffer is handed over by Flush and returned here, after it has been
                // both compressed and counted.
                ArrayPool<byte>.Shared.Return(block.Staging);
                ArrayPool<byte>.Shared.Return(block.Comp);

                next++;
                // State advances only after a block is fully written and counted, so a resumed
                // appender starts at a completed block boundary.
                _state.Advance(lineNo, lastByte, next, endsWithSeparator);
            }
        }
    }

    /// <summary>Writes what is left, waits for all blocks, writes the tail and moves the file into place.</summary>
    /// <returns>Whether every block was written and the sidecar was finished.</returns>
    public async Task<bool> FinishAsync()
    {
        if (_failed) return false;
        // A short block is the final one only when the input reached SourceLength; otherwise it
        // stays unwritten, so the blocks on disk keep their boundaries for a later resume.
        if (_expectedOffset == _state.SourceLength) Flush();
        _toCompress.Writer.TryComplete();
        await _workers;
        await _collector;
        if (_failed) return false;
        // Fewer blocks than expected means the source has not yet reached its full length; the
        // temporary file stays for a later resume.
        if (_state.NextBlock != _state.BlockCount) return false;

        SidecarBuilder.WriteTailFor(_out, _state);
        File.Move(_state.TmpPath, _state.UwvzPath, overwrite: true);
        // Clearing the path marks the sidecar as moved into place.
        _state.TmpPath = "";
        return true;
    }

    /// <summary>Stops the workers and closes the file without writing anything else.</summary>
    public async ValueTask DisposeAsync()
    {
        // TryComplete is used because FinishAsync may already have completed the writer.
        _toCompress.Writer.TryComplete();
        try { await _workers; } catch { }
        try { await _collector; } catch { }
        try { await _out.DisposeAsync(); }
        catch (ObjectDisposedException) { }
        // Blocks still buffered could not be written (disk full), so the file no longer holds what
        // the state says; it is dropped rather than resumed.
        catch (IOException) { _state.Discard(); }
    }
}
