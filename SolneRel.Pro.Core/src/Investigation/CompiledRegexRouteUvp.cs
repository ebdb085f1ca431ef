using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Decides whether a command-line regex search should be handed to the companion viewer.
/// </summary>
public static class CompiledRegexRouteUvp
{
    /// <summary>
    /// True when the run is interpreted, the handoff is not disabled, and
    /// <see cref="Wants(IReadOnlyList{string})"/> accepts the arguments.
    /// </summary>
    public static bool ForUvp(IReadOnlyList<string> argv)
        => SolneRel.Core.Cli.CompiledRegexRoute.Interpreted &&
           !SolneRel.Core.Cli.CompiledRegexRoute.HandoffDisabled("UVP_NO_HANDOFF") &&
           Wants(argv);

    /// <summary>
    /// Whether the invocation names an input file and carries a regex search
    /// large enough to be handed on.
    /// </summary>
    public static bool Wants(IReadOnlyList<string> argv)
    {
        CliInvocation? inv = CliCommandLine.Parse(argv).Invocation;
        // Reading from no file, or an empty file argument, never hands off.
        if (inv is not { File.Length: > 0 })
        {
            return false;
        }

        List<GrepStage> grep = inv.Spec.Stages.OfType<GrepStage>().ToList();
        List<GrepStage> regexes = grep.Where(g => g.Regex).ToList();

        List<GrepStage> perLine = regexes
            .Where(g => SolneRel.Core.Cli.CompiledRegexRoute.ScansEveryLine(
                g.Pattern, g.IgnoreCase))
            .ToList();
        // Any regex that scans every line hands off once the text reaches 256 MiB (268435456
        // bytes), unless the skeleton index already decides every such pattern.
        if (perLine.Count > 0)
        {
            return TextBytesOf(inv.File, inv.Ignore) >= 268435456L
                && !DecidedBySkeleton(inv.File, perLine);
        }

        // Otherwise only a single plain file qualifies, and at least one regex must show dense
        // lookahead clues within an 8 MiB (8388608-byte) sample.
        return !SolneRel.Core.Cli.FileSet.IsMultiple(inv.File)
            && !ZipEntrySpec.Contains(inv.File)
            && regexes.Count > 0
            && TextBytesOf(inv.File, inv.Ignore) >= 268435456L
            && regexes.Any(g => SolneRel.Core.Cli.CompiledRegexRoute.LookaheadCluesAreDense(
                inv.File, g.Pattern, g.IgnoreCase, 8388608));
    }

    /// <summary>
    /// True only when every given pattern is decided by the skeleton of the index beside the spec;
    /// an empty list gives true.
    /// </summary>
    private static bool DecidedBySkeleton(string spec, IReadOnlyList<GrepStage> regexes)
    {
        string uwvz = InvestigationIo.IndexPathFor(spec);
        return regexes.All(g => ParallelSearchService.SkeletonDecidesLines(uwvz, g.Pattern, regex: true));
    }

    /// <summary>
    /// The text bytes weighed against the size threshold: for a
    /// <c>.uwvz</c> the logical lengths recorded in its metadata.
    /// </summary>
    private static long TextBytesOf(string spec, SolneRel.Core.Cli.IgnoreOptions ignore)
    {
        // A single plain file is sized directly, falling back to an estimate when it is not a
        // .uwvz.
        if (!SolneRel.Core.Cli.FileSet.IsMultiple(spec) && !ZipEntrySpec.Contains(spec))
        {
            return SizeOf(spec) ?? SolneRel.Core.Cli.CompiledRegexRoute.Estimate(spec);
        }

        string uwvz = InvestigationIo.IndexPathFor(spec);
        // For file sets and zip entries, an existing index's recorded logical total is preferred
        // over expanding the spec.
        if (File.Exists(uwvz) && SizeOf(uwvz) is { } logical)
        {
            return logical;
        }

        return SolneRel.Core.Cli.CompiledRegexRoute.TextBytes(
            ZipEntrySpec.Expand(spec, ignore).Files, SizeOf);
    }

    /// <summary>
    /// Returns null for an ordinary file so callers fall back to their own estimate; a zip entry is
    /// estimated from its archive path.
    /// </summary>
    private static long? SizeOf(string path)
    {
        if (ZipEntrySpec.IsEntrySpec(path))
        {
            return SolneRel.Core.Cli.CompiledRegexRoute.Estimate(ZipEntrySpec.Split(path).Item1);
        }

        if (!path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        SidecarMetadata? meta = SidecarMetadata.Read(path);
        // Yields null when the metadata cannot be read.
        return meta?.Sources.Sum(s => s.LogicalLength);
    }
}
