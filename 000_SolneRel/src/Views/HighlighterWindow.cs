/*
 * The highlighter window: pick or add a rule set, add rules (text or regex and a colour) and
 * remove them while the main view previews; Apply keeps the choice, Cancel (or closing) reverts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SolneRel.Localization;
using SolneRel.Services;
using SolneRel.ViewModels;

namespace SolneRel.Views;

public sealed class HighlighterWindow : Window
{
    /// <summary>
    /// Set only by Apply, so the Closed handler can tell an applied close from every other way of
    /// closing.
    /// </summary>
    private bool _done;

    public HighlighterWindow(HighlighterViewModel vm)
    {
        DataContext = vm;
        bool ja = Localizer.Instance.IsJapanese;
        // Picks the Japanese or English text once, while the window is built.
        string T(string j, string e) => ja ? j : e;
        Title = T("ハイライター", "Highlighter");
        Width = 520;
        Height = 420;

        var sets = new ComboBox { ItemsSource = vm.Sets, MinWidth = 200, DisplayMemberBinding = new Binding(nameof(HlSet.Name)) };
        sets.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(HighlighterViewModel.SelectedSet)) { Mode = BindingMode.TwoWay });
        var newSet = new Button { Content = T("セットを追加", "Add set") };
        // Names count on from the current total, e.g. with two sets the new one is "Set 3".
        newSet.Click += (_, _) => vm.AddSet(T("セット ", "Set ") + (vm.Sets.Count + 1));
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { sets, newSet } };

        var pattern = new TextBox { Watermark = T("強調する文字列", "Text to highlight"), MinWidth = 200 };
        pattern.Bind(TextBox.TextProperty, new Binding(nameof(HighlighterViewModel.NewPattern)) { Mode = BindingMode.TwoWay });
        // Items are hex strings, so the selected item bound to NewColor is the string itself; the
        // template shows each as a swatch.
        var color = new ComboBox { ItemsSource = HighlighterViewModel.Colors, ItemTemplate = SwatchTemplate() };
        color.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(HighlighterViewModel.NewColor)) { Mode = BindingMode.TwoWay });
        var regex = new CheckBox { Content = T("正規表現", "Regex") };
        regex.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(HighlighterViewModel.NewIsRegex)) { Mode = BindingMode.TwoWay });
        var add = new Button { Content = T("追加", "Add") };
        add.Click += (_, _) => vm.AddRule();
        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { pattern, color, regex, add } };

        var rules = new ListBox
        {
            ItemsSource = vm.Rules,
            ItemTemplate = new FuncDataTemplate<HlRule>((r, _) =>
            {
                var row = new DockPanel();
                var remove = new Button { Content = "×", Padding = new Thickness(6, 0) };
                // The template can be handed a null item, so every use of r is guarded.
                remove.Click += (_, _) => { if (r is not null) vm.RemoveRule(r); };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // A colour that fails to parse is shown on a transparent background instead of
                // throwing.
                row.Children.Add(new Border
                {
                    Background = r is not null && Color.TryParse(r.Color, out var c) ? new SolidColorBrush(c) : Brushes.Transparent,
                    Padding = new Thickness(4, 1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = r is null ? "" : r.Pattern + (r.IsRegex ? "  (regex)" : "") },
                });
                return row;
            }),
        };

        var apply = new Button { Content = T("適用", "Apply"), IsDefault = true };
        // _done is set before Close so that the Closed handler sees an apply and does not also
        // raise Cancelled.
        apply.Click += (_, _) => { _done = true; Applied?.Invoke(); Close(); };
        var cancel = new Button { Content = T("キャンセル", "Cancel"), IsCancel = true };
        // Cancel only closes; Cancelled is raised from the Closed handler because _done is still
        // false, the same path as closing the window by its frame.
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { apply, cancel } };

        var root = new DockPanel { Margin = new Thickness(10) };
        // The docked parts are added before the rules list because a DockPanel's last child fills
        // the space left over.
        foreach (var (c, dock) in new (Control, Dock)[] { (top, Dock.Top), (addRow, Dock.Top), (buttons, Dock.Bottom) })
        {
            DockPanel.SetDock(c, dock);
            c.Margin = new Thickness(0, 0, 0, 8);
            root.Children.Add(c);
        }
        root.Children.Add(rules);
        Content = root;
        // Closing without Apply counts as Cancel.
        Closed += (_, _) => { if (!_done) Cancelled?.Invoke(); };
    }

    /// <summary>
    /// The window only signals the outcome; the rule edits have already gone into the config, so
    /// keeping or reverting them is up to whoever sets these.
    /// </summary>
    public Action? Applied { get; set; }
    public Action? Cancelled { get; set; }

    /// <summary>
    /// A 40 by 14 block of the colour, transparent when the hex does not parse.
    /// </summary>
    private static FuncDataTemplate<string> SwatchTemplate() => new((hex, _) => new Border
    {
        Width = 40,
        Height = 14,
        Background = hex is not null && Color.TryParse(hex, out var c) ? new SolidColorBrush(c) : Brushes.Transparent,
    });
}
