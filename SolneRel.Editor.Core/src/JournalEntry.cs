/*
 * One record of the edit journal kept in the .ewvz: an edit, or an undo/redo pointing back at one.
 * A mutable value type on purpose: a redo copies the entry it targets and restamps the copy's
 * Seq, Kind and TargetSeq, leaving the entry kept on the undo/redo stacks as it was.
 */
namespace SolneRel.Editor.Core;

/// <summary>
/// A journaled piece-table edit. The field order is the on-disk order of a journal record
/// (<see cref="EwvzFile"/>).
/// </summary>
/// <param name="Seq">1-based, rising record number.</param>
/// <param name="Op">Insert, Delete or Replace.</param>
/// <param name="Kind">Edit, or an Undo/Redo of the record <paramref name="TargetSeq"/> names.</param>
/// <param name="TargetSeq">The Seq an Undo or Redo targets; 0 for an Edit.</param>
/// <param name="Offset">Where the edit sits in the document as it was when it was made.</param>
/// <param name="Length">Bytes removed.</param>
/// <param name="EditSrcOffset">Start of the new bytes in the .ewvz data log.</param>
/// <param name="EditLen">Length of the new bytes.</param>
/// <param name="UndoSrcOffset">Start of the removed bytes stashed in the data log.</param>
/// <param name="UndoLen">Length of the stashed bytes.</param>
/// <param name="BatchId">0 for an edit on its own; otherwise the id of the group it undoes with.</param>
public record struct JournalEntry(
    long Seq, JournalOp Op, JournalKind Kind, long TargetSeq,
    long Offset, long Length,
    long EditSrcOffset, long EditLen,
    long UndoSrcOffset, long UndoLen,
    long BatchId);
