/*
 * The results window's side of the main view: a command query's stages after the search go to
 * the Filter Results window once the search has ended (the first stage ran as the view's search).
 * For a pipeline uvg handed over (--uvp-pipeline), the same path applies the plan's stages, then
 * writes the result file the request names; with --uvp-open None the viewer only served uvg and
 * closes once the file is written.
 */
using Avalonia.Controls;
using SolneRel.Core;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private OpenMode _pendingCliOpen;

    private async Task ApplyStagesThenCliTailAsync(DrillDownWindow window, CommandQuery command)
    {
        // The hand-off belongs to the search that just ended; EndCliAutoClose clears these right after.
        var plan = _cliSearchPending ? _pendingCliShape : null;
        bool csv = _pendingCliCsv;
        string? header = _pendingCliHeader;
        var open = _pendingCliOpen;
        string? tail = _pendingCliTally is { } key ? EditT("集計: ", "Tally: ") + key : _pendingCliText?.Describe();
        var stages = command.Stages.Skip(1).Select(s => s.Stage).ToList();
        while (window.IsVisible && window.Session.IsSearching) await Task.Delay(50);
        if (!window.IsVisible) return;
        bool ok = stages.Count == 0
            || await window.ApplyStagesAsync(command.Stages[0].Stage, stages, plan?.Request.Limit, csv, header);
        if (!ok)
        {
            if (!window.ProUnlocked) SetTransientStatus(L["ProLocked"]);
            return;
        }
        if (plan is null) return;
        SetTransientStatus(EditT("uvg から渡された検索を表示しました", "Showing the search from uvg") + (tail is null ? "" : " (" + tail + ")"));
        if (plan.Request.ResultPath is { } path && await WriteCliResultAsync(path, await window.ResultTextAsync()) && open == OpenMode.None)
            CloseForCli();
    }

    /// <summary>The search uvg handed over has finished: the hand-off state ends (a search without hits says so
    /// and leaves an empty result file).</summary>
    private void EndCliAutoClose()
    {
        var plan = _pendingCliShape;
        var open = _pendingCliOpen;
        _cliAutoClose = false;
        _cliSearchPending = false;
        _pendingCliShape = null;
        _pendingCliTally = null;
        _pendingCliText = null!;
        _pendingCliSkipped = Array.Empty<PipelineStage>();
        if (_vm?.ActiveTab?.Session is { SearchHits.Count: 0 })
        {
            SetTransientStatus(EditT("uvg から渡された検索は見つかりませんでした", "The search from uvg found nothing"));
            if (plan?.Request.ResultPath is { } path) _ = WriteCliResultAsync(path, "").ContinueWith(t =>
            {
                if (t.Result && open == OpenMode.None) Avalonia.Threading.Dispatcher.UIThread.Post(CloseForCli);
            });
        }
    }

    /// <summary>
    /// Shows what uvg handed over, once the file is open: its pipeline (uvg's JSON hand-off, or a command query as
    /// typed in Command Mode) runs its search here, and its later stages go to the results window.
    /// </summary>
    private void RunCliPipeline(string handoff, OpenMode open)
    {
        if (_vm is null || _vm.ActiveTab is null) return;
        CommandQuery command;
        GuiReplayPlan? plan = null;
        if (handoff.TrimStart().StartsWith('{'))
        {
            GuiRequest request;
            try { request = PipelineJson.DeserializeRequest(handoff); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                SetTransientStatus(EditT("uvg から渡された内容を読めません: ", "Cannot read what uvg handed over: ") + ex.Message);
                return;
            }
            (plan, var ja, var en) = GuiReplayPlan.For(request);
            if (plan is null) { SetTransientStatus(EditT(ja!, en!)); return; }
            var g = plan.Search;
            // A whole-word search runs as a regex with word bounds around the (escaped) text.
            var rx = g.Word ? @"\b" + (g.Regex ? g.Pattern : System.Text.RegularExpressions.Regex.Escape(g.Pattern)) + @"\b" : g.Pattern;
            command = new CommandQuery(plan.Stages.Select(s => new CommandStage(s, new SearchOptions("", false, false), false))
                .Prepend(new CommandStage(g, new SearchOptions(rx, g.Regex || g.Word, g.IgnoreCase), g.Invert)).ToList());
        }
        else
        {
            var parsed = CommandQueryParser.Parse(handoff, 8);
            if (!parsed.Ok) { SetTransientStatus(parsed.Error(Ja)); return; }
            command = parsed.Query!;
        }
        _vm.SearchText = ((GrepStage)command.Stages[0].Stage).Pattern;
        _vm.SearchIsRegex = command.Stages[0].Options.UseRegex;
        _vm.SearchIgnoreCase = command.Stages[0].Options.IgnoreCase;
        _pendingCliShape = plan;
        _pendingCliTally = command.Stages.Select(s => s.Stage).OfType<UniqStage>().FirstOrDefault()?.KeyPattern;
        _pendingCliText = command.Stages.Select(s => s.Stage).LastOrDefault(s => s is SortStage or SeqStage or RangeStage or FormatStage)!;
        _pendingCliSkipped = command.Stages.Skip(1).Select(s => s.Stage).ToList();
        _pendingCliCsv = plan?.Request.Csv ?? false;
        _pendingCliHeader = plan?.Request.CsvHeader;
        _pendingCliOpen = open;
        _cliSearchPending = true;
        _cliAutoClose = true;
        StartSearch(command);
    }

    private async Task<bool> WriteCliResultAsync(string path, string text)
    {
        try
        {
            await File.WriteAllTextAsync(path, text);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetTransientStatus(EditT("結果を書けませんでした: ", "Could not write the result: ") + ex.Message);
            return false;
        }
    }

    /// <summary>The viewer only ran uvg's search (--uvp-open None): it closes once the result is written.</summary>
    private void CloseForCli()
    {
        if (TopLevel.GetTopLevel(this) is Window w) w.Close();
    }
}
