/*
 * The rows of the drill-down window's two result panels and their templates, built in code to
 * match the column headers BuildLayout makes: a text row (a label such as a line number or a
 * sequence number, then the wrapped body) and a tally row (rank, value, count, share).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolneRel.Pro.App.Views;

/// <summary>One row of the text panel: its label, its text, and the offset a double-click jumps to.</summary>
public sealed record TextStageRow(string StageLabel, string Body, long Offset);

/// <summary>One value of a tally: its rank, the value, how often it occurs and its share as text.</summary>
public sealed record TallyRow(int Num, string Expression, long Cnt, string PctText);

public partial class DrillDownWindow
{
    /// <summary>A label 96 wide on the left and the wrapped body in the rest (the "96,*" header).</summary>
    private Control BuildTextStageRowTemplate()
    {
        var label = WithResource(new TextBlock { MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Left },
            TextBlock.ForegroundProperty, "Uv_Text");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(TextStageRow.StageLabel)));
        DockPanel.SetDock(label, Dock.Left);
        var body = WithResource(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Uv_Text");
        body.Bind(TextBlock.TextProperty, new Binding(nameof(TextStageRow.Body)));
        return new DockPanel { LastChildFill = true, Children = { label, body } };
    }

    /// <summary>The four columns of the tally header (56, *, 110, 90); the value is trimmed and shown whole in its tooltip.</summary>
    private Control BuildTallyRowTemplate()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("56,*,110,90") };
        TextBlock Cell(string path, int column, bool right)
        {
            var cell = WithResource(new TextBlock(), TextBlock.ForegroundProperty, "Uv_Text");
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            if (right) cell.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
            return cell;
        }
        Cell(nameof(TallyRow.Num), 0, false);
        var value = Cell(nameof(TallyRow.Expression), 1, false);
        value.TextTrimming = TextTrimming.CharacterEllipsis;
        value.Bind(ToolTip.TipProperty, new Binding(nameof(TallyRow.Expression)));
        Cell(nameof(TallyRow.Cnt), 2, true);
        Cell(nameof(TallyRow.PctText), 3, true);
        return grid;
    }
}
