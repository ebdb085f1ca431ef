using System.Text.RegularExpressions;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>Applies the mask stages of a pipeline to output text: each rule's
/// pattern is replaced by its replacement, in order.</summary>
public sealed class OutputMasker
{
    private readonly (Regex Pattern, string Replacement)[] _rules;

    /// <summary>
    /// Patterns compile when the masker is built, so an invalid pattern throws here rather than on
    /// the first Apply; Check reports that in advance.
    /// </summary>
    public OutputMasker(IEnumerable<MaskStage> masks)
        => _rules = masks.Select(m => (Compile(m.Pattern), m.Replacement)).ToArray();

    /// <summary>The masker for a spec's mask stages, or null when it has none.</summary>
    public static OutputMasker? For(PipelineSpec spec)
    {
        // Mask stages keep their order in the spec, and later rules see earlier rules'
        // replacements.
        var masks = spec.Stages.OfType<MaskStage>().ToList();
        return masks.Count > 0 ? new OutputMasker(masks) : null;
    }

    /// <summary>Applies every rule to <paramref name="text"/>.</summary>
    public string Apply(string text)
    {
        foreach (var (pattern, replacement) in _rules)
            text = pattern.Replace(text, replacement);
        return text;
    }

    /// <summary>Null when <paramref name="pattern"/> compiles; otherwise the error
    /// message in Japanese and English.</summary>
    public static (string, string)? Check(string pattern)
    {
        try
        {
            // Check uses the same normalisation and options as the masker, so a pattern it accepts
            // compiles in the constructor as well.
            Compile(pattern);
            return null;
        }
        catch (ArgumentException e)
        {
            return ($"-mask の式が正規表現として正しくありません: {pattern}（{e.Message}）",
                    $"The -mask pattern is not a valid regex: {pattern} ({e.Message})");
        }
    }

    private static Regex Compile(string pattern)
        => new(RegexDialect.Normalize(pattern), RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
