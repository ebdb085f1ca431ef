/*
 * An input opened for an investigation (InvestigationIo.OpenUwvzOnly): its session and, for a
 * merged .uwvz, the per-file map.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>An opened input: its session and, for a merged .uwvz, the per-file map.</summary>
public sealed class OpenedInput(DocumentSession session, MergedSourceMap? map)
{
    public DocumentSession Session { get; } = session;

    public MergedSourceMap? Map { get; } = map;

    /// <summary>The inner-file index of a line, so sequences and blocks stay inside one file; null for one file.</summary>
    public Func<long, int>? PartOf() => Map is { } m ? m.IndexOf : null;
}
