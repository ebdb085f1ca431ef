/*
 * The optional extra sections of a .uwvz (see the layout on SidecarBuilder): where they are kept,
 * whether they may be written, and the readers of the two kinds the byte source offers its views
 * (SkeletonIndex for kind 1, BlockMarks.Index for kind 2). No section builder is part of this
 * build, so nothing starts beside a sidecar build and nothing is appended after it; the readers
 * find the sections that a file carries.
 */
namespace SolneRel.Pro.Core.Skeleton;

public static class ExtraSections
{
    /// <summary>Never write sections (the MCP server only reads).</summary>
    public static bool SkipCreate { get; set; }

    /// <summary>The file that holds the sections of <paramref name="uwvzPath"/>: the .uwvz itself.</summary>
    public static string PathFor(string uwvzPath) => uwvzPath;

    /// <summary>
    /// Starts building sections from the source while the sidecar is written; null when none is
    /// built (sections off, or no section builder).
    /// </summary>
    public static IDisposable? StartFromSource(string sourcePath, string uwvzPath, CancellationToken ct) => null;

    /// <summary>Appends what <paramref name="pending"/> built to the new sidecar; nothing when it is null.</summary>
    public static void AfterCreate(string uwvzPath, IDisposable? pending, CancellationToken ct)
    {
        if (pending is not null) AfterCreate(uwvzPath, ct);
    }

    /// <summary>Builds the sections of a finished sidecar from its own blocks, when they are wanted.</summary>
    public static void AfterCreate(string uwvzPath, CancellationToken ct)
    {
        if (Wanted(uwvzPath)) EnsureFor(uwvzPath, ct);
    }

    /// <summary>True when sections may be written and a kind this build makes is missing; no kind is made here.</summary>
    public static bool Wanted(string uwvzPath) => false;

    /// <summary>Builds the wanted sections now; with no section builder there is nothing to add.</summary>
    public static void EnsureFor(string uwvzPath, CancellationToken ct) => ct.ThrowIfCancellationRequested();

    /// <summary>The section of <paramref name="kind"/> stored for <paramref name="key"/>, if any.</summary>
    internal static UwvzExtras.Entry? Find(string uwvzPath, UwvzExtras.Key key, int kind)
    {
        foreach (var e in UwvzExtras.Read(PathFor(uwvzPath), key))
            if (e.Kind == kind) return e;
        return null;
    }
}

/// <summary>The skeleton section (kind 1) of a .uwvz: where its gzipped archive lies in the file.</summary>
public sealed class SkeletonIndex : IDisposable
{
    private SkeletonIndex(UwvzExtras.Entry section) => Section = section;

    /// <summary>Where the section lies in <see cref="ExtraSections.PathFor"/>'s file.</summary>
    public UwvzExtras.Entry Section { get; }

    /// <summary>The skeleton of <paramref name="uwvzPath"/> for its current block layout; null when it has none.</summary>
    public static SkeletonIndex? TryOpen(string uwvzPath, UwvzExtras.Key key) =>
        ExtraSections.Find(uwvzPath, key, UwvzExtras.KindSkeleton) is { } e ? new SkeletonIndex(e) : null;

    public void Dispose() { }
}

/// <summary>Block marks of a .uwvz (kind 2).</summary>
public static class BlockMarks
{
    /// <summary>The marks section of a .uwvz: where its layer lies in the file.</summary>
    public sealed class Index : IDisposable
    {
        private Index(UwvzExtras.Entry section) => Section = section;

        /// <summary>Where the section lies in <see cref="ExtraSections.PathFor"/>'s file.</summary>
        public UwvzExtras.Entry Section { get; }

        /// <summary>The marks of <paramref name="uwvzPath"/> for its current block layout; null when it has none.</summary>
        public static Index? TryOpen(string uwvzPath, UwvzExtras.Key key) =>
            ExtraSections.Find(uwvzPath, key, UwvzExtras.KindMarks) is { } e ? new Index(e) : null;

        public void Dispose() { }
    }
}
