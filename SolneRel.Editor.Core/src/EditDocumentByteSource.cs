/*
 * The edited (composed) document as a base IByteSource: what the display session and the encoding
 * detector read. The length is read live, so the display sees each edit once told of it.
 */
using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>Reads an <see cref="EditDocument"/> through the base byte-source shape. Does not own it.</summary>
public sealed class EditDocumentByteSource(EditDocument doc) : IByteSource
{
    /// <inheritdoc/>
    public long Length => doc.TotalLength;

    /// <inheritdoc/>
    public int Read(long offset, Span<byte> buffer) => doc.Read(offset, buffer);

    /// <summary>The document belongs to its edit session, so there is nothing to release here.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
