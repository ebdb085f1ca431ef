namespace SolneRel.Pro.Core.Investigation;

/// <summary>One output-pipeline stage (<c>-grep</c> / <c>-head</c> / <c>-tail</c> /
/// <c>-uniq</c> / <c>-seq</c> / <c>-sort</c>) as a typed value;
/// <see cref="Describe"/> renders it as its option form.</summary>
public abstract record PipelineStage
{
    /// <summary>One copy-pasteable option form of the stage.</summary>
    public abstract string Describe();
}

/// <summary>
/// <c>-grep</c> — keep the lines matching <paramref name="Pattern"/>. Flags:
/// <paramref name="IgnoreCase"/> = <c>-i</c>, <paramref name="Regex"/> = <c>-E</c>,
/// <paramref name="Word"/> = <c>-w</c>, <paramref name="Invert"/> = <c>-v</c>,
/// <paramref name="Context"/> = <c>-C N</c> (N lines around each match).
/// </summary>
public sealed record GrepStage(
    string Pattern, bool IgnoreCase = false, bool Regex = false,
    bool Word = false, bool Invert = false, int Context = 0) : PipelineStage
{
    /// <summary>
    /// Flags always follow the pattern in a fixed order, so equal stages render identically.
    /// </summary>
    public override string Describe()
    {
        var flags = new List<string>();
        if (IgnoreCase) flags.Add("-i");
        if (Regex) flags.Add("-E");
        if (Word) flags.Add("-w");
        if (Invert) flags.Add("-v");
        // Context 0 or less adds no flag, so a negative context renders like no context.
        if (Context > 0) flags.Add($"-C {Context}");
        // With no flags the output is just the pattern, with no trailing space.
        return flags.Count == 0 ? Pattern : $"{Pattern} {string.Join(' ', flags)}";
    }
}

/// <summary>
/// <c>-head N</c> — keep only the first <paramref name="Count"/> matching lines.
/// </summary>
public sealed record HeadStage(int Count) : PipelineStage
{
    public override string Describe() => $"-head {Count}";
}

/// <summary>
/// <c>-tail N</c> — keep only the last <paramref name="Count"/> matching lines.
/// </summary>
public sealed record TailStage(int Count) : PipelineStage
{
    public override string Describe() => $"-tail {Count}";
}

/// <summary>
/// <c>-uniq rule</c> — duplicate suppression, grouping lines by the key rule
/// <paramref name="KeyPattern"/>.
/// </summary>
public sealed record UniqStage(string KeyPattern) : PipelineStage
{
    /// <summary>
    /// The key rule is appended verbatim, with no quoting.
    /// </summary>
    public override string Describe() => "-uniq " + KeyPattern;
}

/// <summary>
/// <c>-sort &lt;key&gt;</c> — re-emit the result ordered by <paramref name="Key"/>
/// (<see cref="ByCount"/> / <see cref="ByValue"/>).
/// </summary>
public sealed record SortStage(string Key) : PipelineStage
{
    /// <summary>Sort key: by count.</summary>
    public const string ByCount = "count";

    /// <summary>Sort key: by value.</summary>
    public const string ByValue = "value";

    /// <summary>
    /// Key is rendered as given; nothing here restricts it to ByCount or ByValue.
    /// </summary>
    public override string Describe() => "-sort " + Key;
}

/// <summary>
/// <c>-seq w1,…,wn</c> — the word-sequence stage over <paramref name="Words"/>.
/// </summary>
public sealed record SeqStage(IReadOnlyList<string> Words) : PipelineStage
{
    /// <summary>
    /// Words are joined with commas and no spaces; a word containing a comma cannot be told apart
    /// once rendered.
    /// </summary>
    public override string Describe() => "-seq " + string.Join(',', Words);
}
