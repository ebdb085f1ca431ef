/*
 * The fold tag of a recorded line-ending convention (SourceEncoding.Newline).
 */
namespace SolneRel.Pro.Core;

public static class NewlineFolding
{
    /// <summary>
    /// The fold of a convention name: "Crlf" and "Cr" fold to themselves; "Lf", "Lfcr", "Mixed"
    /// and an unknown (null) convention fold nothing.
    /// </summary>
    public static NewlineFold FromName(string? name) => name switch
    {
        "Crlf" => NewlineFold.CrLf,
        "Cr" => NewlineFold.Cr,
        _ => NewlineFold.None,
    };
}
