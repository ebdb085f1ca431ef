/*
 * Edit mode in the main view (headless). Without a licence the edit controls are disabled and say
 * why, and the edit toggle does nothing. The licensed paths start behind the licence check: the
 * test starts the editor with the engine (EditModeController.StartAsync over the .uwvz the view
 * prepares) and hands it to the view, then drives the view's own members: typing, undo, redo,
 * replace, save (the text file holds the edit), save as .uwvz (read back), and the close prompt's
 * Cancel.
 * Settings and licence records go to a temporary folder.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Editor.Core;
using SolneRel.Localization;
using SolneRel.Pro.App;
using SolneRel.Pro.App.Views;
using SolneRel.Pro.Core;
using SolneRel.ViewModels;

namespace SolneRel.Tests;

public class EditModeTests
{
    static EditModeTests()
    {
        if (ProApp.License is null)
        {
            var home = Directory.CreateTempSubdirectory("editmode-home-").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Localizer.Instance.Culture = CultureInfo.InvariantCulture;
            ProApp.StartLicense();
        }
    }

    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static void Await(Task task) => WaitFor(() => task.IsCompleted);

    private static T Await<T>(Task<T> task) { WaitFor(() => task.IsCompleted); return task.Result; }

    private static (MainWindow Window, ProMainView View, MainViewModel Vm, string Path) Start(string text)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("editmode-").FullName, "e.log");
        File.WriteAllText(path, text);
        ProApp.LaunchFileArgs = new[] { path };
        var window = new MainWindow();
        window.Show();
        var view = window.GetLogicalDescendants().OfType<ProMainView>().Single();
        var vm = (MainViewModel)view.DataContext!;
        WaitFor(() => vm.Tabs.Count == 1 && !vm.Tabs[0].IsLoading && vm.Tabs[0].Session.IsIndexed);
        return (window, view, vm, path);
    }

    /// <summary>Edit mode as the licensed toggle starts it, but with the engine called directly.</summary>
    private static DocumentTabViewModel Edit(ProMainView view, MainViewModel vm)
    {
        var viewer = vm.ActiveTab!;
        var uwvz = Await(view.PrepareEditUwvzAsync(viewer))!;
        var editor = Await(EditModeController.StartAsync(uwvz, viewer.Title,
            new PersistedLineIndexCheckpoints(PersistedLineIndex.TryLoad(uwvz, null)!), viewer.Session.NewlineStyle));
        return view.AttachEditor(viewer, editor);
    }

    /// <summary>Closes the window, answering "Don't save" for edited tabs.</summary>
    private static void CloseDiscarding(Window window)
    {
        ProMainView.ConfirmForTests = _ => Task.FromResult(false);
        try
        {
            window.Close();
            WaitFor(() => !window.IsVisible);
        }
        finally { ProMainView.ConfirmForTests = null; }
    }

    /// <summary>Answers Cancel in the save question the window shows.</summary>
    private static void AnswerCancel(Window window)
    {
        WaitFor(() => window.OwnedWindows.Count == 1);
        var cancel = window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => b.IsCancel);
        cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WaitFor(() => window.OwnedWindows.Count == 0);
    }

    private static string Line(DocumentTabViewModel tab, long line) => tab.Session.Document.GetLine(line);

    [AvaloniaFact]
    public void WithoutALicenceTheEditControlsAreDisabledAndSayWhy()
    {
        var (window, view, vm, _) = Start("one\ntwo\n");
        Assert.False(ProApp.License.Features.CanEdit);
        foreach (var c in new Control[] { view.EditToggle, view.SaveButton, view.DeleteLinesButton, view.ReplaceButton, view.ReplaceBox })
            Assert.False(c.IsEnabled);
        Assert.True(view.EditLockNote.IsVisible);
        Assert.False(string.IsNullOrEmpty(view.EditLockNote.Text));
        Assert.Equal(view.EditLockNote.Text, ToolTip.GetTip(view.EditToggle));
        // Checking the toggle from code does not start editing either.
        view.EditToggle.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("[edit]", vm.ActiveTab!.Title);
        Assert.False(File.Exists(SidecarFiles.CompressedCachePathFor(vm.ActiveTab.FilePath)));
        window.Close();
    }

    [AvaloniaFact]
    public void TypedTextUndoesRedoesAndSavesIntoTheFile()
    {
        var (window, view, vm, path) = Start("alpha\nbeta\ngamma\n");
        var tab = Edit(view, vm);
        Assert.Same(tab, vm.ActiveTab);
        Assert.Same(tab.Session, view.TextView.Session);
        view.TextView.PlaceCaret(LineLocator.For(tab.Session).StartOfLine(1));
        // Keys typed in the text view, as a person types them.
        view.TextView.Focus();
        window.KeyTextInput("new ");
        window.KeyTextInput("bx");
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        Assert.Equal("new bbeta", Line(tab, 1));
        Assert.EndsWith("* [edit]", tab.Title);

        // The burst is one step.
        Await(view.UndoRedoAsync(redo: false));
        Assert.Equal("beta", Line(tab, 1));
        Await(view.UndoRedoAsync(redo: true));
        Assert.Equal("new bbeta", Line(tab, 1));

        Assert.True(Await(view.SaveActiveAsync()));
        Assert.Equal("alpha\nnew bbeta\ngamma\n", File.ReadAllText(path));
        Assert.Equal("e.log [edit]", tab.Title);

        // Leaving edit mode brings the viewer back, read again from the saved file.
        view.EditToggle.IsChecked = false;
        WaitFor(() => vm.ActiveTab is { } t && !t.Title.Contains("[edit]") && t.Session.IsIndexed);
        Assert.Equal("new bbeta", Line(vm.ActiveTab!, 1));
        window.Close();
    }

    [AvaloniaFact]
    public void ReplaceSearchesThenReplacesEveryMatchAsOneStep()
    {
        var (window, view, vm, _) = Start("a1\nb\na2 a3\n");
        var tab = Edit(view, vm);
        vm.SearchText = "a";
        view.ReplaceBox.Text = "Q";
        view.StartReplace();
        WaitFor(() => Line(tab, 2) == "Q2 Q3");
        Assert.Equal("Q1", Line(tab, 0));
        Assert.Equal("b", Line(tab, 1));
        Assert.Equal("Q", Assert.Single((IEnumerable<object>)view.ReplaceBox.ItemsSource!));
        Await(view.UndoRedoAsync(redo: false));
        Assert.Equal("a2 a3", Line(tab, 2));
        Assert.Equal("a1", Line(tab, 0));
        CloseDiscarding(window);
    }

    [AvaloniaFact]
    public void SaveAsUwvzWritesAUwvzThatReadsBack()
    {
        var (window, view, vm, path) = Start("a\nb\nc\n");
        var tab = Edit(view, vm);
        view.TextView.PlaceCaret(LineLocator.For(tab.Session).StartOfLine(2));
        view.TypeText("X");
        string target = Path.Combine(Path.GetDirectoryName(path)!, "copy.uwvz");
        ProMainView.SavePathPicker = _ => Task.FromResult<string?>(target);
        try { Await(view.SaveAsAsync()); }
        finally { ProMainView.SavePathPicker = null; }
        string text = target + ".txt";
        Await(EditorIo.ExportTextAsync(target, text, applyEdits: false));
        Assert.Equal("a\nb\nXc\n", File.ReadAllText(text));
        // The file itself is as it was.
        Assert.Equal("a\nb\nc\n", File.ReadAllText(path));
        window.Close();
    }

    [AvaloniaFact]
    public void CancelInTheCloseQuestionKeepsTheEditedTabAndTheWindow()
    {
        var (window, view, vm, path) = Start("a\nb\n");
        var tab = Edit(view, vm);
        view.TypeText("Z");
        vm.RequestClose(tab);
        AnswerCancel(window);
        Assert.Contains(tab, vm.Tabs);
        Assert.Equal("Za", Line(tab, 0));
        // Closing the window asks the same; Cancel keeps the window and the tab.
        window.Close();
        AnswerCancel(window);
        Assert.True(window.IsVisible);
        Assert.Contains(tab, vm.Tabs);

        // Don't save: the tab closes, the file and its record of edits stay as they were.
        ProMainView.ConfirmForTests = _ => Task.FromResult(false);
        try
        {
            vm.RequestClose(tab);
            WaitFor(() => vm.Tabs.Count == 0);
        }
        finally { ProMainView.ConfirmForTests = null; }
        Assert.Equal("a\nb\n", File.ReadAllText(path));
        Assert.False(File.Exists(EwvzFile.PathFor(SidecarFiles.CompressedCachePathFor(path))));
        window.Close();
    }
}
