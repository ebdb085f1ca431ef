/*
 * The main view as the program shows it (headless): the window holds ProMainView over a
 * MainViewModel; a file given at launch opens in a tab and the text view shows its lines; tabs
 * switch and close (the last close leaves the start screen); jump to a line; bookmarks next and
 * previous. The settings go to a temporary folder.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Core;
using SolneRel.Localization;
using SolneRel.Pro.App;
using SolneRel.Pro.App.Views;
using SolneRel.ViewModels;

namespace SolneRel.Tests;

public class MainViewTests
{
    static MainViewTests()
    {
        // Settings and licence records are written under a temporary folder, not the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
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
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The main window as the program makes it, opened with <paramref name="files"/> as launch arguments.</summary>
    private static (MainWindow Window, ProMainView View, MainViewModel Vm) Start(params string[] files)
    {
        ProApp.LaunchFileArgs = files;
        var window = new MainWindow();
        window.Show();
        var view = window.GetLogicalDescendants().OfType<ProMainView>().Single();
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        WaitFor(() => vm.Tabs.Count == files.Length && vm.Tabs.All(t => !t.IsLoading && t.Session.IsIndexed));
        return (window, view, vm);
    }

    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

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
        Assert.Equal("line 2 of a.log", LineLocator.For(tab.Session).Read(LineLocator.For(tab.Session).StartOfLine(1), 1)[0].Text);
        window.Close();
    }

    [AvaloniaFact]
    public void SwitchingTabsRebindsTheViewAndClosingTheLastShowsTheStartScreen()
    {
        var (window, view, vm) = Start(MakeFile("a.log", 3), MakeFile("b.log", 5));
        Assert.Equal(2, vm.Tabs.Count);
        vm.ActiveTab = vm.Tabs[0];
        Assert.Same(vm.Tabs[0].Session, view.TextView.Session);
        Assert.StartsWith("3 lines", vm.StatusText);
        vm.ActiveTab = vm.Tabs[1];
        Assert.Same(vm.Tabs[1].Session, view.TextView.Session);
        Assert.StartsWith("5 lines", vm.StatusText);

        Click(view.CloseButton);
        WaitFor(() => vm.Tabs.Count == 1);
        Assert.Equal("a.log", vm.ActiveTab!.Title);
        // The last tab closes through its header's command; the view goes back to the start screen.
        vm.ActiveTab.CloseCommand.Execute(null);
        WaitFor(() => vm.Tabs.Count == 0);
        Assert.Null(vm.ActiveTab);
        Assert.Null(view.TextView.Session);
        Assert.True(vm.ShowStart);
        Assert.Equal(TextDecoding.Auto, vm.SelectedEncoding.Value);
        window.Close();
    }

    [AvaloniaFact]
    public void JumpGoesToALineAndBookmarksAreFoundForwardAndBack()
    {
        var (window, view, vm) = Start(MakeFile("c.log", 200));
        var loc = LineLocator.For(vm.ActiveTab!.Session);
        Assert.True(view.JumpTo("120"));
        Assert.Equal(loc.StartOfLine(119), view.TextView.CurrentOffset);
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
        using (var z = new System.IO.Compression.GZipStream(File.Create(gz), System.IO.Compression.CompressionLevel.Fastest))
            z.Write(System.Text.Encoding.UTF8.GetBytes("first\nsecond\nthird\n"));
        ProMainView.ConfirmForTests = _ => Task.FromResult(true);
        try
        {
            var (window, view, vm) = Start(gz);
            var session = vm.ActiveTab!.Session;
            Assert.True(File.Exists(SolneRel.Pro.Core.SidecarFiles.CompressedCachePathFor(gz)));
            Assert.Equal(3, session.Document.TotalLines);
            Assert.Equal("second", session.Document.GetLine(1));
            window.Close();
        }
        finally { ProMainView.ConfirmForTests = null; }
    }
}
