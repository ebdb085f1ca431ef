/*
 * Builds the whole drill-down window in code rather than markup. A stage strip and several tool
 * bars stack down from the top, a command-line bar sits at the bottom, and a result area fills the
 * space left. Every control that other code must find is given a name and registered in one
 * NameScope through Named; that scope is attached to the window and completed only at the very end
 * of BuildLayout. Colors and icons are bound to theme resources through WithResource, so they
 * follow resource changes after the window is built. Small factory helpers keep bars, labels,
 * checks, buttons and lists styled alike.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using SolneRel.Localization;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Pro.App.Views;

public partial class DrillDownWindow : Window
{
    /// <summary>
    /// Creates and arranges every control; services is used only to resolve the localized
    /// close-button text and tooltip. Because the root DockPanel lays out children in the order
    /// they are added, the order of the Add calls below decides where each bar appears.
    /// </summary>
    private void BuildLayout(IServiceProvider services)
    {
        // Collects every named control; it is attached to the window and completed only after the
        // whole tree exists.
        var scope = new NameScope();
        // Yields null when the resource is missing or is not a FontFamily; the format box and
        // command line then keep their default font.
        var monoFont = this.FindResource("UvgMonoFont") as FontFamily;

        // Opening size is 880 by 580; the minimums stop the wrapping tool bars from being squeezed
        // below 560 by 300.
        Width = 880;
        Height = 580;
        MinWidth = 560;
        MinHeight = 300;

        // DockPanel fills its last child by default, so the result area must remain the last child
        // added to root or it would stop taking the leftover space.
        var root = new DockPanel();
        Content = root;

        // Stage strip
        var stagesRow = new DockPanel
        {
            Margin = new Thickness(6, 6, 6, 0),
            LastChildFill = true
        };
        DockPanel.SetDock(stagesRow, Dock.Top);
        root.Children.Add(stagesRow);

        // Hidden until other code shows it. It is docked right and added before the scroller, so
        // the scroller, as the last child, takes the remaining width.
        var mergedFilesButton = Named(scope, "MergedFilesButton", new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(8, 0, 0, 0),
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(mergedFilesButton, Dock.Right);
        stagesRow.Children.Add(mergedFilesButton);

        // Many stages scroll sideways instead of growing the strip; vertical scrolling is disabled
        // so the strip stays one row high.
        var stagesScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        stagesRow.Children.Add(stagesScroller);

        var stages = Named(scope, "Stages", new TabStrip());
        // This style is scoped to this TabStrip's items only. Setting MinHeight to 0 lets the
        // 4-pixel vertical padding, not the theme minimum, decide the tab height.
        var stageItemStyle = new Style(x => x.OfType<TabStripItem>());
        stageItemStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 16d));
        stageItemStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)));
        stageItemStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        stages.Styles.Add(stageItemStyle);
        stagesScroller.Content = stages;

        // Drill bar
        root.Children.Add(CreateBar(scope, "DrillBar", "Uv_F4F6F8", new Thickness(6, 6, 6, 4), out var drillItems));
        drillItems.Children.Add(CreateLabel(scope, "ModeLabel"));
        drillItems.Children.Add(Named(scope, "ModeBox", new ComboBox { Width = 150, SelectedIndex = 0 }));
        // MinimumPrefixLength 0 lets suggestions show even when the box is empty, and Contains
        // matches typed text anywhere in a suggestion, not only at its start.
        drillItems.Children.Add(Named(scope, "WordBox", new AutoCompleteBox
        {
            Width = 200,
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0
        }));
        // Only this check gets literal content here; the other three are created with no content.
        // None of these four is centered, unlike the checks in later bars.
        var regexBox = CreateCheck(scope, "RegexBox", false);
        regexBox.Content = "Regex";
        drillItems.Children.Add(regexBox);
        drillItems.Children.Add(CreateCheck(scope, "IgnoreCaseBox", false));
        drillItems.Children.Add(CreateCheck(scope, "WordMatchBox", false));
        drillItems.Children.Add(CreateCheck(scope, "InvertBox", false));

        // The 18 by 18 size usually means the bitmap is drawn scaled, so high-quality
        // interpolation keeps the icon smooth.
        var searchIcon = new Image { Width = 18, Height = 18 };
        RenderOptions.SetBitmapInterpolationMode(searchIcon, BitmapInterpolationMode.HighQuality);
        WithResource(searchIcon, Image.SourceProperty, "Icon_search");
        drillItems.Children.Add(Named(scope, "RunButton", new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            Content = searchIcon
        }));
        // The range 0 to 1 means progress is set as a fraction, for example 0.25 for a quarter
        // done. It starts hidden.
        drillItems.Children.Add(Named(scope, "DrillProgress", new ProgressBar
        {
            Width = 120,
            Minimum = 0,
            Maximum = 1,
            IsVisible = false
        }));
        drillItems.Children.Add(Named(scope, "CancelButton", new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            IsVisible = false
        }));
        drillItems.Children.Add(CreateLabel(scope, "DrillStatus"));

        // Tools row
        var toolsRow = Named(scope, "ToolsRow", new DockPanel
        {
            Margin = new Thickness(6, 0, 6, 4),
            LastChildFill = true
        });
        DockPanel.SetDock(toolsRow, Dock.Top);
        root.Children.Add(toolsRow);

        // Docked left; the tab strip, added after it, fills the rest of the row.
        var toolsToggle = Named(scope, "ToolsToggle", new ToggleButton
        {
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(toolsToggle, Dock.Left);
        WithResource(toolsToggle, TemplatedControl.ForegroundProperty, "Uv_Text");
        toolsRow.Children.Add(toolsToggle);

        var toolTabs = Named(scope, "ToolTabs", new TabStrip
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        var toolItemStyle = new Style(x => x.OfType<TabStripItem>());
        toolItemStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
        toolItemStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 3, 10, 3)));
        toolItemStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        // A style setter cannot use WithResource, which binds a single control instance, so a
        // dynamic resource reference is used instead. It resolves on each generated tab item.
        toolItemStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Uv_Text")));
        toolTabs.Styles.Add(toolItemStyle);
        toolsRow.Children.Add(toolTabs);

        // Tally bar
        root.Children.Add(CreateBar(scope, "TallyBar", "Uv_F4F6F8", new Thickness(6, 0, 6, 4), out var tallyItems));
        tallyItems.Children.Add(CreateLabel(scope, "TallyLabel"));
        tallyItems.Children.Add(Named(scope, "TallyBox", new AutoCompleteBox
        {
            Width = 240,
            VerticalAlignment = VerticalAlignment.Center,
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0
        }));
        tallyItems.Children.Add(CreateLabel(scope, "TallyTopLabel"));
        // Top count defaults to 20, ranges 1 to 1000, steps by 10, and FormatString "0" shows it
        // without decimals.
        tallyItems.Children.Add(Named(scope, "TallyTopBox", new NumericUpDown
        {
            Value = 20,
            Minimum = 1,
            Maximum = 1000,
            Increment = 10,
            FormatString = "0",
            Width = 120,
            VerticalAlignment = VerticalAlignment.Center
        }));
        tallyItems.Children.Add(CreateButton(scope, "TallyButton"));
        // The CSV and back buttons start hidden through the visible argument; only the run button
        // is visible at first.
        tallyItems.Children.Add(CreateButton(scope, "TallyCsvButton", false));
        tallyItems.Children.Add(CreateButton(scope, "TallyBackButton", false));
        tallyItems.Children.Add(CreateLabel(scope, "TallyStatus"));

        // Text bar
        root.Children.Add(CreateBar(scope, "TextBar", "Uv_F4F6F8", new Thickness(6, 0, 6, 4), out var textItems));
        textItems.Children.Add(CreateLabel(scope, "SortLabel"));
        textItems.Children.Add(Named(scope, "SortBox", new AutoCompleteBox
        {
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0
        }));
        textItems.Children.Add(CreateButton(scope, "SortButton"));
        // The 12-pixel left margin, on top of the WrapPanel's 8-pixel spacing, sets the sequence
        // group apart from the sort group.
        var seqLabel = CreateLabel(scope, "SeqLabel");
        seqLabel.Margin = new Thickness(12, 0, 0, 0);
        textItems.Children.Add(seqLabel);
        textItems.Children.Add(Named(scope, "SeqBox", new TextBox
        {
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center
        }));
        textItems.Children.Add(CreateCheck(scope, "RangeCheck", true));
        textItems.Children.Add(CreateLabel(scope, "RangeMaxLabel"));
        // Sequence range limit: 1 to 100,000,000, default 100,000, step 1000, shown without
        // decimals.
        textItems.Children.Add(Named(scope, "RangeMaxBox", new NumericUpDown
        {
            Width = 130,
            Minimum = 1,
            Maximum = 100000000,
            Increment = 1000,
            Value = RangeStage.DefaultMaxLines,
            FormatString = "0",
            VerticalAlignment = VerticalAlignment.Center
        }));
        textItems.Children.Add(CreateButton(scope, "SeqButton"));
        textItems.Children.Add(CreateButton(scope, "TextSaveButton", false));
        textItems.Children.Add(CreateButton(scope, "TextBackButton", false));
        textItems.Children.Add(CreateLabel(scope, "TextStatus"));

        // Block bar
        var blockBar = CreateBar(scope, "BlockBar", "Uv_EEF4FB", new Thickness(6, 0, 6, 4), out var blockItems);
        blockBar.IsVisible = false;
        root.Children.Add(blockBar);
        blockItems.Children.Add(CreateLabel(scope, "BlockLabel"));
        blockItems.Children.Add(Named(scope, "BlockGrepBox", new TextBox
        {
            Width = 220,
            VerticalAlignment = VerticalAlignment.Center
        }));
        blockItems.Children.Add(CreateCheck(scope, "BlockInvertCheck", true));
        blockItems.Children.Add(CreateButton(scope, "BlockGrepButton"));
        blockItems.Children.Add(CreateLabel(scope, "BlockStatus"));

        // Shape bar
        root.Children.Add(CreateBar(scope, "ShapeBar", "Uv_F4F6F8", new Thickness(6, 0, 6, 4), out var shapeItems));
        shapeItems.Children.Add(CreateButton(scope, "MaskButton"));
        var formatLabel = CreateLabel(scope, "FormatLabel");
        formatLabel.Margin = new Thickness(12, 0, 0, 0);
        shapeItems.Children.Add(formatLabel);
        // Uses the monospace font when that resource resolved, which keeps format templates
        // aligned.
        var formatBox = Named(scope, "FormatBox", new TextBox
        {
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (monoFont != null)
            formatBox.FontFamily = monoFont;
        shapeItems.Children.Add(formatBox);
        shapeItems.Children.Add(CreateCheck(scope, "FormatCsvCheck", true));
        shapeItems.Children.Add(Named(scope, "FormatHeaderBox", new TextBox
        {
            Width = 160,
            VerticalAlignment = VerticalAlignment.Center
        }));
        shapeItems.Children.Add(CreateButton(scope, "FormatSaveButton"));
        shapeItems.Children.Add(CreateLabel(scope, "ShapeStatus"));

        // Command line bar
        var commandBar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(6, 4, 6, 4)
        };
        DockPanel.SetDock(commandBar, Dock.Bottom);
        WithResource(commandBar, Border.BackgroundProperty, "Uv_F5F5F5");
        WithResource(commandBar, Border.BorderBrushProperty, "Uv_CCCCCC");
        root.Children.Add(commandBar);

        var commandRow = new DockPanel { LastChildFill = true };
        commandBar.Child = commandRow;

        // Added first and docked right, so it sits at the far right. The copy button docks right
        // next to it, and the command text fills the rest.
        var closeButton = Named(scope, "DrillCloseButton", new Button());
        DockPanel.SetDock(closeButton, Dock.Right);
        // ProvideValue may return either a binding or a plain value; SetLocalized handles both
        // cases.
        SetLocalized(closeButton, ContentControl.ContentProperty, new LocalizeExtension("Close").ProvideValue(services));
        closeButton.Margin = new Thickness(8, 0, 0, 0);
        SetLocalized(closeButton, ToolTip.TipProperty, new LocalizeExtension("TipCloseList").ProvideValue(services));
        commandRow.Children.Add(closeButton);

        var commandCopyButton = Named(scope, "CommandCopyButton", new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(8, 0, 0, 0)
        });
        DockPanel.SetDock(commandCopyButton, Dock.Right);
        commandRow.Children.Add(commandCopyButton);

        var commandLineText = Named(scope, "CommandLineText", new SelectableTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        });
        WithResource(commandLineText, TextBlock.ForegroundProperty, "Uv_Text");
        if (monoFont != null)
            commandLineText.FontFamily = monoFont;
        // The command text is one line in the leftover width, so long commands are cut with an
        // ellipsis. The text stays selectable.
        commandLineText.TextTrimming = TextTrimming.CharacterEllipsis;
        commandRow.Children.Add(commandLineText);

        // Result area
        var resultArea = new Grid();
        root.Children.Add(resultArea);

        resultArea.Children.Add(Named(scope, "StageHost", new ContentControl()));

        // Text result panel
        var textPanel = Named(scope, "TextPanel", new Border { IsVisible = false });
        WithResource(textPanel, Border.BackgroundProperty, "Uv_Surface");
        resultArea.Children.Add(textPanel);

        var textLayout = new DockPanel { LastChildFill = true };
        textPanel.Child = textLayout;
        // The summary and hint header is docked to the top of the text panel.
        textLayout.Children.Add(CreateSummaryHeader(scope, "TextSummary", "TextHint"));

        // A 96-pixel column holds line numbers and the body takes the remaining width. The row
        // template is built separately and has to match these widths itself.
        var textColumns = CreateColumnHeader("96,*", out var textHeaderGrid);
        textLayout.Children.Add(textColumns);

        var textLineHeader = Named(scope, "TextLineHeader", new TextBlock());
        Grid.SetColumn(textLineHeader, 0);
        WithResource(textLineHeader, TextBlock.ForegroundProperty, "Uv_Text");
        textLineHeader.FontWeight = FontWeight.Bold;
        textLineHeader.HorizontalAlignment = HorizontalAlignment.Right;
        // Right-aligned with a 12-pixel gap, so the header lines up with right-aligned numbers
        // rather than touching the body column.
        textLineHeader.Margin = new Thickness(0, 0, 12, 0);
        textHeaderGrid.Children.Add(textLineHeader);

        var textBodyHeader = Named(scope, "TextBodyHeader", new TextBlock());
        Grid.SetColumn(textBodyHeader, 1);
        WithResource(textBodyHeader, TextBlock.ForegroundProperty, "Uv_Text");
        textBodyHeader.FontWeight = FontWeight.Bold;
        textHeaderGrid.Children.Add(textBodyHeader);

        // Added last to textLayout, so the list fills everything below the headers. Rows are built
        // from BuildTextStageRowTemplate for TextStageRow items.
        textLayout.Children.Add(CreateList(scope, "TextList", new Thickness(10, 3, 10, 3),
            new FuncDataTemplate<TextStageRow>((_, _) => BuildTextStageRowTemplate())));

        // Tally result panel
        var tallyPanel = Named(scope, "TallyPanel", new Border { IsVisible = false });
        WithResource(tallyPanel, Border.BackgroundProperty, "Uv_Surface");
        resultArea.Children.Add(tallyPanel);

        var tallyLayout = new DockPanel { LastChildFill = true };
        tallyPanel.Child = tallyLayout;
        tallyLayout.Children.Add(CreateSummaryHeader(scope, "TallySummary", "TallyHint"));

        // Column widths are number 56, key star, count 110 and percent 90 pixels; the tally row
        // template has to match them to stay aligned.
        var tallyColumns = CreateColumnHeader("56,*,110,90", out var tallyHeaderGrid);
        tallyLayout.Children.Add(tallyColumns);

        // Unlike the key and count headers, the "No" and "%" headers have fixed text and no name,
        // so nothing outside this method can reach them.
        var numberHeader = new TextBlock { Text = "No" };
        Grid.SetColumn(numberHeader, 0);
        WithResource(numberHeader, TextBlock.ForegroundProperty, "Uv_Text");
        numberHeader.FontWeight = FontWeight.Bold;
        tallyHeaderGrid.Children.Add(numberHeader);

        var keyHeader = Named(scope, "TallyKeyHeader", new TextBlock());
        Grid.SetColumn(keyHeader, 1);
        WithResource(keyHeader, TextBlock.ForegroundProperty, "Uv_Text");
        keyHeader.FontWeight = FontWeight.Bold;
        keyHeader.TextTrimming = TextTrimming.CharacterEllipsis;
        tallyHeaderGrid.Children.Add(keyHeader);

        var countHeader = Named(scope, "TallyCountHeader", new TextBlock());
        Grid.SetColumn(countHeader, 2);
        WithResource(countHeader, TextBlock.ForegroundProperty, "Uv_Text");
        countHeader.FontWeight = FontWeight.Bold;
        countHeader.HorizontalAlignment = HorizontalAlignment.Right;
        tallyHeaderGrid.Children.Add(countHeader);

        var percentHeader = new TextBlock { Text = "%" };
        Grid.SetColumn(percentHeader, 3);
        WithResource(percentHeader, TextBlock.ForegroundProperty, "Uv_Text");
        percentHeader.FontWeight = FontWeight.Bold;
        percentHeader.HorizontalAlignment = HorizontalAlignment.Right;
        tallyHeaderGrid.Children.Add(percentHeader);

        // Fills the rest of the tally panel and builds its rows from BuildTallyRowTemplate for
        // TallyRow items.
        tallyLayout.Children.Add(CreateList(scope, "TallyList", new Thickness(10, 6, 10, 6),
            new FuncDataTemplate<TallyRow>((_, _) => BuildTallyRowTemplate())));

        // The scope is attached to the window only after every control is registered. Complete
        // marks it finished, so no Named call can come after this line.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it in the scope under the same string, then returns
    /// the element so calls can be nested inline. The name strings must stay unique within the
    /// scope.
    /// </summary>
    private static T Named<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds the property to the resource's observable, so the value follows later changes to the
    /// resource, such as a theme switch, instead of being copied once. It returns the control for
    /// chaining.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// Binds the value when it is a binding, so localized text can update later, and otherwise sets
    /// it once as a fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Returns a named, vertically centered TextBlock whose foreground follows the text resource.
    /// </summary>
    private static TextBlock CreateLabel(NameScope scope, string name)
    {
        var label = Named(scope, name, new TextBlock { VerticalAlignment = VerticalAlignment.Center });
        return WithResource(label, TextBlock.ForegroundProperty, "Uv_Text");
    }

    /// <summary>
    /// centered is passed false for the drill-bar checks and true for the checks in the other bars.
    /// </summary>
    private static CheckBox CreateCheck(NameScope scope, string name, bool centered)
    {
        var check = Named(scope, name, new CheckBox());
        if (centered)
            check.VerticalAlignment = VerticalAlignment.Center;
        return WithResource(check, TemplatedControl.ForegroundProperty, "Uv_Text");
    }

    /// <summary>
    /// Every tool button has the same 8-by-4 padding. visible is false only for buttons that other
    /// code shows later.
    /// </summary>
    private static Button CreateButton(NameScope scope, string name, bool visible = true)
    {
        return Named(scope, name, new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = visible
        });
    }

    /// <summary>
    /// Returns the named, docked, rounded bar and passes back its WrapPanel through items; controls
    /// go into items, not into the bar itself.
    /// </summary>
    private static Border CreateBar(NameScope scope, string name, string backgroundKey, Thickness margin, out WrapPanel items)
    {
        var bar = Named(scope, name, new Border
        {
            Margin = margin,
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(4)
        });
        DockPanel.SetDock(bar, Dock.Top);
        WithResource(bar, Border.BackgroundProperty, backgroundKey);

        // With horizontal wrapping, the controls drop to another line when the window is too
        // narrow, with 8 pixels between items and 4 between lines.
        items = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        bar.Child = items;
        return bar;
    }

    /// <summary>
    /// Builds a top-docked header with a wrapping summary line above a smaller 11-point hint. Both
    /// are named so their text can be set later.
    /// </summary>
    private static Border CreateSummaryHeader(NameScope scope, string summaryName, string hintName)
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6)
        };
        DockPanel.SetDock(header, Dock.Top);
        WithResource(header, Border.BackgroundProperty, "Uv_EEEEEE");
        WithResource(header, Border.BorderBrushProperty, "Uv_CCCCCC");

        var lines = new StackPanel { Spacing = 4 };
        header.Child = lines;

        var summary = Named(scope, summaryName, new TextBlock());
        WithResource(summary, TextBlock.ForegroundProperty, "Uv_Text");
        summary.TextWrapping = TextWrapping.Wrap;
        lines.Children.Add(summary);

        var hint = Named(scope, hintName, new TextBlock());
        WithResource(hint, TextBlock.ForegroundProperty, "Uv_Text");
        hint.FontSize = 11;
        hint.TextWrapping = TextWrapping.Wrap;
        lines.Children.Add(hint);

        return header;
    }

    /// <summary>
    /// Passes the grid back through out so the caller can place header cells in it. columns uses
    /// the Grid column-definition string form, such as "96,*".
    /// </summary>
    private static Border CreateColumnHeader(string columns, out Grid grid)
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 6, 10, 6)
        };
        DockPanel.SetDock(header, Dock.Top);
        WithResource(header, Border.BackgroundProperty, "Uv_F7F7F7");
        WithResource(header, Border.BorderBrushProperty, "Uv_DDDDDD");

        // ColumnDefinitions parses the comma-separated widths: plain numbers are pixels and *
        // takes the remaining space.
        grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Returns a named ListBox with the surface background, no outer padding, per-item padding and
    /// the given template.
    /// </summary>
    private static ListBox CreateList(NameScope scope, string name, Thickness itemPadding, IDataTemplate itemTemplate)
    {
        var list = Named(scope, name, new ListBox());
        WithResource(list, TemplatedControl.BackgroundProperty, "Uv_Surface");
        list.Padding = new Thickness(0);

        // The style applies only to this list's items, so the text list and the tally list can use
        // different row padding.
        var itemStyle = new Style(x => x.OfType<ListBoxItem>());
        itemStyle.Add(new Setter(TemplatedControl.PaddingProperty, itemPadding));
        list.Styles.Add(itemStyle);

        list.ItemTemplate = itemTemplate;
        return list;
    }
}
