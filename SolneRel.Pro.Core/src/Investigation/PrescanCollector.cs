/*
 * Collects keyword-scan hits as line starts and line numbers, keeping decoded text only while a
 * byte budget lasts, and ToPrescan copies them into a Prescan. Either method frees the lists on
 * out-of-memory before rethrowing.
 */
namespace SolneRel.Pro.Core.Investigation;

using System.Text;

/// <summary>
/// Accumulates the text-column keyword scan, bounding both hit count and the
/// text bytes buffered for display.
/// </summary>
sealed class PrescanCollector(int maxHits, Encoding encoding)
{
    private readonly List<long> _hits = [], _lines = [];
    private readonly List<string> _texts = [];
    private readonly int _maxHits = maxHits;
    private readonly Encoding _encoding = encoding;
    /// <summary>
    /// 512 MiB; each kept text costs its byte length plus 32.
    /// </summary>
    private long _textBudget = 512L << 20;
    private bool _keepTexts = true;
    public bool OverLimit { get; private set; }

    public void Add(long line, long lineStart, ReadOnlySpan<byte> text)
    {
        // A cap of zero or less means no cap; past it, hits are dropped and only flagged.
        if (_maxHits > 0 && _hits.Count >= _maxHits)
        {
            OverLimit = true;
            return;
        }
        try
        {
            _hits.Add(lineStart);
            _lines.Add(line);
            if (!_keepTexts)
                return;
            _textBudget -= text.Length + 32;
            if (_textBudget < 0)
            {
                // All texts are dropped, not just this one, so ToPrescan returns either every text
                // or null.
                _keepTexts = false;
                _texts.Clear();
                return;
            }
            _texts.Add(_encoding.GetString(text));
        }
        catch (OutOfMemoryException) { Release(); throw; }
    }

    public Prescan ToPrescan(bool truncated, double seconds)
    {
        try
        {
            // Truncated if the caller says so or any hit was dropped.
            return new Prescan([.. _hits], [.. _lines],
                !_keepTexts ? null : [.. _texts], truncated || OverLimit, seconds);
        }
        catch (OutOfMemoryException) { Release(); throw; }
    }

    private void Release()
    {
        _hits.Clear(); _hits.TrimExcess();
        _lines.Clear(); _lines.TrimExcess();
        _texts.Clear(); _texts.TrimExcess();
    }
}
