/*
 * Holds the state of an Avalonia UserControl: the view model and session references, flags whose
 * names mark them as suppressors, pending command-line values, timers, popup windows and an edit
 * cancellation source, plus three size limits and several static delegate hooks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SolneRel.ViewModels;
using SolneRel.Views;
using SolneRel.Controls;
using SolneRel.Core;
using SolneRel.Localization;
using SolneRel.Services;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Editor.Core;
using SolneRel.Pro.App;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
    /// <summary>
    /// With no initializer, reference fields such as this start as null and bool flags start as
    /// false.
    /// </summary>
    private MainViewModel? _vm;
    private DocumentSession? _statusSession;
    private readonly Dictionary<DocumentSession, Avalonia.Controls.Window> _filterWindows = new();
    private readonly Dictionary<DocumentSession, FilterResultsViewModel> _filterVms = new();
    private bool _suppressEncodingApply;
    private bool _suppressToggleApply;
    private CommandQuery? _pendingCommand;           // command-line settings, applied on first open
    private HighlighterWindow? _highlighterWindow;   // the open highlighter float window, if any
    private bool _autoPopupPending;                 // auto popup: open the table once a scan lands
    private long _currentHitOrdinal;
    private MergedSourceMap? _mergedMap;             // the open merged document's per-file attribution
    private readonly Dictionary<DocumentSession, MergedSourceMap> _mergedMaps = new();
    private bool _suppressFavApply;
    private System.Threading.CancellationTokenSource? _editOpCts;
    private DispatcherTimer? _indexRebuildTimer;
    private DispatcherTimer? _noticeTimer;           // launch-notice banner auto-hide
    private bool _suppressEditToggle;
    private bool _cliAutoClose;
    private readonly Dictionary<DocumentTabViewModel, long> _pendingRestoreLine = new();
    private bool _cliSearchPending;
    private string? _pendingCliTally;
    private PipelineStage _pendingCliText;
    private IReadOnlyList<PipelineStage> _pendingCliSkipped = Array.Empty<PipelineStage>();
    private GuiReplayPlan? _pendingCliShape;
    private bool _pendingCliCsv;
    private string? _pendingCliHeader;
    private readonly Dictionary<DocumentSession, Stopwatch> _openWatches = new();
    /// <summary>
    /// Static, so one delegate is shared by every ProMainView in the process, and it stays null
    /// until something in the assembly assigns it.
    /// </summary>
    internal static Func<string, Task<bool>>? ConfirmForTests;
    internal static Func<string, Task<string?>>? AskIndexPathForTests;
    private readonly Dictionary<DocumentTabViewModel, EditModeController> _editors = new();
    private readonly Dictionary<DocumentTabViewModel, DocumentTabViewModel> _viewerOf = new();
    private readonly ObservableCollection<string> _replaceHistory = new();
    private bool _editTranscoded;
    private DispatcherTimer? _taskTicker;
    /// <summary>
    /// This int constant is compiled into each use, so changing 2000 here changes every comparison
    /// against it.
    /// </summary>
    private const int UndoProgressThreshold = 2000;
    private bool _replaceAfterSearch;
    private TimeSpan _prerollElapsed;
    private string? _prerollLabel;
    private EditProgressWindow? _taskWindow;
    private bool _rebuildShown;
    private TypingSession? _typing;
    private readonly Dictionary<DocumentSession, FileTabGroup<DocumentTabViewModel>> _mergedGroups = new();
    private readonly Dictionary<DocumentSession, string> _mergedPaths = new();
    private DispatcherTimer? _typingIdle;
    /// <summary>
    /// Typed long so it compares with long character counts without a cast; the value is five
    /// million.
    /// </summary>
    private const long ClipboardMaxChars = 5_000_000;
    internal static Func<string, Task<string?>>? SavePathPicker;
    private EditProgressWindow? _progressWindow;
    private bool _progressFinished;
    private FileListPopup? _fileListWindow;
    private DispatcherTimer? _bannerTimer;
    private bool _bannerIsSaveFailure;
    private const long MaxRangeBookmarks = 100_000;
    private DispatcherTimer? _originalTimer;
    private DocumentSession? _originalSeen;
    private bool _originalShown;

    /// <summary>
    /// Private and static, so only this class can set it, and one handler is shared across all
    /// instances.
    /// </summary>
    private static Action<object>? _sharedHandler;

    public ProMainView()
    {
        InitializeComponent();
        TabStripScroll.Attach(TabScroll, TabStripControl);
        // Awaiting an empty action at Background priority lets already queued input and rendering
        // run first, so long edit operations that await this hook keep the window responsive. The
        // assignment goes through the type, so every view built later replaces it.
        EditModeController.YieldToUi = async () =>
        {
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        };
        WireCoreTrace();
        TextView.AttachScrollBar(VScroll);
        TextView.AttachHScrollBar(HScroll);
        TextView.StateChanged += (_, _) => UpdateStatus();
        OpenButton.Click += OnOpenClick;
        CloseButton.Click += (_, _) => CloseActiveTab();
        JumpButton.Click += OnJumpClick;
        // Cancel only acts when a tab is active.
        CancelButton.Click += (_, _) => { if (_vm?.ActiveTab?.Session is { } s) ProDocuments.CancelIndexing(s); };
        LineNumberCheck.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate check state counts as showing line numbers.
            TextView.ShowLineNumbers = LineNumberCheck.IsChecked ?? true;
            TextView.InvalidateVisual();
        };
        EncodingCombo.SelectionChanged += OnEncodingChanged;
        ProApp.PushSearchHistory = PushSearchHistory;
        OperationLog.Changed += UpdateLastOperation;
        UpdateLastOperation();
        HistoryBox.ShowOnFocus(SearchBox);
        HistoryBox.ShowOnFocus(ReplaceBox);
        SearchButton.Click += (_, _) => StartSearch();
        SearchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                StartSearch();
                // Marking Enter handled keeps it from also reaching other key handlers.
                e.Handled = true;
            }
        };
        ClearSearchButton.Click += (_, _) => ClearSearch();
        NextHitButton.Click += (_, _) => GoToHit(next: true);
        PrevHitButton.Click += (_, _) => GoToHit(next: false);
        Minimap.JumpRequested += (_, pct) =>
        {
            TextView.JumpToPercent(pct);
            TextView.Focus();
        };
        // This is a second StateChanged handler alongside the status update, so scrolling
        // refreshes both the status and the minimap position.
        TextView.StateChanged += (_, _) => Minimap.ViewOffset = TextView.CurrentOffset;
        Localizer.Instance.PropertyChanged += (_, _) => OnLanguageChanged();
        FilterResultsButton.Click += (_, _) => OpenFilterResults();
        MergedFilesButton.Click += (_, _) => OpenMergedFiles();
        HighlighterButton.Click += (_, _) => OpenHighlighter();
        CommandLineButton.Click += (_, _) => OpenCommandLine();
        ApplyHighlighter();
        TextView.ColorLabelRequested += OnColorLabelRequested;
        TextView.OpenHighlighterRequested += () => OpenHighlighter();
        FavoriteToggle.IsCheckedChanged += (_, _) =>
        {
            // The suppress flag lets code sync the toggle to the active tab without flipping the
            // stored favorite.
            if (!_suppressFavApply) ToggleFavorite();
        };
        StartOpenButton.Click += OnOpenClick;
        StartRecentList.DoubleTapped += (_, _) => OpenStartSelection(StartRecentList);
        StartFavoritesList.DoubleTapped += (_, _) => OpenStartSelection(StartFavoritesList);
        InitEditUi();
        Loaded += (_, _) =>
        {
            // Open requests are routed to this view only after it has loaded.
            ProApp.RequestOpenFiles = paths => OpenPathsAsync(paths.ToList());
            HookCompressedOpen();
            // Launch arguments come first, then paths queued before the view loaded. A null
            // argument list counts as empty.
            var inbound = (ProApp.LaunchFileArgs ?? Array.Empty<string>()).Concat(
                ProApp.TakePendingOpen()).ToArray();
            RunStartup(inbound);
        };
        SaveFilterButton.Click += (_, _) => SaveCurrentAsFilter();
        PredefinedCombo.SelectionChanged += (_, _) =>
        {
            if (PredefinedCombo.SelectedItem is PredefinedFilter pf)
            {
                ApplyPredefinedFilter(pf);
                // Clearing the selection lets the same predefined filter be picked again. The null
                // this sets fires the handler once more, but the pattern check ignores it.
                PredefinedCombo.SelectedItem = null;
            }
        };
        BookmarkToggleButton.Click += (_, _) => ToggleBookmarkHere();
        NextBookmarkButton.Click += (_, _) => GoToBookmark(next: true);
        PrevBookmarkButton.Click += (_, _) => GoToBookmark(next: false);
        AttachShortcuts();
        AttachChangeBanner();
        StartOriginalWatch();
        TailToggle.IsCheckedChanged += (_, _) =>
        {
            // While the suppress flag is set, changing the toggle from code only updates its state
            // and never starts or stops tailing. Nothing happens without an active tab.
            if (_suppressToggleApply || _vm?.ActiveTab is not { } tab) return;
            if (TailToggle.IsChecked == true)
            {
                tab.Session.StartTail(1000);
                // Jumps to the end so the view follows the lines that tailing appends.
                TextView.GoToEnd();
            }
            else
            {
                tab.Session.StopTail();
            }
        };
        ToolTip.SetTip(RectModeToggle, RectModeTip());
        RectModeToggle.IsCheckedChanged += (_, _) =>
        {
            TextView.RectangleMode = RectModeToggle.IsChecked == true;
            TextView.Focus();
        };
        TailToggle.IsVisible = false;
        ProApp.License.Changed += (_, _) => ApplyLicenseGating();
        LicenseStatusButton.Click += async (_, _) => await ShowLicenseGuideAsync();
        ApplyLicenseGating();
        // Reuses the Open button handler with fresh event arguments, so the menu and the button
        // take the same path.
        ProApp.RequestOpenFile = () => OnOpenClick(this, new Avalonia.Interactivity.RoutedEventArgs());
        ProApp.RequestCommandLine = () => OpenCommandLine();
        ProApp.RequestSaveAs = () => SaveAsAsync();
        ProApp.RequestExportText = () => ExportTextAsync();
        ProApp.CanSave = () => ActiveEditor != null;
        ProApp.CanExportText = () => ActiveTabUwvzPath() != null;
        ProApp.RequestUndo = () => UndoRedoAsync(false);
        ProApp.RequestRedo = () => UndoRedoAsync(true);
        ProApp.CanUndo = () => ActiveEditor?.CanUndo ?? false;
        ProApp.CanRedo = () => ActiveEditor?.CanRedo ?? false;
        ProApp.RequestCloseTab = CloseActiveTab;
        ProApp.RequestCloseAll = () =>
        {
            if (_vm is null) return;
            // Iterates a copy, so the loop stays valid even if RequestClose removes tabs from the
            // live collection.
            foreach (var t in _vm.Tabs.ToList()) _vm.RequestClose(t);
        };
        ProApp.RequestSaveSession = SaveSession;
        ProApp.RequestCloseEditors = CloseAllEditors;
        DataContextChanged += OnDataContextChanged;
        // Direct plus Bubble routing lets drags over child controls reach this view. A drag that a
        // child already marked handled is ignored.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Null when there is no view model, no active tab, or no editor registered for that tab. Save,
    /// undo and redo availability all depend on this.
    /// </summary>
    private EditModeController? ActiveEditor =>
        _vm?.ActiveTab is { } t && _editors.TryGetValue(t, out var e) ? e : null;
}
