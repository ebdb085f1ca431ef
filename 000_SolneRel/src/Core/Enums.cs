/*
 * Small value types of the document engine: how a document ends its lines, which view a session
 * shows, how its file changed on disk since it was opened, and the decoding the user picked.
 */
namespace SolneRel.Core;

/// <summary>The line break a document uses (and that an edit inserts).</summary>
public enum NewlineStyle
{
    Lf,
    Crlf,
    Cr,
}

/// <summary>What a session shows: the source as it is, or the editor's composed (edited) bytes.</summary>
public enum ViewMode
{
    Source,
    Composed,
}

/// <summary>How the file under a session changed since it was opened.</summary>
public enum FileChange
{
    None,
    /// <summary>Grew at the end (a log being written).</summary>
    Appended,
    /// <summary>Became shorter.</summary>
    Truncated,
    /// <summary>Same length, newer timestamp: rewritten in place.</summary>
    Replaced,
    /// <summary>No longer there.</summary>
    Deleted,
}

/// <summary>The text decoding of a session: detected, or chosen by the user.</summary>
public enum TextDecoding
{
    Auto,
    Utf8,
    Utf16Le,
    Utf16Be,
    ShiftJis,
    EucJp,
    Latin1,
}

/// <summary>A byte source that can tell when more bytes arrived (a growing file).</summary>
public interface INotifyDataArrived
{
    event EventHandler? DataArrived;
}
