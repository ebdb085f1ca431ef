/*
 * Sequential text sources: something read once from start to end as text bytes (a compressed
 * file decoded, office text, several files merged) while a sidecar is written from it. The
 * compressed ones decode with the framework (gzip, brotli) or the served packages (SharpCompress
 * for bzip2/xz/lzma, ZstdSharp, K4os LZ4). With more than one decode thread the decoding runs
 * ahead on its own thread.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>Text read once, in order, with what the sidecar records about where it came from.</summary>
public interface ISequentialTextSource : IAsyncDisposable
{
    /// <summary>Fills <paramref name="dest"/> as far as the text goes; 0 at the end.</summary>
    int ReadBlock(Span<byte> dest);
    /// <summary>Bytes of the input on disk.</summary>
    long CompressedLength { get; }
    /// <summary>How far into the input on disk reading is.</summary>
    long CompressedPosition { get; }
    /// <summary>The source record of the (first) input.</summary>
    SidecarSource? Source { get; }
    /// <summary>Every input's record when there are several, else null.</summary>
    IReadOnlyList<SidecarSource>? AllSources => null;
    /// <summary>More metadata to store in the sidecar, if any.</summary>
    JsonObject? ExtraMetadata => null;
    /// <summary>True when <see cref="VerifyComplete"/> needs the CRC-32 of all the text read.</summary>
    bool NeedsWholeCrc { get; }
    /// <summary>Throws InvalidDataException when the input was not read whole and intact.</summary>
    void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc);
}

/// <summary>Something raw bytes are read from in order.</summary>
public interface IRawReader
{
    int Read(Span<byte> dest);
}

/// <summary>A single compressed file decoded as text.</summary>
public class CompressedTextSource : ISequentialTextSource
{
    private const int AheadChunk = 1024 * 1024;
    private readonly FileStream _file;
    private readonly Stream _decoded;
    private readonly Channel<(byte[] Buffer, int Length)>? _ahead;
    private readonly Task? _pump;
    private readonly CancellationTokenSource _stop = new();
    private readonly CompressedKind _kind;
    private (byte[] Buffer, int Length, int At) _current;
    private Exception? _failure;

    protected CompressedTextSource(string path, CompressedKind kind, int threads)
    {
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
        _kind = kind;
        try { _decoded = Decoder(_file, kind); }
        catch (Exception e) when (IsDecoderError(kind, e)) { _file.Dispose(); throw new InvalidDataException(e.Message, e); }
        catch { _file.Dispose(); throw; }
        CompressedLength = _file.Length;
        Source = SidecarSource.FromFile(SidecarSource.KindOf(kind), path, Path.GetFileNameWithoutExtension(path));
        if (threads > 1)
        {
            _ahead = Channel.CreateBounded<(byte[], int)>(new BoundedChannelOptions(4) { SingleReader = true, SingleWriter = true });
            _pump = Task.Run(Pump);
        }
    }

    /// <summary>Opens <paramref name="path"/> as <paramref name="kind"/>; <paramref name="threads"/> &gt; 1 decodes ahead.</summary>
    public static ISequentialTextSource Open(string path, CompressedKind kind, int threads = 0)
        => kind == CompressedKind.Gzip ? new GzipTextSource(path, threads) : new CompressedTextSource(path, kind, threads);

    private static Stream Decoder(Stream input, CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => new GZipStream(input, CompressionMode.Decompress, leaveOpen: true),
        CompressedKind.Brotli => new BrotliStream(input, CompressionMode.Decompress, leaveOpen: true),
        CompressedKind.Zstd => new ZstdSharp.DecompressionStream(input, leaveOpen: true),
        CompressedKind.Lz4 => K4os.Compression.LZ4.Streams.LZ4Stream.Decode(input, leaveOpen: true),
        CompressedKind.Bzip2 => new SharpCompress.Compressors.BZip2.BZip2Stream(input, SharpCompress.Compressors.CompressionMode.Decompress, true),
        CompressedKind.Xz => new SharpCompress.Compressors.Xz.XZStream(input),
        CompressedKind.Lzma => LzmaAlone(input),
        _ => throw new InvalidDataException($"not a single compressed stream: {kind}"),
    };

    /// <summary>The legacy .lzma layout: 5 bytes of properties, the 8-byte output length (-1 = unknown), the stream.</summary>
    private static Stream LzmaAlone(Stream input)
    {
        var header = new byte[13];
        input.ReadExactly(header);
        long outLength = BitConverter.ToInt64(header, 5);
        return new SharpCompress.Compressors.LZMA.LzmaStream(header[..5], input, input.Length - 13, outLength);
    }

    /// <summary>
    /// True for damaged data found by the xz or bzip2 decoder (SharpCompress), which reports it with its own
    /// exception types (DataErrorException, InvalidFormatException, InvalidOperationException, ...).
    /// </summary>
    private static bool IsDecoderError(CompressedKind kind, Exception e)
        => kind is CompressedKind.Xz or CompressedKind.Bzip2 && e is not (IOException or OperationCanceledException);

    public long CompressedLength { get; }
    public long CompressedPosition => _file.CanSeek ? _file.Position : CompressedLength;
    public SidecarSource? Source { get; }
    public virtual bool NeedsWholeCrc => false;

    public int ReadBlock(Span<byte> dest)
    {
        if (_ahead is null)
        {
            try { return _decoded.ReadAtLeast(dest, dest.Length, throwOnEndOfStream: false); }
            catch (Exception e) when (IsDecoderError(_kind, e)) { throw new InvalidDataException(e.Message, e); }
        }
        int done = 0;
        while (done < dest.Length)
        {
            if (_current.Buffer is null || _current.At == _current.Length)
            {
                if (!_ahead.Reader.TryRead(out var next))
                {
                    if (!_ahead.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                    {
                        if (_failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(_failure);
                        break;
                    }
                    continue;
                }
                _current = (next.Buffer, next.Length, 0);
            }
            int n = Math.Min(dest.Length - done, _current.Length - _current.At);
            _current.Buffer.AsSpan(_current.At, n).CopyTo(dest[done..]);
            _current.At += n;
            done += n;
        }
        return done;
    }

    /// <summary>Decodes ahead of the reader into a few 1 MiB buffers.</summary>
    private async Task Pump()
    {
        try
        {
            while (true)
            {
                var buffer = new byte[AheadChunk];
                int n = await _decoded.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, _stop.Token);
                if (n == 0) break;
                await _ahead!.Writer.WriteAsync((buffer, n), _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { _failure = IsDecoderError(_kind, e) ? new InvalidDataException(e.Message, e) : e; }
        finally { _ahead!.Writer.TryComplete(); }
    }

    public virtual void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc) { }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_pump is not null) { try { await _pump; } catch { } }
        await _decoded.DisposeAsync();
        await _file.DisposeAsync();
        _stop.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A gzip file (one member or several) decoded as text. The framework's decoder does not notice a
/// file cut short, so the end is checked against the last member's trailer (CRC-32 and length).
/// </summary>
public sealed class GzipTextSource : CompressedTextSource
{
    private readonly string _path;

    public GzipTextSource(string path, int threads = 0) : base(path, CompressedKind.Gzip, threads) => _path = path;

    public override bool NeedsWholeCrc => true;

    /// <summary>
    /// The trailer holds the CRC-32 and length (mod 2^32) of the last member: for one member that is
    /// the whole text, for several the last <c>length</c> bytes (<paramref name="suffixCrc"/>).
    /// </summary>
    public override void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc)
    {
        Span<byte> trailer = stackalloc byte[8];
        using (var f = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1))
        {
            if (f.Length < 18) throw new InvalidDataException($"gzip file too short: {_path}");
            f.Seek(-8, SeekOrigin.End);
            f.ReadExactly(trailer);
        }
        uint crc = BitConverter.ToUInt32(trailer);
        uint size = BitConverter.ToUInt32(trailer[4..]);
        if (crc == wholeCrc && size == (uint)written) return;
        // Several members: the last one's length is the trailer's size, when no member exceeds 4 GiB.
        if (size < written && suffixCrc(size) == crc) return;
        throw new InvalidDataException($"gzip data incomplete or damaged: {_path} (read {written} bytes)");
    }
}
