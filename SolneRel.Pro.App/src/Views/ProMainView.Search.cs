/*
 * The main view's task progress and search tools: a progress window that shows only when a task
 * outlasts a short pre-roll, the end of a search handed over by uvg, the uvg command line of the
 * current search, and the colour label that the text view asks for.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Services;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    /// <summary>A task shorter than this shows no progress window.</summary>
    private static readonly TimeSpan Preroll = TimeSpan.FromMilliseconds(400);

    /// <summary>Follows a task: after the pre-roll a progress window shows what <paramref name="poll"/> reports; Cancel calls <paramref name="cancel"/>.</summary>
    private void BeginTaskProgress(string label, Func<(double Fraction, string Detail)> poll, Action? cancel)
    {
        EndTaskProgress(null, null);
        _prerollElapsed = TimeSpan.Zero;
        _prerollLabel = label;
        var tick = TimeSpan.FromMilliseconds(100);
        _taskTicker = new DispatcherTimer { Interval = tick };
        _taskTicker.Tick += (_, _) =>
        {
            var (fraction, detail) = poll();
            _prerollElapsed += tick;
            if (_taskWindow is null && _prerollElapsed >= Preroll && TopLevel.GetTopLevel(this) is Window owner)
            {
                _taskWindow = new EditProgressWindow(_prerollLabel ?? label, cancel, Ja);
                _taskWindow.Closed += (s, _) => { if (ReferenceEquals(_taskWindow, s)) _taskWindow = null; };
                _taskWindow.Show(owner);
            }
            _taskWindow?.Report(fraction, detail);
        };
        _taskTicker.Start();
    }

    /// <summary>Ends the followed task: the window closes, the message shows in the status bar, then <paramref name="then"/> runs.</summary>
    private void EndTaskProgress(string? message, Action? then)
    {
        _taskTicker?.Stop();
        _taskTicker = null;
        _prerollLabel = null;
        var window = _taskWindow;
        _taskWindow = null;
        window?.Finish(null, Ja);
        if (message is not null) SetTransientStatus(message);
        then?.Invoke();
    }

    /// <summary>Shows the uvg command line that runs the current search (and its stages) on the active file, with Copy.</summary>
    private void OpenCommandLine()
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var tab = _vm?.ActiveTab;
        var pattern = (_vm?.SearchText ?? "").Trim();
        string options;
        if (pattern.Length > 0 && ParseIfCommand(pattern) is { } q)
            options = SolneRel.Pro.Core.CommandQueryParser.OptionText(q);
        else
        {
            var flags = new List<string>();
            if (_vm?.SearchIgnoreCase == true) flags.Add("-i");
            if (_vm?.SearchIsRegex == true) flags.Add("-E");
            options = Quote(pattern.Length > 0 ? pattern : ".") + (flags.Count > 0 ? " " + string.Join(' ', flags) : "");
        }
        var line = "uvg " + options + (tab is null ? "" : " " + Quote(tab.FilePath));
        var text = new TextBox { Text = line, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace") };
        var copy = new Button { Content = EditT("コピー", "Copy") };
        var window = new Window
        {
            Title = EditT("コマンドライン", "Command line"),
            Width = 620,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 8,
                Children = { new TextBlock { Text = EditT("同じ検索を端末で:", "The same search in a terminal:") }, text, copy },
            },
        };
        copy.Click += async (_, _) => { if (window.Clipboard is { } cb) await cb.SetTextAsync(line); };
        window.Show(owner);
    }

    private static SolneRel.Pro.Core.CommandQuery? ParseIfCommand(string pattern)
    {
        if (!SolneRel.Pro.Core.CommandQueryParser.LooksLikeCommand(pattern)) return null;
        var parsed = SolneRel.Pro.Core.CommandQueryParser.Parse(pattern, 8);
        return parsed.Ok ? parsed.Query : null;
    }

    /// <summary>A word as the shell reads it back: in double quotes unless it has only letters, digits and - _ . / = : , + @ %.</summary>
    internal static string Quote(string s) =>
        s.Length > 0 && s.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '/' or '=' or ':' or ',' or '+' or '@' or '%') ? s : "\"" + s.Replace("\"", "\\\"") + "\"";

    /// <summary>The view's colour label: the selected text gets a rule in the tab's highlighter set.</summary>
    private void OnColorLabelRequested(object? sender, ColorLabelEventArgs e)
    {
        var set = ActiveHlSet();
        set.Rules.RemoveAll(r => r.Pattern == e.Text && !r.IsRegex);
        set.Rules.Add(new HlRule(e.Text, e.Color.ToString()));
        ProApp.Settings.Save();
        ApplyHighlighter();
    }
}
