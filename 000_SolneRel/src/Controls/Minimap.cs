/*
 * A narrow strip beside the text that stands for the whole document: ticks where the search hits
 * and bookmarks lie, and a frame for the part on screen. A click or drag asks to jump there; the
 * position is given as a percentage (0-100) of the bytes, as TextView.JumpToPercent takes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SolneRel.Core;

namespace SolneRel.Controls;

public class Minimap : Control
{
    private static readonly IBrush HitBrush = new SolidColorBrush(Color.Parse("#E0A000"));
    private static readonly IBrush MarkBrush = new SolidColorBrush(Color.Parse("#3F7FD0"));
    private static readonly IBrush ViewBrush = new SolidColorBrush(Color.Parse("#403F7FD0"));
    private DocumentSession? _session;
    private long _viewOffset;
    private bool _dragging;

    public Minimap()
    {
        Width = 16;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Asks to show the given percentage (0-100) of the document.</summary>
    public event EventHandler<double>? JumpRequested;

    public DocumentSession? Session
    {
        get => _session;
        set
        {
            if (_session is not null) _session.BookmarksChanged -= OnChanged;
            _session = value;
            if (_session is not null) _session.BookmarksChanged += OnChanged;
            InvalidateVisual();
        }
    }

    /// <summary>The offset shown at the view's current line.</summary>
    public long ViewOffset
    {
        get => _viewOffset;
        set { _viewOffset = value; InvalidateVisual(); }
    }

    private void OnChanged(object? sender, EventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext dc)
    {
        var b = new Rect(Bounds.Size);
        dc.FillRectangle(this.FindResource("Uv_F4F6F8") as IBrush ?? Brushes.WhiteSmoke, b);
        if (_session is null) return;
        double len = Math.Max(1, _session.Source.Length);
        double h = b.Height;
        var hits = _session.SearchHits;
        // One tick per pixel row that holds a hit: each row looks up the first hit at or after its
        // start, so millions of hits cost a search per row, not a step per hit.
        int at = 0;
        for (int row = 0; row < h && at < hits.Count; row++)
        {
            long rowEnd = (long)((row + 1) / h * len);
            at = FirstAtOrAfter(hits, at, (long)(row / h * len));
            if (at < hits.Count && hits[at] < rowEnd) dc.FillRectangle(HitBrush, new Rect(2, row, b.Width - 4, 2));
        }
        foreach (var m in _session.Bookmarks)
            dc.FillRectangle(MarkBrush, new Rect(0, Math.Floor(m / len * h), b.Width, 2));
        double vy = _viewOffset / len * h;
        dc.FillRectangle(ViewBrush, new Rect(0, Math.Max(0, vy - 1), b.Width, 6));
    }

    /// <summary>The index of the first of the ascending <paramref name="hits"/> (from <paramref name="lo"/>) at or after <paramref name="offset"/>.</summary>
    private static int FirstAtOrAfter(IReadOnlyList<long> hits, int lo, long offset)
    {
        int hi = hits.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (hits[mid] < offset) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        e.Pointer.Capture(this);
        Jump(e.GetPosition(this).Y);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Jump(e.GetPosition(this).Y);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    private void Jump(double y)
    {
        if (_session is null || Bounds.Height <= 0) return;
        JumpRequested?.Invoke(this, Math.Clamp(y / Bounds.Height, 0, 1) * 100);
    }
}
