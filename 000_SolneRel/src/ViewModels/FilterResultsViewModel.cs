/*
 * The results list of one session's search: a row per hit line (number and text), read in
 * batches as the search finds more. Opening a row jumps the main view there; the current row
 * follows the main view's hit navigation.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolneRel.Controls;
using SolneRel.Core;

namespace SolneRel.ViewModels;

/// <summary>One hit line: its start offset, 0-based line, label and text.</summary>
public sealed record ResultRow(long Offset, long Line, string Label, string Text);

public partial class FilterResultsViewModel : ObservableObject, IDisposable
{
    /// <summary>Rows kept at most; the rest are counted only.</summary>
    public const int MaxRows = 100_000;
    private readonly Action<long> _openOffset;
    private readonly int _batch;
    private DocumentSession? _session;
    private int _built;
    private bool _pending;
    private Func<long, string>? _lineLabel;

    /// <param name="openOffset">Runs when a row is opened (double-click or Enter).</param>
    /// <param name="batch">Rows read per step, so a long list fills without holding the window.</param>
    public FilterResultsViewModel(Action<long> openOffset, int batch)
    {
        _openOffset = openOffset;
        _batch = Math.Max(1, batch);
    }

    public ObservableCollection<ResultRow> Rows { get; } = new();

    [ObservableProperty] private ResultRow? _selectedRow;
    [ObservableProperty] private string _summary = "";

    /// <summary>Allows the extract options (export of the hit lines) in the results window.</summary>
    public bool AllowExtractOptions { get; set; }

    /// <summary>Labels a 0-based line (merged files number per source); null numbers from 1.</summary>
    public Func<long, string>? LineLabel
    {
        get => _lineLabel;
        set { _lineLabel = value; Rebuild(); }
    }

    public DocumentSession? Session => _session;

    /// <summary>True once every hit (up to <see cref="MaxRows"/>) has its row and the search has ended.</summary>
    public bool IsComplete => _session is { IsSearching: false } s && _built >= Math.Min(s.SearchHits.Count, MaxRows);

    public void SetSession(DocumentSession session)
    {
        if (_session is not null) _session.SearchUpdated -= OnSearchUpdated;
        _session = session;
        _session.SearchUpdated += OnSearchUpdated;
        Rebuild();
    }

    private void OnSearchUpdated(object? sender, EventArgs e) => Dispatcher.UIThread.Post(Extend);

    /// <summary>Reads every row again (after growth, a new search or new numbering).</summary>
    public void Rebuild()
    {
        Rows.Clear();
        _built = 0;
        Extend();
    }

    /// <summary>Adds rows for hits found since the last step, a batch at a time.</summary>
    private void Extend()
    {
        if (_session is null) return;
        var hits = _session.SearchHits;
        if (hits.Count < _built) { Rows.Clear(); _built = 0; }
        var loc = LineLocator.For(_session);
        int end = Math.Min(Math.Min(hits.Count, MaxRows), _built + _batch);
        for (; _built < end; _built++)
        {
            long line = loc.LineOf(hits[_built]);
            var read = loc.Read(loc.StartOfLine(line), 1);
            var text = read.Count > 0 ? read[0].Text : "";
            Rows.Add(new ResultRow(hits[_built], line, _lineLabel?.Invoke(line) ?? (line + 1).ToString("N0"), text));
        }
        Summary = hits.Count > MaxRows ? $"{MaxRows:N0}+ / {hits.Count:N0}" : $"{hits.Count:N0}";
        if (_built < Math.Min(hits.Count, MaxRows) && !_pending)
        {
            _pending = true;
            Dispatcher.UIThread.Post(() => { _pending = false; Extend(); }, DispatcherPriority.Background);
        }
    }

    /// <summary>Makes the row holding <paramref name="offset"/> current.</summary>
    public void SetCurrentOffset(long offset) =>
        SelectedRow = Rows.LastOrDefault(r => r.Offset <= offset) ?? Rows.FirstOrDefault();

    public void Open(ResultRow row) => _openOffset(row.Offset);

    public void Dispose()
    {
        if (_session is not null) _session.SearchUpdated -= OnSearchUpdated;
        _session = null;
        Rows.Clear();
    }
}
