/*
 * Guesses the text encoding and line break of a byte source from its first bytes: a BOM decides
 * (UTF-8, UTF-16 LE/BE, UTF-32 LE/BE); otherwise zero bytes in alternate positions mean UTF-16,
 * valid UTF-8 means UTF-8, and the Japanese code pages (Shift_JIS, EUC-JP) are tried before
 * Latin-1. The newline is whichever of CRLF, LF and CR occurs most in the sample.
 */
using System.Text;

namespace SolneRel.Core;

/// <summary>A detected encoding and the length of its BOM (0 when there is none).</summary>
public sealed record DetectedEncoding(Encoding Encoding, int BomLength)
{
    public bool IsUtf32 => Encoding.CodePage is 12000 or 12001;
    public bool IsUtf8 => Encoding.CodePage == 65001;
}

public static class EncodingDetector
{
    static EncodingDetector() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>Detects the encoding from at most <paramref name="sampleBytes"/> bytes at the start of <paramref name="source"/>.</summary>
    public static DetectedEncoding Detect(IByteSource source, int sampleBytes)
    {
        var sample = new byte[(int)Math.Min(sampleBytes, source.Length)];
        int n = ReadFully(source, 0, sample);
        return Detect(sample.AsSpan(0, n), n < sampleBytes);
    }

    /// <summary>Detects the encoding of <paramref name="head"/>; <paramref name="complete"/> says it is the whole file.</summary>
    public static DetectedEncoding Detect(ReadOnlySpan<byte> head, bool complete = false)
    {
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE, 0, 0])) return new(new UTF32Encoding(false, true), 4);
        if (head.StartsWith((ReadOnlySpan<byte>)[0, 0, 0xFE, 0xFF])) return new(new UTF32Encoding(true, true), 4);
        if (head.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) return new(new UTF8Encoding(true), 3);
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) return new(new UnicodeEncoding(false, true), 2);
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) return new(new UnicodeEncoding(true, true), 2);

        if (head.Length >= 4)
        {
            // UTF-16 without BOM: ASCII text leaves every other byte zero.
            int evenZero = 0, oddZero = 0;
            for (int i = 0; i + 1 < head.Length; i += 2)
            {
                if (head[i] == 0) evenZero++;
                if (head[i + 1] == 0) oddZero++;
            }
            int pairs = head.Length / 2;
            if (oddZero > pairs * 0.4 && evenZero < pairs * 0.05) return new(new UnicodeEncoding(false, false), 0);
            if (evenZero > pairs * 0.4 && oddZero < pairs * 0.05) return new(new UnicodeEncoding(true, false), 0);
        }

        if (System.Text.Unicode.Utf8.IsValid(complete ? head : TrimPartialUtf8(head))) return new(Utf8NoBom, 0);
        foreach (var cp in (int[])[932, 51932])
        {
            var strict = Encoding.GetEncoding(cp, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            try
            {
                // The sample may end inside a double-byte character; one byte less is tried too.
                strict.GetCharCount(head);
                return new(Encoding.GetEncoding(cp), 0);
            }
            catch (DecoderFallbackException) when (!complete && head.Length > 1)
            {
                try { strict.GetCharCount(head[..^1]); return new(Encoding.GetEncoding(cp), 0); }
                catch (DecoderFallbackException) { }
            }
            catch (DecoderFallbackException) { }
        }
        return new(Encoding.Latin1, 0);
    }

    /// <summary>The line break most used in the first <paramref name="sampleBytes"/> bytes (LF when there is none).</summary>
    public static NewlineStyle DetectNewline(IByteSource source, int sampleBytes)
    {
        var sample = new byte[(int)Math.Min(sampleBytes, source.Length)];
        int n = ReadFully(source, 0, sample);
        var detected = Detect(sample.AsSpan(0, n), n < sampleBytes);
        return DetectNewline(sample.AsSpan(0, n), detected.Encoding);
    }

    /// <summary>The line break most used in <paramref name="bytes"/> decoded as <paramref name="encoding"/>.</summary>
    public static NewlineStyle DetectNewline(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        int unit = encoding.CodePage switch { 1200 or 1201 => 2, 12000 or 12001 => 4, _ => 1 };
        bool be = encoding.CodePage is 1201 or 12001;
        long crlf = 0, lf = 0, cr = 0;
        int prev = -1;
        for (int i = 0; i + unit - 1 < bytes.Length; i += unit)
        {
            int c = 0;
            for (int k = 0; k < unit; k++)
                c |= bytes[i + k] << (8 * (be ? unit - 1 - k : k));
            if (c == '\n') { if (prev == '\r') { crlf++; cr--; } else lf++; }
            else if (c == '\r') cr++;
            prev = c;
        }
        if (crlf > 0 && crlf >= lf && crlf >= cr) return NewlineStyle.Crlf;
        if (cr > lf) return NewlineStyle.Cr;
        return NewlineStyle.Lf;
    }

    /// <summary>The encoding for a decoding the user picked; Auto gives null (keep the detected one).</summary>
    public static Encoding? EncodingOf(TextDecoding decoding) => decoding switch
    {
        TextDecoding.Utf8 => Utf8NoBom,
        TextDecoding.Utf16Le => new UnicodeEncoding(false, false),
        TextDecoding.Utf16Be => new UnicodeEncoding(true, false),
        TextDecoding.ShiftJis => Encoding.GetEncoding(932),
        TextDecoding.EucJp => Encoding.GetEncoding(51932),
        TextDecoding.Latin1 => Encoding.Latin1,
        _ => null,
    };

    /// <summary>Drops an incomplete UTF-8 sequence at the end of a sample cut from a longer file.</summary>
    private static ReadOnlySpan<byte> TrimPartialUtf8(ReadOnlySpan<byte> s)
    {
        for (int back = 1; back <= 3 && back <= s.Length; back++)
        {
            byte b = s[^back];
            if ((b & 0xC0) == 0x80) continue;            // continuation byte: look further back
            int need = b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 1;
            return need > back ? s[..^back] : s;
        }
        return s;
    }

    internal static int ReadFully(IByteSource source, long offset, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = source.Read(offset + total, buffer[total..]);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }
}
