/*
 * Hands the editor's composed line index to the display session, so the viewer's line lookups,
 * line count and newline style follow the edited bytes (DocumentSession.UseLineIndex).
 */
using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>Editor-side bridge into the base <see cref="DocumentSession"/>.</summary>
public static class ComposedSessionInterop
{
    /// <summary>Makes <paramref name="display"/> read its lines through <paramref name="index"/>, split by <paramref name="newline"/>.</summary>
    public static void InjectIndex(DocumentSession display, ComposedLineIndex index, NewlineStyle newline)
        => display.UseLineIndex(index, newline);
}
