/*
 * The main view's model: the open tabs and the active one, the start screen's recent and
 * favourite files, the encoding choices, the search box state and the texts of the status bar.
 * Closing a tab is asked through CloseTabRequested; the view decides and removes the tab.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using SolneRel.Core;
using SolneRel.Services;

namespace SolneRel.ViewModels;

/// <summary>One entry of the encoding combo: a decoding and its name.</summary>
public sealed record EncodingOption(string Label, TextDecoding Value)
{
    public override string ToString() => Label;
}

public partial class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;

    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
        Tabs.CollectionChanged += OnTabsChanged;
        _selectedEncoding = EncodingOptions[0];
    }

    public ObservableCollection<DocumentTabViewModel> Tabs { get; } = new();

    [ObservableProperty] private DocumentTabViewModel? _activeTab;

    /// <summary>True while no tab is open: the start screen shows.</summary>
    public bool ShowStart => Tabs.Count == 0;

    public bool HasTabs => Tabs.Count > 0;

    public ObservableCollection<string> RecentFiles { get; } = new();
    public ObservableCollection<string> FavoriteFiles { get; } = new();

    public IReadOnlyList<EncodingOption> EncodingOptions { get; } = new EncodingOption[]
    {
        new("Auto", TextDecoding.Auto),
        new("UTF-8", TextDecoding.Utf8),
        new("Shift_JIS", TextDecoding.ShiftJis),
        new("EUC-JP", TextDecoding.EucJp),
        new("UTF-16 LE", TextDecoding.Utf16Le),
        new("UTF-16 BE", TextDecoding.Utf16Be),
        new("Latin-1", TextDecoding.Latin1),
    };

    [ObservableProperty] private EncodingOption _selectedEncoding;
    [ObservableProperty] private string? _searchText = "";
    [ObservableProperty] private bool _searchIsRegex;
    [ObservableProperty] private bool _searchIgnoreCase;
    [ObservableProperty] private string _searchInfo = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _encodingInfo = "";
    [ObservableProperty] private bool _isIndexing;

    public ObservableCollection<string> SearchHistory { get; } = new();
    public ObservableCollection<PredefinedFilter> PredefinedFilters { get; } = new();

    /// <summary>Raised by <see cref="RequestClose"/> (the tab's × and the menu); the view closes the tab.</summary>
    public event EventHandler<DocumentTabViewModel>? CloseTabRequested;

    public void RequestClose(DocumentTabViewModel tab) => CloseTabRequested?.Invoke(this, tab);

    /// <summary>Reads the start screen's lists from the settings again.</summary>
    public void RefreshStartLists()
    {
        RecentFiles.Clear();
        foreach (var p in _settings.RecentFiles) RecentFiles.Add(p);
        FavoriteFiles.Clear();
        foreach (var p in _settings.FavoriteFiles) FavoriteFiles.Add(p);
    }

    private void OnTabsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ShowStart));
        OnPropertyChanged(nameof(HasTabs));
    }
}
