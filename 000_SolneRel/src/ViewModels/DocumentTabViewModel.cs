/*
 * One open file in the main view: its session, path and title, its index progress for the tab
 * header, its highlighter set, and the close command that asks the main model to close it.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolneRel.Core;

namespace SolneRel.ViewModels;

public partial class DocumentTabViewModel : ObservableObject
{
    public DocumentTabViewModel(MainViewModel owner, DocumentSession session, string filePath)
    {
        Session = session;
        FilePath = filePath;
        _title = Path.GetFileName(filePath);
        CloseCommand = new RelayCommand(() => owner.RequestClose(this));
    }

    public DocumentSession Session { get; }

    public string FilePath { get; }

    [ObservableProperty] private string _title;
    /// <summary>Index progress, 0 to 1, shown in the header while <see cref="IsLoading"/>.</summary>
    [ObservableProperty] private double _loadProgress;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _canClose = true;
    /// <summary>The highlighter set this tab shows, or null for the configured one.</summary>
    [ObservableProperty] private string? _highlighterSetId;
    /// <summary>True for a merged file's own tab (its sources may open in tabs of their own).</summary>
    [ObservableProperty] private bool _isResultMain;

    public ICommand CloseCommand { get; }
}
