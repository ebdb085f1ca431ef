/*
 * Turns text in a code page (Shift_JIS, EUC-JP, Latin-1, ...) into UTF-8 chunk by chunk, keeping
 * the decoder's state between chunks so a character split across reads comes out whole. It also
 * notes the line breaks it saw, for the source record (SourceEncoding.Newline).
 */
using System.Buffers;
using System.Text;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class Utf8Transcoder : IDisposable
{
    private readonly DetectedEncoding _from;
    private readonly Decoder _decoder;
    private readonly Encoder _encoder = new UTF8Encoding(false).GetEncoder();
    private byte[] _raw = [];
    private char[] _chars = [];
    private long _rawLength;
    private bool _ended, _skippedBom, _lastCr;
    private long _crlf, _lf, _cr;

    private Utf8Transcoder(DetectedEncoding from)
    {
        _from = from;
        _decoder = from.Encoding.GetDecoder();
    }

    public static Utf8Transcoder For(DetectedEncoding encoding) => new(encoding);

    /// <summary>What the text was converted from: encoding name, BOM, raw length and newline convention.</summary>
    public SourceEncoding EffectiveEncoding => new(_from.Encoding.WebName, 0, _rawLength, NewlineName());

    /// <summary>Reads up to <paramref name="maxBytes"/> raw bytes and writes them as UTF-8; writes nothing once the input has ended.</summary>
    public void Decode(IRawReader input, int maxBytes, IBufferWriter<byte> output)
    {
        if (_ended) return;
        if (_raw.Length < maxBytes) _raw = new byte[maxBytes];
        int n = 0;
        while (n < maxBytes)
        {
            int got = input.Read(_raw.AsSpan(n, maxBytes - n));
            if (got <= 0) { _ended = true; break; }
            n += got;
        }
        _rawLength += n;
        var raw = _raw.AsSpan(0, n);
        if (!_skippedBom)
        {
            _skippedBom = true;
            if (_from.BomLength > 0 && raw.Length >= _from.BomLength) raw = raw[_from.BomLength..];
        }
        int charCount = _decoder.GetCharCount(raw, flush: _ended);
        if (_chars.Length < charCount) _chars = new char[charCount];
        int chars = _decoder.GetChars(raw, _chars, flush: _ended);
        CountNewlines(_chars.AsSpan(0, chars));
        int bytes = _encoder.GetByteCount(_chars.AsSpan(0, chars), flush: _ended);
        if (bytes == 0) return;
        int written = _encoder.GetBytes(_chars.AsSpan(0, chars), output.GetSpan(bytes), flush: _ended);
        output.Advance(written);
    }

    private void CountNewlines(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
        {
            if (c == '\n') { if (_lastCr) { _crlf++; _cr--; } else _lf++; }
            else if (c == '\r') _cr++;
            _lastCr = c == '\r';
        }
    }

    private string? NewlineName()
    {
        int kinds = (_crlf > 0 ? 1 : 0) + (_lf > 0 ? 1 : 0) + (_cr > 0 ? 1 : 0);
        if (kinds == 0) return null;
        if (kinds > 1) return "Mixed";
        return _crlf > 0 ? "Crlf" : _cr > 0 ? "Cr" : "Lf";
    }

    public void Dispose()
    {
        _raw = [];
        _chars = [];
    }
}
