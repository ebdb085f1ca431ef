/*
 * A small window for a long task (a search, an edit, an index rebuild): its label, a bar, a detail
 * line and Cancel. When the task ends it shows the finished message with an OK button, or closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SolneRel.Pro.App.Views;

public sealed class EditProgressWindow : Window
{
    private readonly TextBlock _label = new() { FontWeight = Avalonia.Media.FontWeight.SemiBold };
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 1, Height = 14 };
    private readonly TextBlock _detail = new();
    private readonly Button _button = new() { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90 };
    private Action? _cancel;
    private bool _finished;

    public EditProgressWindow(string label, Action? cancel, bool ja)
    {
        Title = label;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _label.Text = label;
        _cancel = cancel;
        _button.Content = ja ? "キャンセル" : "Cancel";
        _button.IsEnabled = cancel is not null;
        _button.Click += (_, _) =>
        {
            if (_finished) { Close(); return; }
            _cancel?.Invoke();
            _button.IsEnabled = false;
        };
        Content = new StackPanel { Margin = new Thickness(14), Spacing = 8, Children = { _label, _bar, _detail, _button } };
        // Closing the window while the task runs cancels it.
        Closing += (_, _) => { if (!_finished) _cancel?.Invoke(); };
    }

    public bool IsFinished => _finished;

    public void Report(double fraction, string detail)
    {
        if (_finished) return;
        _bar.IsIndeterminate = fraction <= 0;
        _bar.Value = Math.Clamp(fraction, 0, 1);
        _detail.Text = detail;
    }

    /// <summary>Shows the finished message with OK (the user closes it), or closes at once without one.</summary>
    public void Finish(string? message, bool ja)
    {
        _finished = true;
        if (message is null) { Close(); return; }
        _bar.IsIndeterminate = false;
        _bar.Value = 1;
        _detail.Text = message;
        _button.Content = "OK";
        _button.IsEnabled = true;
        _button.IsDefault = true;
    }
}
