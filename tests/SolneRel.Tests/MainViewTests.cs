/*
 * The main view as the program shows it (headless): the window holds ProMainView over a
 * MainViewModel; a file given at launch opens in a tab and the text view shows its lines; tabs
 * switch and close (the last close leaves the start screen), and a tab shown again keeps its line;
 * jump to a line; bookmarks next and previous; search, filters, command queries and the
 * highlighter. The settings and licence records go to a temporary folder and the licence server is
 * the refusing stand-in.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Core;
using SolneRel.Localization;
using SolneRel.Pro.App;
using SolneRel.Pro.App.Views;
using SolneRel.ViewModels;

namespace SolneRel.Tests;

/// <summary>In the licence tests' collection: they point the same per-user folders elsewhere while they run.</summary>
[Collection("Licence")]
public class MainViewTests
{
    /// <summary>The licence server the window's licence service would call: the stand-in that refuses.</summary>
    private static readonly SolneRel.Stubs.RefusingLicenseServer Server = SolneRel.Stubs.RefusingLicenseServer.Start();

    /// <summary>
    /// Runs once, before the first test of this class, so every test here shares the one temporary
    /// folder and the refusing licence server; the collection attribute keeps these tests from
    /// running in parallel with others that change the same environment variables.
    /// </summary>
    static MainViewTests()
    {
        // Settings and licence records are written under a temporary folder, not the user's own.
        string root = Directory.CreateTempSubdirectory("uvg-mainview-").FullName;
        // XDG_CONFIG_HOME and XDG_DATA_HOME are the per-user config and data directory variables;
        // both point into the fresh folder, and they are set before ProApp.StartLicense is called.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable(SolneRel.Pro.Core.UvgLicenseIds.ServerVariable, Server.BaseUrl);
        // English texts are what the assertions compare against ("3 lines", "3 hits", "Apply");
        // the language test switches culture and puts this one back in its finally block.
        Localizer.Instance.Culture = CultureInfo.InvariantCulture;
        ProApp.StartLicense();
    }

    private static string MakeFile(string name, int lines)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllLines(path, Enumerable.Range(1, lines).Select(i => $"line {i} of {name}"));
        return path;
    }

    /// <summary>Runs the UI queue until <paramref name="done"/> holds (files open and index in the background).</summary>
    private static void WaitFor(Func<bool> done)
    {
        // Ten seconds from now; the check sits before each round, so a condition that never holds
        // fails with "timed out" instead of hanging the run.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            // Posted work, such as a finished load or index, only reaches the view models when the
            // UI queue is run; the short sleep gives background threads time to post it.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        // Once the condition holds, one more run lets work queued by that last change finish
        // before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The main window as the program makes it, with <paramref name="files"/> (and options) as launch arguments.</summary>
    private static (MainWindow Window, ProMainView View, MainViewModel Vm) Start(params string[] files)
    {
        // A static value, so it is set before the window is built, and every call replaces
        // whatever the previous test left there.
        ProApp.LaunchFileArgs = files;
        var window = new MainWindow();
        window.Show();
        // Single fails if the window holds no ProMainView or more than one.
        var view = window.GetLogicalDescendants().OfType<ProMainView>().Single();
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        // Paths that don't exist are not counted. With no files the condition holds as soon as the
        // tab list is empty, so callers that expect tabs restored from a saved session wait again
        // on their own.
        WaitFor(() => vm.Tabs.Count == files.Count(File.Exists) && vm.Tabs.All(t => !t.IsLoading && t.Session.IsIndexed));
        return (window, view, vm);
    }

    /// <summary>
    /// Raises the routed Click event directly on the button instead of going through pointer input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void TheLicenceStatusButtonOpensTheLicenseTabOfSettings()
    {
        var (window, view, _) = Start();
        Click(view.LicenseStatusButton);
        // Lets work queued by the click run before the owned windows are inspected.
        Dispatcher.UIThread.RunJobs();
        var settings = Assert.Single(window.OwnedWindows.OfType<SettingsWindow>());
        var tabs = Assert.IsType<TabControl>(settings.Content);
        // The settings window opens on its licence page instead of its first page.
        Assert.Equal(SettingsWindow.LicenseTab, tabs.SelectedIndex);
        settings.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void LaunchFileOpensInATabAndTheViewShowsItsLines()
    {
        string path = MakeFile("a.log", 3);
        var (window, view, vm) = Start(path);
        var tab = Assert.Single(vm.Tabs);
        Assert.Equal("a.log", tab.Title);
        Assert.Same(tab, vm.ActiveTab);
        Assert.Same(tab.Session, view.TextView.Session);
        Assert.False(vm.ShowStart);
        Assert.StartsWith("3 lines", vm.StatusText);
        // StartOfLine and Read take 0-based line indexes, so index 1 is the second line written by
        // MakeFile.
        Assert.Equal("line 2 of a.log", LineLocator.For(tab.Session).Read(LineLocator.For(tab.Session).StartOfLine(1), 1)[0].Text);
        // A change of language re-reads the markup's texts and the status.
        Localizer.Instance.Culture = new CultureInfo("ja-JP");
        try
        {
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("開く...", view.OpenButton.Content);
            Assert.StartsWith("3 行", vm.StatusText);
        }
        finally { Localizer.Instance.Culture = CultureInfo.InvariantCulture; }
        window.Close();
    }

    [AvaloniaFact]
    public async Task ALogWithItsUwvzBesideItShowsAllItsLinesAtOnce()
    {
        string path = MakeFile("side.log", 40);
        // ConvertCommand writes the .uwvz next to the log before the window opens, and exit code 0
        // means it succeeded; it runs on the thread pool rather than the UI thread.
        Assert.Equal(0, await Task.Run(() => ConvertCommand.Run([path], TextWriter.Null, TextWriter.Null)));
        var (window, view, vm) = Start(path);
        Dispatcher.UIThread.RunJobs();
        // The bar's thumb covers the 40 lines on screen: every byte but the last line break.
        Assert.Equal(new FileInfo(path).Length - 1, view.VScroll.ViewportSize);
        window.Close();
    }

    [AvaloniaFact]
    public void SwitchingTabsRebindsTheViewAndClosingTheLastShowsTheStartScreen()
    {
        // Start waits until both files are loaded and indexed, so both tabs exist when the
        // assertions run.
        var (window, view, vm) = Start(MakeFile("a.log", 3), MakeFile("b.log", 5));
        Assert.Equal(2, vm.Tabs.Count);
        // Setting ActiveTab on the view model is enough; the view's session and the status text
        // change with no queue run in between.
        vm.ActiveTab = vm.Tabs[0];
        Assert.Same(vm.Tabs[0].Session, view.TextView.Session);
        Assert.StartsWith("3 lines", vm.StatusText);
        vm.ActiveTab = vm.Tabs[1];
        Assert.Same(vm.Tabs[1].Session, view.TextView.Session);
        Assert.StartsWith("5 lines", vm.StatusText);

        // The close button acts on the active tab, which is b.log after the switch above, so a.log
        // is the one left.
        Click(view.CloseButton);
        WaitFor(() => vm.Tabs.Count == 1);
        Assert.Equal("a.log", vm.ActiveTab!.Title);
        // The last tab closes through its header's command; the view goes back to the start screen.
        vm.ActiveTab.CloseCommand.Execute(null);
        WaitFor(() => vm.Tabs.Count == 0);
        Assert.Null(vm.ActiveTab);
        Assert.Null(view.TextView.Session);
        Assert.True(vm.ShowStart);
        // With no tab left, the encoding choice is back at Auto.
        Assert.Equal(TextDecoding.Auto, vm.SelectedEncoding.Value);
        window.Close();
    }

    [AvaloniaFact]
    public void ATabLeftForAnotherComesBackAtItsLineAndIsSavedAtIt()
    {
        var (window, view, vm) = Start(MakeFile("t1.log", 200), MakeFile("t2.log", 10));
        vm.ActiveTab = vm.Tabs[0];
        view.JumpTo("120");
        vm.ActiveTab = vm.Tabs[1];
        vm.ActiveTab = vm.Tabs[0];
        // Coming back to t1.log restores the offset it had when it was left, not the start of the
        // file.
        Assert.Equal(LineLocator.For(vm.Tabs[0].Session).StartOfLine(119), view.TextView.CurrentOffset);
        // Switching away before saving means the saved line for t1.log has to come from the
        // position kept when the tab was left.
        vm.ActiveTab = vm.Tabs[1];
        // The null-forgiving operator relies on the delegate being set once the window is shown.
        ProApp.RequestSaveSession!();
        // The saved line is the 0-based index 119, the same one the locator uses.
        Assert.Equal(119, ProApp.Settings.SessionTabs[0].Line);
        window.Close();
    }

    [AvaloniaFact]
    public void JumpGoesToALineAndBookmarksAreFoundForwardAndBack()
    {
        var (window, view, vm) = Start(MakeFile("c.log", 200));
        var loc = LineLocator.For(vm.ActiveTab!.Session);
        Assert.True(view.JumpTo("120"));
        Assert.Equal(loc.StartOfLine(119), view.TextView.CurrentOffset);
        // Text that is not a number is refused and JumpTo returns false.
        Assert.False(view.JumpTo("line"));

        Click(view.BookmarkToggleButton);              // on line 120
        view.JumpTo("10");
        Click(view.BookmarkToggleButton);              // on line 10
        view.JumpTo("50");
        Click(view.NextBookmarkButton);
        Assert.Equal(loc.StartOfLine(119), view.TextView.CurrentOffset);
        Click(view.PrevBookmarkButton);
        Assert.Equal(loc.StartOfLine(9), view.TextView.CurrentOffset);
        // Toggling again removes it: from line 10 there is no earlier bookmark to go to.
        Click(view.BookmarkToggleButton);
        Assert.Single(vm.ActiveTab.Session.Bookmarks);
        window.Close();
    }

    [AvaloniaFact]
    public void ACompressedFileOpensThroughTheUwvzMadeFromIt()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string gz = Path.Combine(dir, "d.log.gz");
        // Three lines, gzip-compressed with the fastest level; the file is closed by the using
        // block before the window opens it.
        using (var z = new System.IO.Compression.GZipStream(File.Create(gz), System.IO.Compression.CompressionLevel.Fastest))
            z.Write(System.Text.Encoding.UTF8.GetBytes("first\nsecond\nthird\n"));
        // Answers yes to any confirmation the view would ask; the finally block resets it to null
        // so later tests get the normal behaviour.
        ProMainView.ConfirmForTests = _ => Task.FromResult(true);
        try
        {
            var (window, view, vm) = Start(gz);
            var session = vm.ActiveTab!.Session;
            // Opening the .gz leaves its cached .uwvz at the path SidecarFiles gives for it.
            Assert.True(File.Exists(SolneRel.Pro.Core.SidecarFiles.CompressedCachePathFor(gz)));
            // Three lines read through the cache; GetLine takes a 0-based index, so index 1 is
            // "second".
            Assert.Equal(3, session.Document.TotalLines);
            Assert.Equal("second", session.Document.GetLine(1));
            window.Close();
        }
        finally { ProMainView.ConfirmForTests = null; }
    }

    /// <summary>
    /// An in-memory block source: ReadBlock copies dest.Length bytes starting at offset, and Length
    /// is the size of the array.
    /// </summary>
    private sealed class BytesBlockSource(byte[] bytes) : SolneRel.Pro.Core.IBlockSource
    {
        public long Length => bytes.Length;
        public void ReadBlock(long offset, Span<byte> dest) => bytes.AsSpan((int)offset, dest.Length).CopyTo(dest);
    }

    /// <summary>A merged .uwvz of one.log (3 lines) and two.log (2 lines), with two.log itself beside it.</summary>
    private static async Task<string> MakeMergedAsync()
    {
        // Only two.log is written to disk; one.log exists only inside the merged text.
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "two.log"), "b1\nb2\n");
        string uwvz = Path.Combine(dir, "m.uwvz");
        var text = System.Text.Encoding.UTF8.GetBytes("a1\na2\na3\nb1\nb2\n");
        var sources = new SolneRel.Pro.Core.SidecarMetadata([
            new SolneRel.Pro.Core.SidecarSource("plain", "one.log", 9, LogicalOffset: 0, LogicalLength: 9, FirstLine: 0),
            new SolneRel.Pro.Core.SidecarSource("plain", "two.log", 6, LogicalOffset: 9, LogicalLength: 6, FirstLine: 3)]);
        await SolneRel.Pro.Core.SidecarBuilder.BuildAsync(new BytesBlockSource(text), uwvz, 0, 0, NewlineStyle.Lf, carriedMetadata: sources);
        return uwvz;
    }

    /// <summary>
    /// Stands in for the file picker: whatever dialog the base class would show, this returns the
    /// fixed paths.
    /// </summary>
    private sealed class FixedOpener(params string[] paths) : DocumentOpener
    {
        /// <summary>
        /// The same list comes back on every call, and the TopLevel argument is ignored.
        /// </summary>
        public override Task<IReadOnlyList<string>> PickPathsAsync(TopLevel top) => Task.FromResult<IReadOnlyList<string>>(paths);
    }

    [AvaloniaFact]
    public async Task ABundlePickedWithOtherFilesOpensAlone()
    {
        string uwvz = await MakeMergedAsync();
        ProApp.Settings.SessionTabs.Clear();          // nothing to restore: the view starts empty
        var (window, view, vm) = Start();
        var opener = ProApp.DocumentOpener;
        // The opener is a static of ProApp; the previous one is put back in the finally block so
        // later tests use it again.
        ProApp.DocumentOpener = new FixedOpener(MakeFile("p.log", 2), uwvz);
        ProMainView.ConfirmForTests = _ => Task.FromResult(true);
        try
        {
            Click(view.OpenButton);
            WaitFor(() => vm.Tabs.Count > 0 && vm.Tabs.All(t => t.Session.IsIndexed));
            // Only the bundle gets a tab; p.log, picked along with it, is not opened.
            Assert.Equal("m.uwvz", Assert.Single(vm.Tabs).Title);
        }
        finally { ProApp.DocumentOpener = opener; ProMainView.ConfirmForTests = null; }
        window.Close();
    }

    [AvaloniaFact]
    public void CtrlOOpensWhatThePickerGives()
    {
        ProApp.Settings.SessionTabs.Clear();          // nothing to restore: the view starts empty
        var (window, _, vm) = Start();
        var opener = ProApp.DocumentOpener;
        ProApp.DocumentOpener = new FixedOpener(MakeFile("o.log", 2));
        try
        {
            // Sends Ctrl+O through the headless window's key input, so it goes through the
            // window's key handling instead of calling the open command directly.
            window.KeyPress(Avalonia.Input.Key.O, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.O, null);
            WaitFor(() => vm.Tabs.Count > 0 && vm.Tabs.All(t => t.Session.IsIndexed));
            Assert.Equal("o.log", Assert.Single(vm.Tabs).Title);
        }
        finally { ProApp.DocumentOpener = opener; }
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMergedUwvzNumbersPerFileAndOpensASourceInItsOwnTab()
    {
        string uwvz = await MakeMergedAsync();
        var (window, view, vm) = Start(uwvz);
        // The merged-files button only shows for a .uwvz made from more than one source.
        Assert.True(view.MergedFilesButton.IsVisible);
        Assert.Equal("two.log:2", view.TextView.LineLabel!(5));

        Click(view.MergedFilesButton);
        var popup = Assert.Single(window.OwnedWindows.OfType<FileListPopup>());
        var list = popup.GetLogicalDescendants().OfType<ListBox>().Single();
        // This relies on the popup's open-in-tab button being its first button.
        var openInTab = popup.GetLogicalDescendants().OfType<Button>().First();
        // Index 1 is two.log, the source whose file actually sits next to the bundle.
        list.SelectedIndex = 1;
        Click(openInTab);
        // The source opens as a separate second tab, and that tab becomes the active one.
        WaitFor(() => vm.Tabs.Count == 2 && !vm.Tabs[1].IsLoading);
        Assert.Equal("two.log", vm.ActiveTab!.Title);
        // Asking again switches to the tab already open.
        vm.ActiveTab = vm.Tabs[0];
        // Clicking again with two.log already open doesn't add a tab.
        Click(openInTab);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, vm.Tabs.Count);
        Assert.Equal("two.log", vm.ActiveTab!.Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task KeyboardSelectionIsCopied()
    {
        var (window, view, vm) = Start(MakeFile("k.log", 5));
        var tv = view.TextView;
        // Raises KeyDown on the text view itself, so the keys go to its handlers and not to the
        // window's shortcuts.
        void Key(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers mods = Avalonia.Input.KeyModifiers.None) =>
            tv.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = key, KeyModifiers = mods });
        Key(Avalonia.Input.Key.Down);
        Key(Avalonia.Input.Key.Down, Avalonia.Input.KeyModifiers.Shift);
        Key(Avalonia.Input.Key.End, Avalonia.Input.KeyModifiers.Shift);
        // Selected lines are joined with "\n", and there is no break after the last one.
        Assert.Equal("line 2 of k.log\nline 3 of k.log", tv.SelectedText());
        Key(Avalonia.Input.Key.C, Avalonia.Input.KeyModifiers.Control);
        // The copy is handled through queued work, so the queue runs before the clipboard is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("line 2 of k.log\nline 3 of k.log", await window.Clipboard!.GetTextAsync());
        // A rectangle takes the same columns of each line.
        tv.RectangleMode = true;
        Key(Avalonia.Input.Key.Home, Avalonia.Input.KeyModifiers.Control);
        Key(Avalonia.Input.Key.Down, Avalonia.Input.KeyModifiers.Shift);
        for (int i = 0; i < 4; i++) Key(Avalonia.Input.Key.Right, Avalonia.Input.KeyModifiers.Shift);
        Assert.Equal("line\nline", tv.SelectedText());
        window.Close();
    }

    [AvaloniaFact]
    public void TheSavedSessionOpensAgainAtTheSavedLine()
    {
        var (window, view, vm) = Start(MakeFile("r1.log", 10), MakeFile("r2.log", 100));
        // The last launch file is the active tab, so the jump moves r2.log.
        view.JumpTo("50");
        ProApp.RequestSaveSession!();
        window.Close();
        // Lets the window's closing work run before the second window is made.
        Dispatcher.UIThread.RunJobs();

        // No launch files: the tabs come only from the saved session, which is why the wait below
        // is needed.
        var (again, view2, vm2) = Start();
        WaitFor(() => vm2.Tabs.Count == 2 && vm2.Tabs.All(t => t.Session.IsIndexed));
        Assert.Equal(new[] { "r1.log", "r2.log" }, vm2.Tabs.Select(t => t.Title));
        Assert.Equal("r2.log", vm2.ActiveTab!.Title);
        Assert.Equal(LineLocator.For(vm2.ActiveTab.Session).StartOfLine(49), view2.TextView.CurrentOffset);
        again.Close();
    }

    [AvaloniaFact]
    public void TheTabActiveAtExitIsActiveAgainAndEachTabShowsItsSavedLine()
    {
        var (window, view, vm) = Start(MakeFile("s1.log", 100), MakeFile("s2.log", 100));
        // s1.log is made active before the jump and the save, so it is the tab active at exit.
        vm.ActiveTab = vm.Tabs[0];
        view.JumpTo("50");
        ProApp.RequestSaveSession!();
        window.Close();
        Dispatcher.UIThread.RunJobs();
        // The stored value is a 0-based index, so 19 is checked below as StartOfLine(19).
        ProApp.Settings.SessionTabs[1].Line = 19;     // a line kept from an earlier start, the tab not shown since

        var (again, view2, vm2) = Start();
        WaitFor(() => vm2.Tabs.Count == 2 && vm2.Tabs.All(t => t.Session.IsIndexed));
        // The saved active tab comes back active, even though it is not the last tab in the list.
        Assert.Equal("s1.log", vm2.ActiveTab!.Title);
        Assert.Equal(LineLocator.For(vm2.ActiveTab.Session).StartOfLine(49), view2.TextView.CurrentOffset);
        vm2.ActiveTab = vm2.Tabs[1];
        // A tab shown for the first time after the restore opens at its saved line, not at the
        // top.
        Assert.Equal(LineLocator.For(vm2.ActiveTab.Session).StartOfLine(19), view2.TextView.CurrentOffset);
        again.Close();
    }

    [AvaloniaFact]
    public void ChoosingAnEncodingDecodesTheTabAgain()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "l1.log");
        // The byte after "caf" is a lone non-ASCII byte, which is not valid UTF-8 on its own, so
        // the result depends on which decoding is chosen.
        File.WriteAllBytes(path, [(byte)'c', (byte)'a', (byte)'f', 0xE9, (byte)'\n', (byte)'x', (byte)'\n']);
        var (window, view, vm) = Start(path);
        var session = vm.ActiveTab!.Session;
        // Picking an item in the combo starts the decode again; the wait below covers the re-index
        // that follows.
        view.EncodingCombo.SelectedItem = vm.EncodingOptions.Single(o => o.Value == TextDecoding.Latin1);
        WaitFor(() => session.IsIndexed && !vm.ActiveTab.IsLoading);
        Assert.Equal(TextDecoding.Latin1, session.Decoding);
        Assert.Equal("café", LineLocator.For(session).Read(0, 1)[0].Text);
        Assert.StartsWith("ISO-8859-1", vm.EncodingInfo);
        window.Close();
    }

    /// <summary>
    /// A plain fact with no window: it only saves and loads the settings file, which goes to the
    /// temporary config folder set up in the static constructor.
    /// </summary>
    [Fact]
    public void TheViewsSettingsComeBackFromTheSettingsFile()
    {
        var s = new SolneRel.Services.AppSettings();
        // The values are distinct, so each one can be checked after the round trip.
        s.PushRecent("/logs/a.log");
        s.PushSearchHistory("timeout");
        s.SessionTabs.Add(new SolneRel.Services.SessionTab { Path = "/logs/a.log", Line = 41 });
        s.PredefinedFilters.Add(new SolneRel.Services.PredefinedFilter { Name = "n", Pattern = "{word:text}", IsRegex = true });
        s.Highlighters.Sets.Add(new SolneRel.Services.HlSet("id1", "Set", [new SolneRel.Services.HlRule("db", "#FFCC80")]));
        s.Highlighters.ActiveSetId = "id1";
        s.Save();
        // Load reads the file back into a new object, so each assertion checks a value that was
        // serialized and read back.
        var back = SolneRel.Services.AppSettings.Load();
        Assert.Equal(["/logs/a.log"], back.RecentFiles);
        Assert.Equal("timeout", back.SearchHistory[0]);
        Assert.Equal(41, Assert.Single(back.SessionTabs).Line);
        Assert.Equal("{word:text}", back.PredefinedFilters.Single(f => f.Name == "n").Pattern);
        Assert.Equal("db", back.Highlighters.Sets.Single(x => x.Id == "id1").Rules.Single().Pattern);
        Assert.Equal("id1", back.Highlighters.ActiveSetId);
    }

    // ---- search ----

    private static string MakeHitFile()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.log");
        File.WriteAllLines(path, Enumerable.Range(1, 20).Select(i => i is 3 or 7 or 12 ? $"line {i} hit" : $"line {i}"));
        return path;
    }

    private static void Search(ProMainView view, MainViewModel vm, string text, bool regex = false)
    {
        // Sets the text and the regex flag, then clicks the search button as a user would.
        vm.SearchText = text;
        vm.SearchIsRegex = regex;
        Click(view.SearchButton);
        // Waits until the search is finished; for a regex it waits only for that, because a
        // refused pattern may never install a search of its own.
        WaitFor(() => vm.ActiveTab!.Session is { IsSearching: false } s && (s.ActiveSearch is not null || regex));
    }

    [AvaloniaFact]
    public void SearchCountsHitsAndNextPreviousStepBetweenThem()
    {
        var (window, view, vm) = Start(MakeHitFile());
        var loc = LineLocator.For(vm.ActiveTab!.Session);
        Search(view, vm, "hit");
        Assert.Equal("3 hits", vm.SearchInfo);
        // A search that ran is put first in the saved search history.
        Assert.Equal("hit", ProApp.Settings.SearchHistory[0]);
        Click(view.NextHitButton);
        Assert.Equal(loc.StartOfLine(2), view.TextView.CurrentOffset);
        Click(view.NextHitButton);
        Assert.Equal(loc.StartOfLine(6), view.TextView.CurrentOffset);
        // The counter shows where the current hit falls among all hits.
        Assert.Equal("2 / 3 hits", vm.SearchInfo);
        Click(view.PrevHitButton);
        Assert.Equal(loc.StartOfLine(2), view.TextView.CurrentOffset);
        // A bad regex is refused before anything runs; the last search stays.
        Search(view, vm, "(", regex: true);
        Assert.Equal("hit", vm.ActiveTab.Session.ActiveSearch!.Pattern);
        Assert.StartsWith("Invalid regular expression", vm.StatusText);
        window.Close();
    }

    [AvaloniaFact]
    public void APredefinedFilterWithAPlaceholderSelectsItForTyping()
    {
        var (window, view, vm) = Start(MakeHitFile());
        // Uses the first filter whose pattern holds the {word:text} placeholder, so it relies on
        // the list offering one.
        var filter = vm.PredefinedFilters.First(f => f.Pattern.Contains("{word:text}"));
        view.PredefinedCombo.SelectedItem = filter;
        Dispatcher.UIThread.RunJobs();
        // The TextBox inside SearchBox's template is the one that holds the selection.
        var box = view.SearchBox.GetVisualDescendants().OfType<TextBox>().Single();
        Assert.Equal(filter.Pattern, vm.SearchText);
        // Only the placeholder is selected, so typing replaces it and leaves the rest of the
        // pattern alone.
        Assert.Equal("{word:text}", box.SelectedText);
        // Choosing the filter only fills the box; no search runs until it is submitted.
        Assert.Null(vm.ActiveTab!.Session.ActiveSearch);

        // The current search is saved as a filter; the × of its row in the drop-down deletes it.
        vm.SearchText = "line 7";
        Click(view.SaveFilterButton);
        // The saved filter takes the search text as its name.
        var saved = Assert.Single(vm.PredefinedFilters, f => f.Name == "line 7");
        // The drop-down is never opened, so its row is built from the item template by hand and
        // given the filter as DataContext, which is what the row's × button acts on.
        var row = (Panel)view.PredefinedCombo.ItemTemplate!.Build(saved)!;
        row.DataContext = saved;
        Click(row.Children.OfType<Button>().Single());
        Assert.DoesNotContain(vm.PredefinedFilters, f => f.Name == "line 7");
        // Deleting from the drop-down also removes the filter from the saved settings.
        Assert.DoesNotContain(ProApp.Settings.PredefinedFilters, f => f.Name == "line 7");
        window.Close();
    }

    [AvaloniaFact]
    public void ACommandQueryRunsItsFirstStageAndGivesTheRestToTheResults()
    {
        var (window, view, vm) = Start(MakeHitFile());
        // Only "hit" runs against the tab; "-grep 7 -v" is handed on as the later stages.
        Search(view, vm, "hit -grep 7 -v");
        Assert.Equal("hit", vm.ActiveTab!.Session.ActiveSearch!.Pattern);
        // All 3 hits are still there, because the later stages are not applied to the tab's own
        // search.
        Assert.Equal(3, vm.ActiveTab.Session.SearchHits.Count);
        // The rest of the stages go to the results window, which applies them only with a licence.
        var results = Assert.Single(window.OwnedWindows.OfType<DrillDownWindow>());
        // The licence server refuses every request, so the results window reports the locked
        // message.
        WaitFor(() => vm.StatusText == Localizer.Instance["ProLocked"]);
        // Without a licence the results window lists only one stage.
        Assert.Single(results.StageTitles);
        window.Close();
    }

    [AvaloniaFact]
    public void AHighlighterRuleColoursMatchesInTheView()
    {
        var (window, view, vm) = Start(MakeHitFile());
        Click(view.HighlighterButton);
        var hl = Assert.Single(window.OwnedWindows.OfType<SolneRel.Views.HighlighterWindow>());
        var model = Assert.IsType<SolneRel.ViewModels.HighlighterViewModel>(hl.DataContext);
        model.NewPattern = "hit";
        // Adds a rule matching "hit" to the selected set.
        model.AddRule();
        // The view previews the rule at once.
        Assert.Equal((7, 3), view.TextView.Highlighter!.Spans("line 3 hit").Select(x => (x.Start, x.Length)).Single());
        // The button is found by its invariant-culture caption.
        Click(hl.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Apply"));
        // Apply stores the chosen set's id on the active tab.
        Assert.Equal(model.SelectedSet!.Id, vm.ActiveTab!.HighlighterSetId);
        window.Close();
    }
}
