/*
 * Turns the UTF-8 text of a transcoded .uwvz back into the encoding its source was in, chunk by
 * chunk (a character cut at a chunk's end waits for the next one). Characters the encoding can't
 * hold become '?' and are counted, so an export can ask before it writes a lossy file. Line
 * endings are left as they are: a transcoded text keeps its source's breaks.
 */
using System.Text;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class Utf8Restorer
{
    private readonly Decoder _utf8 = new UTF8Encoding(false, false).GetDecoder();
    private readonly Encoding _encoding;
    private readonly Encoder _target;
    private readonly CountingFallback _fallback = new();

    /// <summary>A restorer to <paramref name="encoding"/> (its Name is a .NET encoding name or code page number).</summary>
    public Utf8Restorer(SourceEncoding encoding)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            _encoding = int.TryParse(encoding.Name, out int codePage)
                ? Encoding.GetEncoding(codePage, _fallback, DecoderFallback.ReplacementFallback)
                : Encoding.GetEncoding(encoding.Name, _fallback, DecoderFallback.ReplacementFallback);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException($"unknown source encoding \"{encoding.Name}\"", ex);
        }
        _target = _encoding.GetEncoder();
        Bom = TextTranscoder.BomBytes(encoding.Bom);
    }

    /// <summary>The source's byte-order mark, written before the text; empty when it had none.</summary>
    public byte[] Bom { get; }

    /// <summary>Characters that the source encoding could not hold (written as '?').</summary>
    public long Unrepresentable => _fallback.Count;

    /// <summary>
    /// The encoding recorded for the primary source of <paramref name="uwvzPath"/>; null for UTF-8
    /// text, a file without metadata, or no path.
    /// </summary>
    public static SourceEncoding? EncodingOf(string? uwvzPath)
    {
        if (uwvzPath is null) return null;
        try { return SidecarMetadata.Read(uwvzPath)?.PrimarySource?.Encoding; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// The next UTF-8 chunk in the source encoding. <paramref name="final"/> flushes what an earlier
    /// chunk left unfinished.
    /// </summary>
    public ReadOnlyMemory<byte> Restore(ReadOnlySpan<byte> utf8Chunk, bool final = false)
    {
        var chars = new char[_utf8.GetCharCount(utf8Chunk, final)];
        int nChars = _utf8.GetChars(utf8Chunk, chars, final);
        // Sized for the worst case rather than counted first, so the fallback runs (and counts) once.
        var bytes = new byte[_encoding.GetMaxByteCount(nChars)];
        int n = _target.GetBytes(chars.AsSpan(0, nChars), bytes, final);
        return bytes.AsMemory(0, n);
    }

    /// <summary>Replaces each character the encoding can't hold with '?' and counts it.</summary>
    private sealed class CountingFallback : EncoderFallback
    {
        public long Count;

        public override int MaxCharCount => 1;

        public override EncoderFallbackBuffer CreateFallbackBuffer() => new Buffer(this);

        private sealed class Buffer(CountingFallback owner) : EncoderFallbackBuffer
        {
            private int _left;

            public override bool Fallback(char charUnknown, int index) => Replace();

            public override bool Fallback(char charUnknownHigh, char charUnknownLow, int index) => Replace();

            private bool Replace()
            {
                owner.Count++;
                _left = 1;
                return true;
            }

            public override char GetNextChar()
            {
                if (_left == 0) return '\0';
                _left--;
                return '?';
            }

            public override bool MovePrevious()
            {
                if (_left != 0) return false;
                _left = 1;
                return true;
            }

            public override int Remaining => _left;

            public override void Reset() => _left = 0;
        }
    }
}
