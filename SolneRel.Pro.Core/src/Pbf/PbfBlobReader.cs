/*
 * Walks an OpenStreetMap PBF stream block by block and decompresses block payloads. Read parses
 * each length-prefixed BlobHeader to get the block type and payload size, then returns the
 * still-encoded Blob bytes. Inflate is called separately on those bytes and dispatches to zlib or
 * zstd. The reader owns the stream and disposes it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.CompilerServices;

namespace SolneRel.Pro.Core.Pbf;

/// <summary>Sequential PbfBlob reader: yields blobs until EOF.</summary>
internal sealed class PbfBlobReader : IDisposable
{
    private Stream _stream;
    private readonly byte[] _length;

    public PbfBlobReader(Stream stream)
    {
        _stream = stream;
        _length = new byte[4];
    }

    /// <summary>The next blob, or false at a clean EOF; returns the payload raw (decompress separately).</summary>
    public bool Read(out PbfBlobKind kind, out byte[] blob)
    {
        kind = PbfBlobKind.Other;
        blob = Array.Empty<byte>();
        // Fewer than 4 bytes, including a partial prefix, count as end of stream. A header or blob
        // cut short later makes ReadExactly throw instead.
        if (_stream.ReadAtLeast(_length, 4, false) < 4) return false;
        int headerSize = ProtoReader.NetworkInt32(_length);
        if (headerSize <= 0 || headerSize > 64 * 1024 * 1024)
            throw new InvalidDataException("pbf: bad blob header size");
        var header = new byte[headerSize];
        _stream.ReadExactly(header);

        string type = "";
        int dataSize = 0;
        var r = new ProtoReader(header);
        // BlobHeader field 1 is the type string and field 3 the Blob size; all other fields are
        // skipped.
        while (r.Next(out int f, out int wt))
        {
            switch (f)
            {
                case 1:
                    type = Encoding.UTF8.GetString(r.Bytes());
                    break;
                case 3:
                    dataSize = r.Int32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        if (dataSize <= 0 || dataSize > 64 * 1024 * 1024)
            throw new InvalidDataException("pbf: bad blob size");
        blob = new byte[dataSize];
        _stream.ReadExactly(blob);

        // A missing or unknown type string gives Other, so callers can pass over those blocks.
        kind = type switch
        {
            "OSMHeader" => PbfBlobKind.Header,
            "OSMData" => PbfBlobKind.Data,
            _ => PbfBlobKind.Other,
        };
        return true;
    }

    /// <summary>Decompresses a blob per its Blob payload field.</summary>
    public static byte[] Inflate(ReadOnlySpan<byte> blob)
    {
        int rawSize = 0;
        var r = new ProtoReader(blob);
        // The raw size in field 2 only takes effect when it comes before the compressed field,
        // because reaching field 3 or 7 returns at once.
        while (r.Next(out int f, out int wt))
        {
            switch (f)
            {
                case 1: // raw
                    return r.Bytes().ToArray();
                case 2:
                    rawSize = r.Int32();
                    break;
                case 3: return Unzip(r.Bytes(), rawSize);
                case 7: return Unzstd(r.Bytes(), rawSize);
                case 4: throw new NotSupportedException("pbf: lzma-compressed blocks are not supported");
                case 5: throw new NotSupportedException("pbf: bzip2-compressed blocks are not supported");
                case 6: throw new NotSupportedException("pbf: lz4-compressed blocks are not supported");
                default:
                    r.Skip(wt);
                    break;
            }
        }
        throw new InvalidDataException("pbf: the blob has no data");
    }

    /// <summary>
    /// Inflates a zlib (RFC 1950) payload. Without a declared raw size the output
    /// is capped at 32 MiB; with one, a shorter result is reported as truncated.
    /// </summary>
    private static byte[] Unzip(ReadOnlySpan<byte> data, int rawSize)
    {
        // The buffer is the exact declared size, or 32 MiB when none was given. ReadAtLeast fills
        // it until it is full or the zlib stream ends.
        var output = new byte[rawSize > 0 ? rawSize : 32 * 1024 * 1024];
        using var input = new MemoryStream(data.ToArray(), writable: false);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        int total = zlib.ReadAtLeast(output, output.Length, false);
        if (rawSize > 0 && total != rawSize)
            throw new InvalidDataException($"pbf: block is truncated ({total}/{rawSize} bytes)");
        // With a declared size the buffer is returned whole; otherwise it is trimmed to the bytes
        // actually produced.
        return total == output.Length ? output : output[..total];
    }

    private static byte[] Unzstd(ReadOnlySpan<byte> data, int rawSize)
    {
        using var decompressor = new ZstdSharp.Decompressor();
        // The declared raw size, or 32 MiB when none was given, is passed as the cap on
        // decompressed output.
        return decompressor.Unwrap(data, rawSize > 0 ? rawSize : 32 * 1024 * 1024).ToArray();
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}
