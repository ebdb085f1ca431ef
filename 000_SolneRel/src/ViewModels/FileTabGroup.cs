/*
 * The tabs of one merged file: the merged tab itself and up to seven of its source files opened
 * in tabs of their own (eight tabs in all). Decide says what a request to show source file N does.
 */
namespace SolneRel.ViewModels;

public enum FileOpenAction
{
    /// <summary>The source already has a tab: switch to it.</summary>
    ActivateExisting,
    /// <summary>Seven sources are open in tabs already: open no more.</summary>
    RefuseFull,
    /// <summary>Open the source in a new tab.</summary>
    OpenNewTab,
    /// <summary>Show the source's first line inside the merged tab.</summary>
    JumpInMerged,
}

public sealed class FileTabGroup<TTab> where TTab : class
{
    /// <summary>Source tabs a group holds beside its merged tab.</summary>
    public const int MaxSources = 7;
    private readonly Dictionary<int, TTab> _tabs = new();

    public FileTabGroup(TTab main) => Main = main;

    public TTab Main { get; }

    public int Count => _tabs.Count;

    public FileOpenAction Decide(int index, bool inTab)
    {
        if (!inTab) return FileOpenAction.JumpInMerged;
        if (_tabs.ContainsKey(index)) return FileOpenAction.ActivateExisting;
        return _tabs.Count >= MaxSources ? FileOpenAction.RefuseFull : FileOpenAction.OpenNewTab;
    }

    public TTab TabOf(int index) => _tabs[index];

    public bool IsOpen(int index) => _tabs.ContainsKey(index);

    public void Add(int index, TTab tab) => _tabs[index] = tab;

    /// <summary>Forgets a closed source tab.</summary>
    public bool Remove(TTab tab)
    {
        foreach (var (k, v) in _tabs)
            if (ReferenceEquals(v, tab)) return _tabs.Remove(k);
        return false;
    }
}
