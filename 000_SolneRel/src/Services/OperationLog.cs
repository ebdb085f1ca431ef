/*
 * The record of the last operations (open, search, save, ...) shown in the status bar: the newest
 * as a summary, the last few in the tooltip. Each entry holds its text in both languages.
 */
namespace SolneRel.Services;

public static class OperationLog
{
    private const int Keep = 20;
    private static readonly List<(DateTime At, string Ja, string En)> Entries = new();

    /// <summary>Raised after an entry is added (on the thread that added it).</summary>
    public static event Action? Changed;

    public static void Add(string ja, string en)
    {
        lock (Entries)
        {
            Entries.Add((DateTime.Now, ja, en));
            if (Entries.Count > Keep) Entries.RemoveAt(0);
        }
        Changed?.Invoke();
    }

    /// <summary>The newest entry, or an empty text.</summary>
    public static string Summary(bool ja)
    {
        lock (Entries)
        {
            if (Entries.Count == 0) return "";
            var e = Entries[^1];
            return $"{e.At:HH:mm:ss} {(ja ? e.Ja : e.En)}";
        }
    }

    /// <summary>The recorded entries, newest first, one a line; null when there are none.</summary>
    public static string? Tip(bool ja)
    {
        lock (Entries)
        {
            if (Entries.Count == 0) return null;
            return string.Join("\n", Entries.AsEnumerable().Reverse().Select(e => $"{e.At:HH:mm:ss} {(ja ? e.Ja : e.En)}"));
        }
    }
}
