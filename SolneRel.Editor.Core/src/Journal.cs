namespace SolneRel.Editor.Core;

/// <summary>
/// The three kinds of .uwvz journal record.
/// </summary>
/// <remarks>
/// The journal is append-only: an undo appends an <see cref="Undo"/> record naming the edit
/// record to retract, and a redo of that same edit appends its own <see cref="Redo"/> record.
/// </remarks>
public enum JournalKind : byte
{
    /// <summary>
    /// An original edit record; undo and redo records point back to one of these.
    /// </summary>
    Edit = 0,
    /// <summary>Retracts an earlier edit record.</summary>
    Undo = 1,
    /// <summary>Reapplies a record retracted by an earlier <see cref="Undo"/>.</summary>
    Redo = 2,
}

/// <summary>What a journaled piece-table edit did.</summary>
public enum JournalOp : byte
{
    /// <summary>Bytes added.</summary>
    Insert = 1,

    /// <summary>Bytes removed.</summary>
    Delete = 2,

    /// <summary>One record covering a delete and its matching insert.</summary>
    Replace = 3,
}

/// <summary>The two stores a piece's bytes can come from.</summary>
public enum PieceSource : byte
{
    /// <summary>The original document this edit session was opened from.</summary>
    Original = 0,

    /// <summary>Bytes this session inserted into its own append-only edit store.</summary>
    Edit = 1,
}
