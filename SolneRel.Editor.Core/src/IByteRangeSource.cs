using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// The bytes a piece's <see cref="PieceSource.Original"/> part streams from, decompressed or
/// not -- handed a piece's <see cref="Piece.SrcOffset"/>, the source answers that many bytes
/// into <i>the document as the writer encoded it</i>, never the file's own compressed byte
/// offsets.
/// </summary>
public interface IByteRangeSource
{
    /// <summary>Absolute document length in bytes.</summary>
    long Length { get; }

    /// <summary>
    /// Fills <paramref name="buffer"/> with the document bytes starting at
    /// <paramref name="offset"/> — possibly fewer than the buffer holds when
    /// <paramref name="offset"/> is near the end — and returns how many were written. May
    /// return fewer than <paramref name="buffer"/>.Length even mid-document; a direct ranged
    /// read does not necessarily fill every buffer it's handed the way a streaming read does.
    /// </summary>
    int Read(long offset, Span<byte> buffer);

    /// <summary>Count of '\n' (0x0A) bytes in the document in [<paramref name="offset"/>, <paramref name="offset"/> + <paramref name="length"/>).</summary>
    long CountNewlines(long offset, long length);

    /// <summary>
    /// Absolute byte offset just past the <paramref name="n"/>th (1-based) newline at or after
    /// <paramref name="offset"/>, capped at <paramref name="offset"/> + <paramref name="length"/>
    /// when fewer than <paramref name="n"/> remain.
    /// </summary>
    long OffsetAfterNthNewline(long offset, long length, long n);
}

/// <summary>
/// Append-only backing for the edit store. Nothing overwrites or removes a previously stored
/// byte — an undone edit still has its inserted bytes here.
/// </summary>
public interface IEditStore : IByteRangeSource
{
    /// <summary>Appends <paramref name="bytes"/> and returns the offset they were written at.</summary>
    long Append(ReadOnlySpan<byte> bytes);
}

/// <summary>
/// A seek table of ascending absolute byte offsets, one every <see cref="BlockLines"/> newlines.
/// </summary>
public interface ILineCheckpoints
{
    /// <summary>Newlines per checkpointed block.</summary>
    int BlockLines { get; }

    /// <summary>Number of entries.</summary>
    int CheckpointCount { get; }

    /// <summary>Entry <paramref name="k"/>'s byte offset.</summary>
    long GetCheckpoint(int k);
}
