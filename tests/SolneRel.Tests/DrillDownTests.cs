/*
 * The drill-down (Filter Results) window (headless). Through the main view as the program joins
 * it: a search opens the window listing the hit lines with their numbers, and without a licence
 * its tools are locked; a new search renews the command line bar, quoted for the shell; a pipeline
 * uvg hands over opens its source and runs its search. Behind the licence check (the window made
 * with proUnlocked: true over a searched session): a drill-down narrows into a new stage and the
 * command line bar shows it, a new search drops the old stages, a tally counts with shares and
 * exports CSV, a sort orders by the key as numbers (numbers before other keys), a format template
 * renders records with a CSV header, a handed-over request's plan applies its stages (sequence
 * ranges, block grep), ranges over the cap are left out as uvg leaves them, and a second command
 * query stands for the whole plan.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolneRel.Core;
using SolneRel.Localization;
using SolneRel.Pro.App;
using SolneRel.Pro.App.Views;
using SolneRel.Pro.Core.Investigation;
using SolneRel.ViewModels;

namespace SolneRel.Tests;

/// <summary>
/// The tests share static state: the environment, culture and licence set once below, and
/// ProApp.LaunchFileArgs, which each test that opens a MainWindow sets just before making it. Every
/// log is written into its own temporary folder, so the tests share no files.
/// </summary>
public class DrillDownTests
{
    /// <summary>
    /// Runs once, before any test. The XDG config home is pointed at a new temporary folder and the
    /// culture is set to invariant before the licence is started. The invariant culture fixes the
    /// formats the assertions compare, such as "3,000" and "75.00%".
    /// </summary>
    static DrillDownTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        Localizer.Instance.Culture = CultureInfo.InvariantCulture;
        ProApp.StartLicense();
    }

    /// <summary>
    /// A new temporary folder per call means every test gets its own app.log. Files the tests save
    /// beside it (tally.csv, records.csv, out.txt) land in that same private folder.
    /// </summary>
    private static string MakeFile(params string[] lines)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.log");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>A 3,000-line log: every fifth line ERROR and the next WARN, four users, three ops, every seventh a timeout.</summary>
    private static string MakeLog() => MakeFile(Enumerable.Range(0, 3000).Select(i =>
        $"{i:D5} {(i % 5) switch { 0 => "ERROR", 1 => "WARN", _ => "INFO" }} user={new[] { "ann", "bob", "cat", "dan" }[i % 4]} "
        + $"op={new[] { "login", "read", "write" }[i % 3]} {(i % 7 == 0 ? "timeout" : "ok")}").ToArray());

    /// <summary>
    /// Polls on the test thread and runs the UI dispatcher's queued jobs between checks, since
    /// headless UI work advances only when those jobs run. Fails the test after 10 seconds. The
    /// final RunJobs also runs work queued by the step that made the condition true, before the
    /// caller asserts.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Waits by pumping the dispatcher rather than blocking on the task, so a task that continues
    /// on the UI thread can still finish. Reading Result on a faulted task throws an
    /// AggregateException.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        WaitFor(() => task.IsCompleted);
        return task.Result;
    }

    /// <summary>
    /// Raises the Click routed event directly, so the button's handlers run without any pointer
    /// input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The null-forgiving operator turns a misspelled control name into a NullReferenceException at
    /// first use, not a failed assertion.
    /// </summary>
    private static T C<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>The window over a searched session, behind the licence check (as ProMainView makes it when licensed).</summary>
    private static (DrillDownWindow Window, FilterResultsViewModel Vm) Licensed(string path, SearchOptions search)
    {
        // The index is finished before the search starts, and the search is finished (task done
        // and IsSearching cleared) before the view model takes the session. The window therefore
        // opens over a complete hit list, and the test still waits for vm.IsComplete after Show.
        var session = DocumentSession.Open(path);
        var index = session.BuildIndexAsync();
        WaitFor(() => index.IsCompleted);
        var searched = session.StartSearchAsync(search);
        WaitFor(() => searched.IsCompleted && !session.IsSearching);
        var vm = new FilterResultsViewModel(_ => { }, 64);
        vm.SetSession(session);
        var window = new DrillDownWindow(session, vm, proUnlocked: true);
        window.Show();
        WaitFor(() => vm.IsComplete);
        return (window, vm);
    }

    /// <summary>The program's main window on <paramref name="path"/>, searched for <paramref name="text"/>, and the results window it opens.</summary>
    private static (MainWindow, ProMainView, MainViewModel, DrillDownWindow) SearchInMainWindow(string path, string text)
    {
        // The launch arguments are a static assigned just before the MainWindow is made. The
        // pipeline test assigns the same static its own arguments.
        ProApp.LaunchFileArgs = [path];
        var main = new MainWindow();
        main.Show();
        // Single fails the test if the window holds no ProMainView or more than one.
        var view = main.GetLogicalDescendants().OfType<ProMainView>().Single();
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        // The search is started only once the active tab has finished loading and its session is
        // indexed.
        WaitFor(() => vm.ActiveTab is { IsLoading: false, Session.IsIndexed: true });
        vm.SearchText = text;
        Click(view.SearchButton);
        WaitFor(() => main.OwnedWindows.OfType<DrillDownWindow>().Any());
        return (main, view, vm, main.OwnedWindows.OfType<DrillDownWindow>().Single());
    }

    [AvaloniaFact]
    public void ASearchListsItsHitLinesWithNumbersAndWithoutALicenceTheToolsAreLocked()
    {
        // The hits are the 2nd and 5th lines of the file, so the row labels are 1-based line
        // numbers: "2" and "5".
        var (main, _, _, results) = SearchInMainWindow(MakeFile("start", "hit one", "plain", "plain", "hit two", "end"), "hit");
        var list = Assert.IsType<ListBox>(C<ContentControl>(results, "StageHost").Content);
        WaitFor(() => list.ItemCount == 2);
        var rows = list.Items.Cast<ResultRow>().ToList();
        Assert.Equal(new[] { ("2", "hit one"), ("5", "hit two") }, rows.Select(r => (r.Label, r.Text)));
        Assert.False(results.ProUnlocked);
        Assert.False(C<Border>(results, "DrillBar").IsEnabled);
        Assert.False(C<Border>(results, "TallyBar").IsEnabled);
        // Without a licence, DrillAsync returns false and adds no stage. StageTitles keeps only
        // the search's own title.
        Assert.False(Wait(results.DrillAsync(new GrepStage("one"))));
        Assert.Single(results.StageTitles);
        main.Close();
    }

    [AvaloniaFact]
    public void ANewSearchRenewsTheCommandLineQuotedForTheShell()
    {
        string path = MakeLog();
        // "login ok" holds a space, so the command line quotes it; the single word "timeout" below
        // is left bare.
        var (main, view, vm, results) = SearchInMainWindow(path, "login ok");
        Assert.Equal($"uvg \"login ok\" {path}", C<SelectableTextBlock>(results, "CommandLineText").Text);
        vm.SearchText = "timeout";
        Click(view.SearchButton);
        // "timeout" is on lines whose index i has i % 7 == 0. Over 0 to 2999 that is i = 0, 7, …,
        // 2996, which gives 429 hits.
        WaitFor(() => vm.ActiveTab!.Session is { IsSearching: false, SearchHits.Count: 429 });
        Assert.Equal($"uvg timeout {path}", C<SelectableTextBlock>(results, "CommandLineText").Text);
        main.Close();
    }

    [AvaloniaFact]
    public void ADrillDownNarrowsIntoANewStageAndTheCommandLineShowsIt()
    {
        string path = MakeFile("GET /a 200", "GET /b 404", "POST /a 200", "get /c 200", "HEAD /a 500");
        // The search for "200" hits "GET /a 200", "POST /a 200" and "get /c 200". Ignoring case,
        // "get" keeps the first and last of these, so the new stage is titled "+get (2)".
        var (w, _) = Licensed(path, new SearchOptions("200", false, false));
        C<AutoCompleteBox>(w, "WordBox").Text = "get";
        C<CheckBox>(w, "IgnoreCaseBox").IsChecked = true;
        Click(C<Button>(w, "RunButton"));
        WaitFor(() => w.StageTitles.Count == 2);
        var list = (ListBox)C<ContentControl>(w, "StageHost").Content!;
        Assert.Equal(new[] { "GET /a 200", "get /c 200" }, list.Items.Cast<ResultRow>().Select(r => r.Text));
        Assert.Equal("+get (2)", w.StageTitles[1]);
        Assert.Equal($"uvg 200 -grep get -i {path}", C<SelectableTextBlock>(w, "CommandLineText").Text);
        // Inverted, from the new stage: the lines without "/a".
        C<AutoCompleteBox>(w, "WordBox").Text = "/a";
        C<CheckBox>(w, "IgnoreCaseBox").IsChecked = false;
        C<CheckBox>(w, "InvertBox").IsChecked = true;
        Click(C<Button>(w, "RunButton"));
        WaitFor(() => w.StageTitles.Count == 3);
        Assert.Equal(new[] { "get /c 200" }, ((ListBox)C<ContentControl>(w, "StageHost").Content!).Items.Cast<ResultRow>().Select(r => r.Text));
        // Back on the search tab, the command line is the search alone.
        C<TabStrip>(w, "Stages").SelectedIndex = 0;
        Assert.Equal($"uvg 200 {path}", C<SelectableTextBlock>(w, "CommandLineText").Text);
        // In Sequence mode the words narrow to the lines of each sequence (the last "/a" before "/c").
        C<ComboBox>(w, "ModeBox").SelectedIndex = (int)DrillMode.Sequence;
        C<AutoCompleteBox>(w, "WordBox").Text = "/a,/c";
        Click(C<Button>(w, "RunButton"));
        WaitFor(() => w.StageTitles.Count == 2 && w.StageTitles[1].StartsWith("seq"));
        Assert.Equal(new[] { "POST /a 200", "get /c 200" }, ((ListBox)C<ContentControl>(w, "StageHost").Content!).Items.Cast<ResultRow>().Select(r => r.Text));
        w.Close();
    }

    [AvaloniaFact]
    public void ANewSearchDropsTheStagesOfTheOldOne()
    {
        string path = MakeLog();
        // "user=" is on all 3,000 lines. Applying a search and one grep stage gives two stage
        // titles.
        var (w, vm) = Licensed(path, new SearchOptions("user=", false, false));
        Assert.True(Wait(w.ApplyStagesAsync(new GrepStage("user="), [new GrepStage("user=bob")])));
        Assert.Equal(2, w.StageTitles.Count);
        // WARN is on lines with i % 5 == 1, which is 600 of 3,000. The wait also covers the rows
        // reaching 600, so the assertions below see the finished list.
        var searched = w.Session.StartSearchAsync(new SearchOptions("WARN", false, false));
        WaitFor(() => searched.IsCompleted && vm.Rows.Count == 600 && vm.IsComplete);
        Assert.Equal(new[] { "Search (600)" }, w.StageTitles);
        var rows = ((ListBox)C<ContentControl>(w, "StageHost").Content!).Items.Cast<ResultRow>().ToList();
        Assert.Equal(600, rows.Count);
        Assert.All(rows, r => Assert.Contains(" WARN ", r.Text));
        Assert.Equal($"uvg WARN {path}", w.CommandLine);
        w.Close();
    }

    [AvaloniaFact]
    public void ATallyCountsValuesWithSharesAndSavesThemAsCsv()
    {
        // Four lines hold "status", and "x" is not a hit. With a top of 1, the tally keeps "200"
        // (3 of 4, 75.00%) and groups "404" into "(other)" (1 of 4, 25.00%).
        string path = MakeFile("status=200", "status=200", "x", "status=404", "status=200");
        var (w, _) = Licensed(path, new SearchOptions("status", false, false));
        string csv = Path.Combine(Path.GetDirectoryName(path)!, "tally.csv");
        // The save picker is replaced so the CSV export writes to a known path without a dialog.
        w.PickSavePath = _ => Task.FromResult<string?>(csv);
        C<AutoCompleteBox>(w, "TallyBox").Text = "status=(\\d+)";
        C<NumericUpDown>(w, "TallyTopBox").Value = 1;
        Click(C<Button>(w, "TallyButton"));
        WaitFor(() => C<Border>(w, "TallyPanel").IsVisible);
        var rows = C<ListBox>(w, "TallyList").Items.Cast<TallyRow>().ToList();
        Assert.Equal(new[] { new TallyRow(1, "200", 3, "75.00%"), new TallyRow(2, "(other)", 1, "25.00%") }, rows);
        Assert.Equal("status", C<TextBlock>(w, "TallyKeyHeader").Text);
        Assert.EndsWith("-uniq \"status=(\\d+)\" " + path, C<SelectableTextBlock>(w, "CommandLineText").Text);
        Click(C<Button>(w, "TallyCsvButton"));
        WaitFor(() => C<TextBlock>(w, "DrillStatus").Text == "Saved: " + csv);
        // In the CSV, the percentage column drops the "%" sign, and lines end with "\n".
        Assert.Equal("No,status,count,%\n1,200,3,75.00\n2,(other),1,25.00\n", File.ReadAllText(csv));
        // Back shows the stage's lines again.
        Click(C<Button>(w, "TallyBackButton"));
        Assert.False(C<Border>(w, "TallyPanel").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void SortOrdersTheLinesByTheKeyAsNumbersWithKeylessLinesLast()
    {
        // "n= none" has no digits, so "n=(\d+)" gives it no key and it sorts last. The other keys
        // 10, 9, 100 and 1 sort as numbers, 1 < 9 < 10 < 100, where text order would put "10" and
        // "100" before "9". StageLabel keeps each line's original number.
        string path = MakeFile("n=10 c", "n=9 b", "n= none", "n=100 d", "n=1 a");
        var (w, _) = Licensed(path, new SearchOptions("n=", false, false));
        C<AutoCompleteBox>(w, "SortBox").Text = "n=(\\d+)";
        Click(C<Button>(w, "SortButton"));
        WaitFor(() => C<Border>(w, "TextPanel").IsVisible);
        var rows = C<ListBox>(w, "TextList").Items.Cast<TextStageRow>().ToList();
        Assert.Equal(new[] { "n=1 a", "n=9 b", "n=10 c", "n=100 d", "n= none" }, rows.Select(r => r.Body));
        Assert.Equal(new[] { "5", "2", "1", "4", "3" }, rows.Select(r => r.StageLabel));
        w.Close();

        // Keys mixing numbers and text: numbers first by value, then the rest.
        (w, _) = Licensed(MakeFile("n=9 a", "n=1a b", "n=10 c"), new SearchOptions("n=", false, false));
        C<AutoCompleteBox>(w, "SortBox").Text = "n=(\\w+)";
        Click(C<Button>(w, "SortButton"));
        WaitFor(() => C<Border>(w, "TextPanel").IsVisible);
        Assert.Equal(new[] { "n=9 a", "n=10 c", "n=1a b" }, C<ListBox>(w, "TextList").Items.Cast<TextStageRow>().Select(r => r.Body));
        w.Close();
    }

    [AvaloniaFact]
    public void AFormatTemplateRendersRecordsWithACsvHeaderAndNeedsARegexWithGroups()
    {
        string path = MakeFile("user=ann id=1", "user=bob id=22", "other");
        // The search is a regex, with unnamed group 1 for the user and a group named "id". "other"
        // does not match, so two records are written. ${file} renders as the file name alone and
        // ${line} as the 1-based line number.
        var (w, _) = Licensed(path, new SearchOptions(@"user=(\w+) id=(?<id>\d+)", true, false));
        string saved = Path.Combine(Path.GetDirectoryName(path)!, "records.csv");
        w.PickSavePath = _ => Task.FromResult<string?>(saved);
        C<TextBox>(w, "FormatBox").Text = "${id},${1},${file}:${line}";
        C<CheckBox>(w, "FormatCsvCheck").IsChecked = true;
        C<TextBox>(w, "FormatHeaderBox").Text = "id,user,where";
        Click(C<Button>(w, "FormatSaveButton"));
        WaitFor(() => C<TextBlock>(w, "DrillStatus").Text == "Saved: " + saved);
        Assert.Equal("id,user,where\n1,ann,app.log:1\n22,bob,app.log:2\n", File.ReadAllText(saved));
        // A group the pattern lacks is refused in the user's language.
        Assert.False(Wait(w.FormatAsync("$3", false, null)));
        Assert.Equal("-format: there is no group for $3 (the pattern has 2)", C<TextBlock>(w, "ShapeStatus").Text);
        w.Close();
    }

    [AvaloniaFact]
    public void AHandedOverPipelineOpensItsSourceAndRunsItsSearch()
    {
        string path = MakeFile("a 1", "b 2", "a 3");
        // The pipeline greps "a" and then tallies a digit, with a result path beside the log. The
        // grep hits "a 1" and "a 3", which is why two search hits are expected.
        string json = PipelineJson.Serialize(new GuiRequest(new PipelineSpec([new GrepStage("a"), new UniqStage("(\\d)")]),
            ResultPath: Path.Combine(Path.GetDirectoryName(path)!, "out.txt"), Source: path));
        ProApp.LaunchFileArgs = [GuiArguments.Pipeline, json, GuiArguments.Open, nameof(OpenMode.AfterCli)];
        var main = new MainWindow();
        main.Show();
        var view = main.GetLogicalDescendants().OfType<ProMainView>().Single();
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        // The wait covers three things: a search has been set, it has finished, and the results
        // window exists. Each can happen at a different point in the start-up.
        WaitFor(() => vm.ActiveTab?.Session.ActiveSearch is not null && !vm.ActiveTab.Session.IsSearching
            && main.OwnedWindows.OfType<DrillDownWindow>().Any());
        Assert.Equal(path, vm.ActiveTab!.FilePath);
        Assert.Equal(2, vm.ActiveTab.Session.SearchHits.Count);
        // Without a licence the results window does not apply the tally, and no result is written.
        var results = main.OwnedWindows.OfType<DrillDownWindow>().Single();
        // Without a licence, the status shows the localized ProLocked text. The tally panel stays
        // hidden and out.txt is never created.
        WaitFor(() => vm.StatusText == Localizer.Instance["ProLocked"]);
        Assert.False(C<Border>(results, "TallyPanel").IsVisible);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "out.txt")));
        main.Close();
    }

    [AvaloniaFact]
    public void AHandedOverPlanAppliesItsStagesSequenceRangesThenBlockGrep()
    {
        string path = MakeFile("start job", "x", "step", "end job", "start job", "fail", "end job", "start", "end");
        var request = PipelineJson.DeserializeRequest(PipelineJson.Serialize(
            new GuiRequest(new PipelineSpec([new GrepStage("job"), new SeqStage(["start", "end"]), new RangeStage()]))));
        // The request is serialized and read back before planning, so the plan is built from the
        // JSON form. The other two parts of the result are not used here.
        var (plan, _, _) = GuiReplayPlan.For(request);
        Assert.Equal(PipelineShape.Blocks, plan!.Shape);
        Assert.Equal("job", plan.Search.Pattern);
        var (w, _) = Licensed(path, new SearchOptions(plan.Search.Pattern, false, false));
        Assert.True(Wait(w.ApplyStagesAsync(plan.Search, plan.Stages)));
        var rows = C<ListBox>(w, "TextList").Items.Cast<TextStageRow>().ToList();
        Assert.Equal(new[] { "start job\nx\nstep\nend job", "start job\nfail\nend job" }, rows.Select(r => r.Body));
        // The label gives the block's number and its first and last line, joined by an en dash.
        Assert.Equal("#1  1–4", rows[0].StageLabel);
        Assert.True(C<Border>(w, "BlockBar").IsVisible);
        C<TextBox>(w, "BlockGrepBox").Text = "fail";
        C<CheckBox>(w, "BlockInvertCheck").IsChecked = true;
        // Inverted, the block grep for "fail" drops the second block and keeps the first.
        // ResultTextAsync returns the kept block ending with a newline.
        Click(C<Button>(w, "BlockGrepButton"));
        Assert.Equal("start job\nx\nstep\nend job", Assert.Single(C<ListBox>(w, "TextList").Items.Cast<TextStageRow>()).Body);
        Assert.Equal("start job\nx\nstep\nend job\n", Wait(w.ResultTextAsync()));
        Assert.Equal($"uvg job -seq start,end -range {path}", w.CommandLine);
        w.Close();
    }

    [AvaloniaFact]
    public void RangesLongerThanTheCapAreLeftOutAndCountedAsUvgDoes()
    {
        string path = MakeFile("job start", "a", "job end", "job start", "b", "c", "job end");
        var (w, _) = Licensed(path, new SearchOptions("job", false, false));
        Assert.True(Wait(w.SequencesAsync(["start", "end"], new RangeStage(3))));
        Assert.Equal("job start\na\njob end", Assert.Single(C<ListBox>(w, "TextList").Items.Cast<TextStageRow>()).Body);
        Assert.Equal("1 ranges (1 blocks longer than the range cap (3 lines) were left out)", C<TextBlock>(w, "TextSummary").Text);
        w.Close();
    }

    [AvaloniaFact]
    public void ASecondCommandQueryStandsForTheWholePlan()
    {
        string path = MakeLog();
        var (w, _) = Licensed(path, new SearchOptions("user=", false, false));
        // The first parsed stage serves as the search and the rest as the stages after it.
        Task<bool> Apply(string query)
        {
            var stages = SolneRel.Pro.Core.CommandQueryParser.Parse(query, 8).Query!.Stages.Select(s => s.Stage).ToList();
            return w.ApplyStagesAsync(stages[0], stages.Skip(1).ToList());
        }
        // Bob is on lines with i % 4 == 1. Those indices fall in every residue of i % 3, so all
        // three ops appear. Order() is applied because the test does not depend on the tally's row
        // order.
        Assert.True(Wait(Apply(@"user= -grep user=bob -uniq op=(\w+)")));
        Assert.Equal(new[] { "login", "read", "write" }, C<ListBox>(w, "TallyList").Items.Cast<TallyRow>().Select(r => r.Expression).Order());
        Assert.True(Wait(Apply("user= -grep ERROR -head 5")));
        Assert.Equal(new[] { "Search (3,000)", "+ERROR (600)", "-head 5 (5)" }, w.StageTitles);
        var rows = ((ListBox)C<ContentControl>(w, "StageHost").Content!).Items.Cast<ResultRow>();
        Assert.Equal(new[] { "1", "6", "11", "16", "21" }, rows.Select(r => r.Label));
        Assert.Equal($"uvg user= -grep ERROR -head 5 {path}", C<SelectableTextBlock>(w, "CommandLineText").Text);
        w.Close();
    }
}
