/*
 * What the main view needs of the Filter Results window until its full layout is brought in: the
 * constructor over a session's results model, the jump back into the main view, merged-file
 * numbering and the list of merged files. It shows the hit lines; double-click or Enter jumps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolneRel.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public partial class DrillDownWindow : Window
{
    private readonly FilterResultsViewModel _results;
    private readonly ListBox _list;
    private readonly string _title;

    public DrillDownWindow(DocumentSession session, FilterResultsViewModel vm, bool proUnlocked)
    {
        _results = vm;
        Session = session;
        ProUnlocked = proUnlocked;
        DataContext = vm;
        bool ja = SolneRel.Localization.Localizer.Instance.IsJapanese;
        Title = _title = ja ? "検索結果" : "Filter Results";
        Width = 880;
        Height = 580;
        var summary = new TextBlock { Margin = new Thickness(8, 6) };
        summary.Bind(TextBlock.TextProperty, new Binding(nameof(FilterResultsViewModel.Summary)) { StringFormat = ja ? "{0} 件" : "{0} hits" });
        var files = new Button { Content = ja ? "ファイル一覧" : "Files", IsVisible = false, Margin = new Thickness(8, 4) };
        files.Click += (_, _) => ShowMergedFiles?.Invoke();
        var top = new DockPanel { Children = { files, summary } };
        DockPanel.SetDock(files, Dock.Right);
        DockPanel.SetDock(top, Dock.Top);
        var list = _list = new ListBox
        {
            ItemsSource = vm.Rows,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
            ItemTemplate = new FuncDataTemplate<ResultRow>((r, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = r is null ? "" : LineLabel?.Invoke(r.Line) ?? r.Label, MinWidth = 70, Foreground = Brushes.Gray },
                    new TextBlock { Text = r?.Text ?? "" },
                },
            }),
        };
        list.Bind(ListBox.SelectedItemProperty, new Binding(nameof(FilterResultsViewModel.SelectedRow)) { Mode = BindingMode.TwoWay });
        void Open()
        {
            if (list.SelectedItem is not ResultRow r) return;
            if (JumpTo is { } jump) jump(r.Offset); else vm.Open(r);
        }
        list.DoubleTapped += (_, _) => Open();
        list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Open(); e.Handled = true; } };
        Content = new DockPanel { Children = { top, list } };
        Opened += (_, _) => files.IsVisible = ShowMergedFiles is not null;
    }

    public DocumentSession Session { get; }

    /// <summary>True once every hit has its row and the search has ended.</summary>
    public bool ResultsComplete => _results.IsComplete;

    /// <summary>
    /// Applies a command query's later stages to the rows: -grep keeps (or with -v drops) matching lines,
    /// -head and -tail keep the first or last N, -uniq keeps the first line of each key; the others are named
    /// in the title as not applied here.
    /// </summary>
    public void ApplyStages(IReadOnlyList<PipelineStage> stages)
    {
        IEnumerable<ResultRow> rows = _results.Rows.ToList();
        var skipped = new List<string>();
        foreach (var stage in stages)
        {
            switch (stage)
            {
                case GrepStage g:
                    var rx = SearchService.BuildRegex(new SearchOptions(g.Word ? @"\b" + (g.Regex ? g.Pattern : System.Text.RegularExpressions.Regex.Escape(g.Pattern)) + @"\b" : g.Pattern, g.Regex || g.Word, g.IgnoreCase));
                    rows = rows.Where(r => rx.IsMatch(r.Text) != g.Invert);
                    break;
                case HeadStage h: rows = rows.Take(h.Count); break;
                case TailStage t: rows = rows.TakeLast(t.Count); break;
                case UniqStage u:
                    var key = new System.Text.RegularExpressions.Regex(u.KeyPattern);
                    rows = rows.DistinctBy(r => key.Match(r.Text) is { Success: true } m ? m.Value : r.Text);
                    break;
                default: skipped.Add(stage.Describe()); break;
            }
        }
        var list = rows.ToList();
        _list.ItemsSource = list;
        Title = _title + " - " + string.Join(" ", stages.Select(s => s is GrepStage ? "-grep " + s.Describe() : s.Describe())) + $"  ({list.Count:N0})"
            + (skipped.Count > 0 ? "  [" + string.Join(", ", skipped) + "]" : "");
    }

    public bool ProUnlocked { get; }

    /// <summary>Shows an offset in the main view (double-click or Enter on a row).</summary>
    public Action<long>? JumpTo { get; set; }

    /// <summary>Labels a 0-based line (merged files number per source).</summary>
    public Func<long, string>? LineLabel { get; set; }

    /// <summary>The index of the merged file a 0-based line belongs to.</summary>
    public Func<long, int>? PartOf { get; set; }

    /// <summary>The merged file and the 0-based line inside it of a 0-based line.</summary>
    public Func<long, (string Name, long Line)>? Locate { get; set; }

    /// <summary>Opens the list of merged files.</summary>
    public Action? ShowMergedFiles { get; set; }
}
