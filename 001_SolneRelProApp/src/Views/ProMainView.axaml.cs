/*
 * Holds the state of an Avalonia UserControl: the view model and session references, flags whose
 * names mark them as suppressors, pending command-line values, timers, popup windows and an edit
 * cancellation source, plus three size limits and several static delegate hooks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using SolneRel.Core;
using SolneRel.Editor.Core;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.ViewModels;
using SolneRel.Views;

namespace SolneRel.Pro.App.Views;

/// <summary>
/// Pro's editor window.
/// </summary>
public partial class ProMainView : UserControl
{
    /// <summary>
    /// With no initializer, reference fields such as this start as null and bool flags start as
    /// false.
    /// </summary>
    private MainViewModel _vm;
    private DocumentSession _statusSession;
    private bool _suppressEncodingApply;
    private bool _suppressToggleApply;
    private CommandQuery _pendingCommand;           // command-line settings, applied on first open
    private HighlighterWindow _highlighterWindow;   // the open highlighter float window, if any
    private bool _autoPopupPending;                 // auto popup: open the table once a scan lands
    private long _currentHitOrdinal = -1;           // search hit under the cursor (-1: none)
    private MergedSourceMap _mergedMap;             // the open merged document's per-file attribution
    private bool _suppressFavApply;
    private DispatcherTimer _noticeTimer;           // launch-notice banner auto-hide
    private bool _cliAutoClose;
    private bool _cliSearchPending;
    private string _pendingCliTally;
    private PipelineStage _pendingCliText;
    private GuiReplayPlan _pendingCliShape;
    private bool _pendingCliCsv;
    private string _pendingCliHeader;

    /// <summary>
    /// Static, so one delegate is shared by every ProMainView in the process, and it stays null
    /// until something in the assembly assigns it.
    /// </summary>
    internal static Func<string, Task<bool>> ConfirmForTests;
    internal static Func<string, Task<string>> AskIndexPathForTests;

    private CancellationTokenSource _editOpCts;
    private DispatcherTimer _indexRebuildTimer;
    private bool _suppressEditToggle;
    private bool _editTranscoded;
    /// <summary>
    /// This int constant is compiled into each use, so changing 2000 here changes every comparison
    /// against it.
    /// </summary>
    private const int UndoProgressThreshold = 2000;
    private bool _replaceAfterSearch;
    private TimeSpan _prerollElapsed;
    private string _prerollLabel;
    private EditProgressWindow _taskWindow;
    private DispatcherTimer _taskTicker;
    private bool _rebuildShown;
    private TypingSession _typing;
    private DispatcherTimer _typingIdle;
    /// <summary>
    /// Typed long so it compares with long character counts without a cast; the value is five
    /// million.
    /// </summary>
    private const long ClipboardMaxChars = 5000000L;

    internal static Func<string, Task<string>> SavePathPicker;

    private EditProgressWindow _progressWindow;
    private bool _progressFinished;
    private FileListPopup _fileListWindow;
    private DispatcherTimer _bannerTimer;
    private bool _bannerIsSaveFailure;
    private const long MaxRangeBookmarks = 100000L;
    private DispatcherTimer _originalTimer;
    private DocumentSession _originalSeen;
    private bool _originalShown;

    /// <summary>
    /// Private and static, so only this class can set it, and one handler is shared across all
    /// instances.
    /// </summary>
    private static Action<object> _sharedHandler;
}
