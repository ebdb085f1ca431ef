/*
 * The newline convention a transcoded source had (SourceEncoding.Newline) as a fold tag.
 */
namespace SolneRel.Pro.Core;

public static class NewlineFolding
{
    /// <summary>"Crlf" → CrLf, "Cr" → Cr; LF, unknown, "Lfcr" and "Mixed" (no single fold restores them) → None.</summary>
    public static NewlineFold FromName(string? name) => name switch
    {
        "Crlf" => NewlineFold.CrLf,
        "Cr" => NewlineFold.Cr,
        _ => NewlineFold.None,
    };
}
