/*
 * A command query's stages after the search go to the Filter Results window once its rows are
 * read (the first stage ran as the view's search).
 */
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private async Task ApplyStagesThenCliTailAsync(DrillDownWindow window, CommandQuery command)
    {
        var stages = command.Stages.Skip(1).Select(s => s.Stage).ToList();
        if (stages.Count == 0) return;
        // The rows are read in batches; the stages apply once every hit has its row.
        while (window.IsVisible && !window.ResultsComplete) await Task.Delay(50);
        if (window.IsVisible) window.ApplyStages(stages);
    }
}
