/*
 * Keeps a scroll position in content units and maps it to pixels on demand. Maximum is the content
 * length, Viewport the visible part, and Value runs from 0 to Maximum − Viewport. Every setter
 * clamps and repaints, but only a changed Value raises Scroll, so arrow clicks, track paging,
 * thumb drags and ScrollByWheel all go through Value and the host just follows Scroll. The mouse
 * handlers keep flags for hover, press and drag, which OnPaint reads to choose colours and which
 * mouse-up or leave resets together.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// Owner-drawn vertical scroll bar — the same treatment as the rest of the theme:
/// a slim recessed track, a rounded accent thumb, and small accent-colored
/// triangle arrows at each end. No native chrome.
///
/// Implementation note: the thumb rectangle is not stored — it is derived from
/// Value/Maximum/Viewport in <see cref="ThumbRect"/>, so there is a single source
/// of truth and no way for it to drift out of sync with the scroll position.
/// </summary>
public sealed class ThemedScrollBar : Control
{
    private int _maximum = 100;
    private int _viewport = 10;
    /// <summary>
    /// Always between 0 and MaxScroll; Maximum and Viewport re-clamp it when they change, without
    /// raising Scroll.
    /// </summary>
    private int _value;
    private int _smallChange = 14;
    private int _largeChange = 56;

    private bool _dragging;
    /// <summary>
    /// Distance from the thumb top to the point where the drag started, so the thumb stays under
    /// the pointer instead of jumping its top to it.
    /// </summary>
    private int _dragOffset;
    private bool _down;
    private bool _thumbHot;
    private int _hotArrow; // 0 none, -1 up, 1 down

    /// <summary>
    /// Height in pixels of each arrow square; the track is the space between them.
    /// </summary>
    private const int ArrowSize = 16;

    public event EventHandler? Scroll;

    public ThemedScrollBar()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw,
            true);
        Width = 14;
        TabStop = false;
        Cursor = Cursors.Default;
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            // Floored at 1 so ThumbHeight never divides by zero.
            _maximum = Math.Max(1, value);
            Clamp();
            Invalidate();
        }
    }

    public int Viewport
    {
        get => _viewport;
        set
        {
            _viewport = Math.Max(1, value);
            Clamp();
            Invalidate();
        }
    }

    public int SmallChange
    {
        get => _smallChange;
        set => _smallChange = Math.Max(1, value);
    }

    public int LargeChange
    {
        get => _largeChange;
        set => _largeChange = Math.Max(1, value);
    }

    public int Value
    {
        get => _value;
        set
        {
            int next = Clamp(value);
            if (next == _value)
            {
                return;
            }

            _value = next;
            Invalidate();
            Scroll?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// False when the whole content fits; the bar then paints only idle arrows and ignores clicks
    /// and the wheel.
    /// </summary>
    public bool HasContent => _maximum > _viewport;

    private int MaxScroll => Math.Max(0, _maximum - _viewport);

    private int Clamp(int v) => Math.Max(0, Math.Min(MaxScroll, v));

    private void Clamp() => _value = Clamp(_value);

    private int TrackHeight => Height - ArrowSize * 2;

    private Rectangle TrackArea => new(0, ArrowSize, Width, TrackHeight);

    private Rectangle UpArrow => new(0, 0, Width, ArrowSize);

    private Rectangle DownArrow => new(0, Height - ArrowSize, Width, ArrowSize);

    private int ThumbHeight
    {
        get
        {
            if (!HasContent)
            {
                return TrackHeight;
            }

            // For example, a Height of 200 gives a 168 px track. Viewport 10 of Maximum 100 gives
            // 16 px, which is raised to the 30 px floor; a track shorter than 30 px caps it.
            int h = (int)((double)_viewport / _maximum * TrackHeight);
            return Math.Min(TrackHeight, Math.Max(30, h));
        }
    }

    private Rectangle ThumbRect
    {
        get
        {
            int thumbHeight = ThumbHeight;
            if (MaxScroll <= 0)
            {
                return new Rectangle(0, ArrowSize, Width, thumbHeight);
            }

            // With the 30 px thumb above, travel is 138 px, so Value 45 of MaxScroll 90 puts the
            // thumb top at 16 + 69 = 85.
            int travel = TrackHeight - thumbHeight;
            int y = ArrowSize + (int)((double)_value / MaxScroll * travel);
            return new Rectangle(0, y, Width, thumbHeight);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var backdrop = new SolidBrush(Theme.Canvas))
        {
            g.FillRectangle(backdrop, ClientRectangle);
        }

        // Too short to hold both arrows, so only the backdrop is painted.
        if (Height <= ArrowSize * 2)
        {
            return;
        }

        if (!HasContent)
        {
            DrawArrow(g, UpArrow, false, true);
            DrawArrow(g, DownArrow, false, false);
            return;
        }

        Rectangle track = TrackArea;
        Theme.FillRounded(
            g,
            new RectangleF(track.X + 3, track.Y, track.Width - 6, track.Height),
            4,
            Theme.SurfaceMuted);

        Rectangle thumb = ThumbRect;
        // Inset 3 px on each side and 1 px top and bottom, with a radius of half the width for
        // round ends. At the default 14 px width, the thumb is 8 px wide.
        RectangleF thumbRect = new RectangleF(thumb.X + 3, thumb.Y + 1, thumb.Width - 6, thumb.Height - 2);
        Color thumbColor = _thumbHot || _dragging ? Theme.AccentHover : Theme.Accent;
        Theme.DrawGlow(g, thumbRect, thumbRect.Width / 2, thumbColor, alpha: 38, spread: 2);
        Theme.FillRounded(g, thumbRect, thumbRect.Width / 2, thumbColor);

        // An arrow lights only while the button is held down on it, not on hover alone.
        DrawArrow(g, UpArrow, _down && _hotArrow == -1, up: true);
        DrawArrow(g, DownArrow, _down && _hotArrow == 1, up: false);
    }

    private void DrawArrow(Graphics graphics, Rectangle r, bool active, bool up)
    {
        Color color = active ? Theme.AccentHover : Theme.TextTertiary;
        int cx = r.X + r.Width / 2;
        int cy = r.Y + r.Height / 2;
        const int half = 4;

        Point[] triangle = up
            ? new[] { new Point(cx, cy - half), new Point(cx - half, cy + half - 1), new Point(cx + half, cy + half - 1) }
            : new[] { new Point(cx, cy + half), new Point(cx - half, cy - half + 1), new Point(cx + half, cy - half + 1) };

        using var brush = new SolidBrush(color);
        graphics.FillPolygon(brush, triangle);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            int thumbHeight = ThumbHeight;
            int travel = TrackHeight - thumbHeight;
            // Travel is zero when the thumb fills the track, so the drag is ignored instead of
            // dividing by zero.
            if (travel > 0)
            {
                // Inverts the ThumbRect mapping. For example, a pointer at y 100 with a 10 px
                // offset gives rel 74, and 74 / 138 × 90 rounds to a Value of 48.
                int rel = e.Y - _dragOffset - ArrowSize;
                Value = (int)Math.Round((double)rel / travel * MaxScroll);
            }

            base.OnMouseMove(e);
            return;
        }

        bool thumbHot = HasContent && ThumbRect.Contains(e.Location);

        int arrow = UpArrow.Contains(e.Location)
            ? -1
            : (DownArrow.Contains(e.Location) ? 1 : 0);

        // Repaints only when the hot thumb or hot arrow actually changes, not on every move.
        if (thumbHot != _thumbHot || arrow != _hotArrow)
        {
            _thumbHot = thumbHot;
            _hotArrow = arrow;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            base.OnMouseDown(e);
            return;
        }

        _down = true;

        if (HasContent)
        {
            if (UpArrow.Contains(e.Location))
            {
                _hotArrow = -1;
                Step(-_smallChange);
            }
            else if (DownArrow.Contains(e.Location))
            {
                _hotArrow = 1;
                Step(_smallChange);
            }
            else if (ThumbRect.Contains(e.Location))
            {
                _dragging = true;
                _dragOffset = e.Location.Y - ThumbRect.Y;
                _thumbHot = true;
            }
            else
            {
                _dragOffset = 0;
                // A click on the bare track pages by LargeChange toward the click, above or below
                // the thumb.
                Step(e.Location.Y < ThumbRect.Top ? -_largeChange : _largeChange);
            }
        }

        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Releasing any button clears every press, drag and hover flag at once, just as leaving
        // the control does.
        _down = false;
        _dragging = false;
        _thumbHot = false;
        _hotArrow = 0;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _down = false;
        _dragging = false;
        _thumbHot = false;
        _hotArrow = 0;
        Invalidate();
        base.OnMouseLeave(e);
    }

    private void Step(int delta) => Value = _value + delta;

    /// <summary>Wheel support for host forms that handle MouseWheel and forward it here.</summary>
    public void ScrollByWheel(int delta)
    {
        if (!HasContent)
        {
            return;
        }

        // A full 120-unit wheel notch scrolls three small steps, and a smaller delta scrolls one.
        // A positive delta scrolls up: a delta of 120 with SmallChange 14 lowers Value by 42.
        int step = _smallChange * (Math.Abs(delta) >= 120 ? 3 : 1);
        Value = _value + (delta > 0 ? -step : step);
    }
}
