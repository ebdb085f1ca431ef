/*
 * Wraps a sequential text source so that each block it reads is also pushed into a
 * PushedByteSource, while position, length, sources, metadata and CRC checks go straight to the
 * wrapped source.
 */
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>読み取ったバイトを、そのまま別の受け口（tee）にも流す読み取り元。読み終わりや失敗も tee に伝える。</summary>
internal sealed class TeeTextSource(ISequentialTextSource inner, PushedByteSource tee) : ISequentialTextSource, IAsyncDisposable
{
    public int ReadBlock(Span<byte> dest)
    {
        int n;
        // A failed read completes the tee with that exception before rethrowing it, so the tee's
        // reader sees the error too.
        try { n = inner.ReadBlock(dest); }
        catch (Exception ex) { tee.Complete(ex); throw; }
        // Only the bytes actually read go to the tee, and a zero-byte read ends it normally.
        if (n > 0) { tee.Push(dest[..n]); } else { tee.Complete(null); }
        return n;
    }
    public long CompressedPosition => inner.CompressedPosition;
    public long CompressedLength => inner.CompressedLength;
    public SidecarSource? Source => inner.Source;
    public IReadOnlyList<SidecarSource> AllSources => inner.AllSources;
    public JsonObject? ExtraMetadata => inner.ExtraMetadata;
    public bool NeedsWholeCrc => inner.NeedsWholeCrc;
    public void VerifyComplete(long written, uint wholeCrc, Func<long, uint> suffixCrc)
        => inner.VerifyComplete(written, wholeCrc, suffixCrc);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
