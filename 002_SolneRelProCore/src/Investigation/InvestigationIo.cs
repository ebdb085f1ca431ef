/*
 * Opening inputs for an investigation. OpenUwvzOnly opens a .uwvz on its own, read-only: it never
 * looks at or opens the original file and never writes beside it. The line index comes from the
 * .uwvz (or is built in memory), and a merged .uwvz gets its per-file map. Other members of this
 * class (for the documents side) live in another part.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

public static partial class InvestigationIo
{
    /// <summary>The .uwvz at <paramref name="uwvzPath"/>, indexed; throws when it cannot be opened.</summary>
    public static OpenedInput OpenUwvzOnly(string uwvzPath)
    {
        var session = ProDocuments.OpenUwvzOnly(uwvzPath)
            ?? throw new InvalidDataException("この .uwvz は開けません: " + uwvzPath);
        try
        {
            if (!session.IsIndexed)
                session.BuildIndexAsync().GetAwaiter().GetResult();
            if (!session.IsIndexed)
                throw new InvalidDataException("この .uwvz の行を数えられません: " + uwvzPath);
            return new OpenedInput(session, MergedSourceMap.For(session, uwvzPath, SidecarMetadata.Read(uwvzPath)?.Sources));
        }
        catch
        {
            session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }
}

/// <summary>An opened input: its session and, for a merged .uwvz, the per-file map.</summary>
public sealed class OpenedInput(DocumentSession session, MergedSourceMap? map)
{
    public DocumentSession Session { get; } = session;

    public MergedSourceMap? Map { get; } = map;

    /// <summary>The inner-file index of a line, so sequences and blocks stay inside one file; null for one file.</summary>
    public Func<long, int>? PartOf() => Map is { } m ? m.IndexOf : null;
}
