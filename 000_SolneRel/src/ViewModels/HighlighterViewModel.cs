/*
 * The highlighter window's model over the saved sets: choose a set, add a set, add or remove a
 * rule (text, colour, regex). Every change raises Changed so the main view previews it live.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolneRel.Services;

namespace SolneRel.ViewModels;

public partial class HighlighterViewModel : ObservableObject
{
    /// <summary>
    /// The config edited in place: the sets shown are the same objects it holds, so added sets and
    /// added or removed rules change it at once, not on Apply.
    /// </summary>
    private readonly HighlighterConfig _cfg;

    public HighlighterViewModel(HighlighterConfig cfg)
    {
        _cfg = cfg;
        foreach (var s in cfg.Sets) Sets.Add(s);
        // The set whose Id matches ActiveSetId, else the first, else null when there are none. It
        // is written to the field, so OnSelectedSetChanged does not run here: no Changed fires
        // during construction, and LoadRules must be called by hand.
        _selectedSet = cfg.Sets.Find(s => s.Id == cfg.ActiveSetId) ?? cfg.Sets.FirstOrDefault();
        LoadRules();
    }

    public event EventHandler? Changed;

    public ObservableCollection<HlSet> Sets { get; } = new();
    public ObservableCollection<HlRule> Rules { get; } = new();

    [ObservableProperty] private HlSet? _selectedSet;
    [ObservableProperty] private string _newPattern = "";
    [ObservableProperty] private string _newColor = "#FFCC80";
    [ObservableProperty] private bool _newIsRegex;

    /// <summary>
    /// Palette offered in the colour combo; the default NewColor is its first entry.
    /// </summary>
    public static IReadOnlyList<string> Colors { get; } = new[] { "#FFCC80", "#FFF176", "#A5D6A7", "#90CAF9", "#F48FB1", "#CE93D8", "#EF9A9A" };

    partial void OnSelectedSetChanged(HlSet? value)
    {
        // Choosing a set also makes it the config's active one, or clears that when the choice
        // becomes null.
        _cfg.ActiveSetId = value?.Id;
        LoadRules();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void LoadRules()
    {
        Rules.Clear();
        if (SelectedSet is null) return;
        foreach (var r in SelectedSet.Rules) Rules.Add(r);
    }

    public void AddSet(string name)
    {
        // The id is a new GUID as 32 hex digits without hyphens; selecting the set afterwards runs
        // OnSelectedSetChanged, which activates it and raises Changed.
        var set = new HlSet(Guid.NewGuid().ToString("N"), name, new List<HlRule>());
        _cfg.Sets.Add(set);
        Sets.Add(set);
        SelectedSet = set;
    }

    public void AddRule()
    {
        // An empty pattern or no chosen set adds nothing; after adding, only the pattern is
        // cleared, so the colour and regex flag carry over to the next rule.
        if (SelectedSet is null || string.IsNullOrEmpty(NewPattern)) return;
        var rule = new HlRule(NewPattern, NewColor, NewIsRegex);
        SelectedSet.Rules.Add(rule);
        Rules.Add(rule);
        NewPattern = "";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveRule(HlRule rule)
    {
        if (SelectedSet is null) return;
        SelectedSet.Rules.Remove(rule);
        Rules.Remove(rule);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The chosen set compiled for the view.</summary>
    public CompiledHighlighter Compile() =>
        CompiledHighlighter.Build(SelectedSet ?? new HlSet("", "", new List<HlRule>()));
}
