/*
 * The highlighter: named sets of rules, each rule a pattern and a colour. The settings keep the
 * sets and the set chosen last; a compiled set gives the coloured spans of a line of text.
 */
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace SolneRel.Services;

/// <summary>One rule: text (or a regex) and the background colour its matches get.</summary>
public sealed record HlRule(string Pattern, string Color, bool IsRegex = false, bool IgnoreCase = true);

/// <summary>A named set of rules.</summary>
public sealed record HlSet(string Id, string Name, List<HlRule> Rules);

public sealed class HighlighterConfig
{
    public List<HlSet> Sets { get; set; } = new();
    public string? ActiveSetId { get; set; }
}

/// <summary>A set's rules made ready to colour lines; a rule whose pattern does not compile is left out.</summary>
public sealed class CompiledHighlighter
{
    private readonly List<(Regex Regex, IBrush Brush)> _rules = new();

    public static CompiledHighlighter Build(HlSet set)
    {
        var c = new CompiledHighlighter();
        foreach (var r in set.Rules)
        {
            if (string.IsNullOrEmpty(r.Pattern) || !Color.TryParse(r.Color, out var color)) continue;
            try
            {
                var rx = new Regex(r.IsRegex ? r.Pattern : Regex.Escape(r.Pattern),
                    r.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromMilliseconds(200));
                c._rules.Add((rx, new SolidColorBrush(color)));
            }
            catch (ArgumentException) { }
        }
        return c;
    }

    public int Count => _rules.Count;

    /// <summary>The spans of <paramref name="line"/> the rules colour, in rule order.</summary>
    public IEnumerable<(int Start, int Length, IBrush Brush)> Spans(string line)
    {
        foreach (var (rx, brush) in _rules)
        {
            MatchCollection ms;
            try { ms = rx.Matches(line); _ = ms.Count; }
            catch (RegexMatchTimeoutException) { continue; }
            foreach (Match m in ms)
                if (m.Length > 0) yield return (m.Index, m.Length, brush);
        }
    }
}
