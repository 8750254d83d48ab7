/*
 * Paints a pill-shaped track with one segment per item and a thumb under the selected one,
 * allowing a single choice. SetItems measures each item in bold text plus padding, keeps the
 * results in _naturalWidths parallel to _items, and sizes the control to their sum. ComputeLayout
 * turns those widths into offsets and widths, scaled down when the control is narrower. Painting
 * and hit-testing both call ComputeLayout, so they always agree. A selection changes only when a
 * left-button press and release land on the same segment.
 */
using System.Drawing.Drawing2D;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 分段控制：多选一。宽度随文本、内容驱动自适应；空间不足时按比例压缩各段。
/// 反馈：选中滑块为 Glass + Accent 外发光；悬停 Hover 涂层；选中切换直接跳变，无过渡动画。
/// </summary>
internal sealed class SegmentedControl : Control
{
    /// <summary>
    /// Gap between the track edge and the segments.
    /// </summary>
    private const int Inset = 3;
    /// <summary>
    /// Padding added on each side of the measured text.
    /// </summary>
    private const int PaddingX = 14;

    private readonly List<string> _items = [];
    /// <summary>
    /// Measured width per item, in the same order and count as _items.
    /// </summary>
    private readonly List<int> _naturalWidths = [];
    private int _selectedIndex;
    private int _hoverIndex = -1;
    /// <summary>
    /// Segment under the last left press, -1 when none.
    /// </summary>
    private int _pressedIndex = -1;
    /// <summary>
    /// Shrink factor from the last ComputeLayout call, at most 1.
    /// </summary>
    private double _scale = 1;

    public Color TrackColor { get; set; } = Theme.SurfaceMuted;
    public Color ThumbColor { get; set; } = Theme.Surface;

    public SegmentedControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Surface;
        Height = 34;
        Cursor = Cursors.Hand;
        Font = Theme.Body;
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>周边色（渲染表面）：宿主 Panel 装饰推进时由它 set。</summary>
    public Color SurroundColor { get => BackColor; set => BackColor = value; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Here -1 is a valid value meaning no selection: any negative value or an empty list
            // gives -1, and larger values are capped at the last item.
            var clamped = _items.Count == 0 || value < 0 ? -1 : Math.Min(value, _items.Count - 1);
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public string? SelectedItem => _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;

    /// <summary>一次性设置全部条目（按粗体字宽测量），整体宽度贴合内容。</summary>
    public void SetItems(IEnumerable<string> items)
    {
        _items.Clear();
        _naturalWidths.Clear();
        foreach (var item in items)
        {
            _items.Add(item);
            // Measured with the bold font the selected segment uses, so a segment is wide enough
            // whether or not it is selected.
            _naturalWidths.Add(TextRenderer.MeasureText(item, Theme.BodyBold).Width + (PaddingX * 2));
        }
        // Keeps the previous selection if still in range, and a previous -1 becomes 0 for a
        // non-empty list; no SelectedIndexChanged is raised here.
        _selectedIndex = _items.Count == 0 ? -1 : Math.Clamp(_selectedIndex, 0, _items.Count - 1);
        // The hovered segment may no longer exist, so hover waits for the next mouse move.
        _hoverIndex = -1;
        FitToContent();
        Invalidate();
    }

    /// <summary>
    /// Example: natural widths 60 and 80 give Width 60 + 80 + 2 × 3 = 146.
    /// </summary>
    public void FitToContent() => Width = _naturalWidths.Sum() + (Inset * 2);

    public void SelectItem(string? item)
    {
        if (item is null) return;
        // An item not in the list leaves the selection unchanged.
        var index = _items.IndexOf(item);
        if (index >= 0) SelectedIndex = index;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);
        if (_items.Count == 0) return;

        var trackRect = new RectangleF(0, 0, Width, Height);
        // A radius of half the height makes the track ends fully round.
        var radius = Height / 2f;
        Theme.FillRounded(g, trackRect, radius, TrackColor, Theme.Border);

        ComputeLayout(out var offsets, out var widths);

        if (_selectedIndex >= 0)
        {
            // At the default height of 34 the thumb is 28px tall, 3px inside the track at top and
            // bottom.
            var thumbHeight = Height - (Inset * 2);
            var thumbRect = new RectangleF(offsets[_selectedIndex], Inset, widths[_selectedIndex], thumbHeight);
            Theme.DrawGlow(g, thumbRect, thumbHeight / 2f, Theme.Accent, 42, 4);
            var thumbUpper = ControlPaint.Light(Theme.Surface, 0.14f);
            Theme.FillGlass(g, thumbRect, thumbHeight / 2f, thumbUpper, Theme.Surface, Theme.BorderStrong);
        }

        // Hover 不做插值：直接跳变到静态 state 色。
        if (_hoverIndex >= 0 && _hoverIndex != _selectedIndex && Enabled)
        {
            // Hover shading is drawn only on an unselected segment and only while enabled.
            var hoverHeight = Height - (Inset * 2);
            var rect = new RectangleF(offsets[_hoverIndex], Inset, widths[_hoverIndex], hoverHeight);
            Theme.FillRounded(g, rect, hoverHeight / 2f, Theme.Hover);
        }

        for (var i = 0; i < _items.Count; i++)
        {
            var selected = i == _selectedIndex;
            var color = !Enabled ? Theme.TextTertiary : selected ? Theme.Primary : Theme.TextSecondary;
            // Segment rectangles are rounded to whole pixels for text drawing.
            var textRect = new Rectangle((int)Math.Round(offsets[i]), 0, (int)Math.Round(widths[i]), Height);
            TextRenderer.DrawText(g, _items[i], selected ? Theme.BodyBold : Theme.Body, textRect, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private void ComputeLayout(out List<float> offsets, out List<float> widths)
    {
        var available = Width - (Inset * 2f);
        var naturalTotal = _naturalWidths.Sum();
        // Scale only shrinks, so on a wider control segments keep their natural widths from the
        // left. Example: natural 60 + 80 = 140 in Width 110 gives available 104 and scale ≈ 0.743,
        // so widths ≈ 44.6 and 59.4 at offsets 3 and ≈ 47.6.
        _scale = naturalTotal > 0 ? Math.Min(1d, available / naturalTotal) : 1d;
        offsets = new List<float>(_items.Count);
        widths = new List<float>(_items.Count);
        var cursor = (float)Inset;
        foreach (var naturalWidth in _naturalWidths)
        {
            var width = (float)(naturalWidth * _scale);
            offsets.Add(cursor);
            widths.Add(width);
            cursor += width;
        }
    }

    private int IndexAt(Point location)
    {
        // Points within the insets at either end count as outside.
        if (_items.Count == 0 || location.X < Inset || location.X > Width - Inset) return -1;
        ComputeLayout(out var offsets, out var widths);
        for (var i = 0; i < offsets.Count; i++)
            if (location.X >= offsets[i] && location.X < offsets[i] + widths[i]) return i;
        // Reached when X lies inside the track but right of every segment, such as the spare space
        // on a wider control; that space maps to the last item.
        return _items.Count - 1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var index = IndexAt(e.Location);
        if (index != _hoverIndex)
        {
            _hoverIndex = index;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hoverIndex = -1;
        _pressedIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) _pressedIndex = IndexAt(e.Location);
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            var index = IndexAt(e.Location);
            // A press on one segment released on another selects nothing, so dragging across
            // segments cancels the choice.
            if (index >= 0 && index == _pressedIndex) SelectedIndex = index;
            _pressedIndex = -1;
        }
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Repaints because the text colours and hover shading depend on Enabled.
        Invalidate();
        base.OnEnabledChanged(e);
    }
}
