/*
 * What a search looks for, and the one place a search pattern becomes a Regex: plain text is
 * escaped, ignore-case is culture-invariant. A bad pattern throws ArgumentException
 * (RegexParseException derives from it), which the callers catch.
 */
using System.Text.RegularExpressions;

namespace SolneRel.Core;

/// <summary>A search: the pattern, whether it is a regular expression, whether case is ignored.</summary>
/// <param name="Prebuilt">A Regex already made for this search; when set, <see cref="SearchService.BuildRegex"/> returns it as is.</param>
public sealed record SearchOptions(string Pattern, bool UseRegex, bool IgnoreCase, Regex? Prebuilt = null);

public static class SearchService
{
    /// <summary>The Regex that finds <paramref name="options"/>' pattern in one line of text.</summary>
    public static Regex BuildRegex(SearchOptions options)
    {
        if (options.Prebuilt is { } made) return made;
        ArgumentException.ThrowIfNullOrEmpty(options.Pattern);
        var pattern = options.UseRegex ? options.Pattern : Regex.Escape(options.Pattern);
        var flags = RegexOptions.CultureInvariant;
        if (options.IgnoreCase) flags |= RegexOptions.IgnoreCase;
        return new Regex(pattern, flags);
    }
}
