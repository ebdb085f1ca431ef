/*
 * The piece table as last written to the .ewvz: the pieces in document order and the Seq of the
 * last journal record they already contain. A reference type, so "no snapshot" is null.
 */
namespace SolneRel.Editor.Core;

/// <summary>A saved piece table; replay of the journal resumes after <paramref name="Seq"/>.</summary>
public sealed record PieceSnapshot(long Seq, IReadOnlyList<Piece> Pieces);
