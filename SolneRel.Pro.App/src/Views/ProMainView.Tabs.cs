/*
 * Routes a request to show one source file of a merged tab and builds, in code, the tab strip's
 * panel and header templates plus two small progress adapters. OpenMergedSourceAsync finds the tab
 * that owns the session and fetches or creates that session's FileTabGroup in _mergedGroups. It
 * asks the group which action to take, then activates a tab, shows a status message, opens a new
 * tab or jumps inside the merged tab. The header templates bind by property name to whatever data
 * context each tab item carries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SolneRel.Core;
using SolneRel.Localization;
using SolneRel.Pro.Core;
using SolneRel.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
    /// <summary>Progress that calls the callback directly on the reporting thread; the callback itself posts to the UI thread.</summary>
    private sealed class ThreadSafeProgress : System.IProgress<double>
    {
        private readonly Action<double> _onReport; public ThreadSafeProgress(Action<double> onReport) { _onReport = onReport; }
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is captured or posted here, so the callback runs
        /// synchronously on whichever thread calls Report.
        /// </summary>
        public void Report(double value) => _onReport(value);
    }
    /// <summary>Detailed edit progress (EditProgress), forwarded the same way.</summary>
    private sealed class ThreadSafeDetail : System.IProgress<SolneRel.Editor.Core.EditProgress>
    {
        private readonly Action<SolneRel.Editor.Core.EditProgress> _onReport; public ThreadSafeDetail(Action<SolneRel.Editor.Core.EditProgress> onReport) { _onReport = onReport; }
        public void Report(SolneRel.Editor.Core.EditProgress value) => _onReport(value);
    }

    /// <summary>Opens one source file of a merged tab: switches to an existing tab, refuses when the tab limit is reached,
    /// opens it in its own tab, or jumps to its first line inside the merged tab.</summary>
    private async Task OpenMergedSourceAsync(DocumentSession session, MergedSourceMap map, int index, bool inTab)
    {
        // The tab is matched by reference identity of its session; if there is no match or no view
        // model, the method returns without refreshing the file list.
        var main = _vm?.Tabs.FirstOrDefault(t => ReferenceEquals(t.Session, session));
        if (main == null) return;

        // One group per session is created on first use and then reused, so later calls see the
        // tabs opened earlier.
        if (!_mergedGroups.TryGetValue(session, out var group))
            _mergedGroups[session] = group = new FileTabGroup<DocumentTabViewModel>(main);

        // The merged tab is activated before jumping so TextView shows its content; the same
        // action is handed to OpenSourceInTabAsync.
        Action jump = () =>
        {
            if (_vm.ActiveTab != main) _vm.ActiveTab = main;
            TextView.JumpToLine(map.FirstLineOf(index));
            TextView.Focus();
        };

        switch (group.Decide(index, inTab))
        {
            case FileOpenAction.ActivateExisting:
                _vm.ActiveTab = group.TabOf(index);
                break;
            case FileOpenAction.RefuseFull:
                // Only a transient message is shown; no tab is opened and nothing is jumped to.
                SetTransientStatus(L.Format("TabsFull", 8, FileTabGroup<DocumentTabViewModel>.MaxSources));
                break;
            case FileOpenAction.OpenNewTab:
                await OpenSourceInTabAsync(session, map, index, main, group, jump);
                break;
            default:
                // Any other decision stays inside the merged tab and moves to the source's first
                // line there.
                jump();
                break;
        }
        // Runs after every branch, including after the awaited tab open completes.
        _fileListWindow?.Refresh();
    }

    private static readonly FuncTemplate<Panel?> TabItemsPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Orientation is set at template priority, as a value produced by a template would be,
        // rather than as a local value.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    private static readonly FuncDataTemplate<object> TabHeaderTemplate = new((_, _) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
        };
        panel.Bind(ToolTip.TipProperty, new Binding("FilePath"));

        var title = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Uv_Text"));
        panel.Children.Add(title);

        var progress = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // P0 renders a fraction as a whole percentage, so 0.42 shows as about 42 percent in the
        // current culture's format.
        progress.Bind(TextBlock.TextProperty, new Binding("LoadProgress") { StringFormat = "{0:P0}" });
        progress.Bind(TextBlock.ForegroundProperty, progress.GetResourceObservable("Uv_Text"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        panel.Children.Add(progress);

        var close = new Button
        {
            Content = "×",
            Padding = new Avalonia.Thickness(4, 0, 4, 0),
            MinWidth = 0,
            Background = Brushes.Transparent,
        };
        close.Bind(TemplatedControl.ForegroundProperty, close.GetResourceObservable("Uv_Text"));
        // The localized tip comes back as a binding when the extension is given its target, so it
        // follows language changes; ApplyLocalized supplies that target.
        ApplyLocalized(close, ToolTip.TipProperty, "TipCloseTabX");
        close.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        // Tabs whose CanClose is false show no close button.
        close.Bind(Visual.IsVisibleProperty, new Binding("CanClose"));
        panel.Children.Add(close);

        return panel;
    });

    /// <summary>
    /// A plain title with no progress or close button.
    /// </summary>
    private static readonly FuncDataTemplate<object> TabTitleTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Uv_Text"));
        return text;
    });
}
