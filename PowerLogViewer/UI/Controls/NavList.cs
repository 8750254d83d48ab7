/*
 * Draws a vertical list of text items as rounded rows and tracks one selected row and one hovered
 * row. Row geometry comes from ItemBounds, which both painting and mouse hit-testing use, so a row
 * is drawn exactly where it is clicked. Mouse release and the Up, Down, Home and End keys all go
 * through the SelectedIndex setter. That setter clamps the index and raises SelectedIndexChanged
 * only on a real change, while SetItems and UpdateItems replace the items without raising it.
 */
using System.Drawing.Drawing2D;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 纵向导航列表：hover 态与 active 态分离，active 态由左侧 Accent 指示条 + Selection 高亮填充表达。
/// 选中项使用 Selection 底色 + 粗体 TextPrimary；悬停项使用 Hover 涂层。
/// 键盘：↑/↓ 切换，Home/End 跳到首/末项。
/// </summary>
internal sealed class NavList : Control
{
    private readonly List<string> _items = [];
    /// <summary>
    /// Stays 0 even when the list is empty, because the setter clamps there.
    /// </summary>
    private int _selected;
    /// <summary>
    /// -1 means no row is under the mouse.
    /// </summary>
    private int _hover = -1;

    public int ItemHeight { get; set; } = 42;
    public int ItemGap { get; set; } = 4;

    public NavList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Surface;
        Font = Theme.Body;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>周边色（渲染表面）：宿主 Panel 装饰推进时由它 set。</summary>
    public Color SurroundColor { get => BackColor; set => BackColor = value; }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values are pulled in rather than rejected: with 5 items, 7 becomes 4
            // and -1 becomes 0, so Up on the first row changes nothing and raises no event. An
            // empty list pins the index at 0.
            var clamped = _items.Count == 0 ? 0 : Math.Clamp(value, 0, _items.Count - 1);
            if (clamped == _selected) return;
            _selected = clamped;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>一次性设置全部条目（含文案），选中回到第 0 项。</summary>
    public void SetItems(IEnumerable<string> items)
    {
        _items.Clear();
        _items.AddRange(items);
        // Reset through the field, so no SelectedIndexChanged is raised for the new list.
        _selected = 0;
        _hover = -1;
        Invalidate();
    }

    /// <summary>替换条目文案（用于语言切换）；选中项若越界则收回。</summary>
    public void UpdateItems(IReadOnlyList<string> items)
    {
        var previous = _selected;
        _items.Clear();
        _items.AddRange(items);
        // Keeps the current row across text swaps; with 3 new items an old index of 5 becomes 2,
        // again without raising the event.
        _selected = _items.Count == 0 ? 0 : Math.Clamp(previous, 0, _items.Count - 1);
        Invalidate();
    }

    /// <summary>
    /// Rows start 8px from the top and sides and step by ItemHeight + ItemGap; with the defaults
    /// row 2 starts at y = 8 + 2 × 46 = 100.
    /// </summary>
    private Rectangle ItemBounds(int index) =>
        new(8, 8 + (index * (ItemHeight + ItemGap)), Math.Max(1, Width - 16), ItemHeight);

    /// <summary>
    /// Linear scan; points in the gaps between rows or in the margins return -1.
    /// </summary>
    private int IndexAt(Point location)
    {
        for (var index = 0; index < _items.Count; index++)
            if (ItemBounds(index).Contains(location)) return index;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);

        for (var index = 0; index < _items.Count; index++)
        {
            var rect = ItemBounds(index);
            var selected = index == _selected;
            var hot = index == _hover && !selected;

            var fill = selected ? Theme.Selection : hot ? Theme.Hover : SurroundColor;
            // Rows with neither state keep the cleared background, so no shape is painted for
            // them.
            if (fill != SurroundColor)
                Theme.FillRounded(g, rect, 7, fill);

            // 指示条：Accent（本层唯一的 Accent 出处）。
            if (selected)
            {
                // The indicator is 3px wide and inset 9px top and bottom, so a 42px row gets a
                // 24px bar.
                var bar = new Rectangle(rect.Left, rect.Top + 9, 3, rect.Height - 18);
                Theme.FillRounded(g, bar, 2, Theme.Accent);
            }

            // 选中项粗体 TextPrimary；未选中回 TextSecondary。
            var textColor = selected ? Theme.TextPrimary : Theme.TextSecondary;
            var textRect = new Rectangle(rect.Left + 16, rect.Top, rect.Width - 26, rect.Height);
            TextRenderer.DrawText(g, _items[index], selected ? Theme.BodyBold : Font, textRect,
                textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.Location);
        // Repaints only when the hovered row actually changes, not on every mouse move.
        if (index != _hover)
        {
            _hover = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Selection happens on release of the left button only; a release in a gap between rows is
        // ignored.
        if (e.Button != MouseButtons.Left) return;
        var index = IndexAt(e.Location);
        if (index >= 0)
        {
            SelectedIndex = index;
            // Takes focus so the keyboard handling below applies to this list.
            Focus();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Up:
                e.Handled = true;
                SelectedIndex--;
                break;
            case Keys.Down:
                e.Handled = true;
                SelectedIndex++;
                break;
            case Keys.Home:
                e.Handled = true;
                SelectedIndex = 0;
                break;
            case Keys.End:
                e.Handled = true;
                // On an empty list this asks for -1, which the setter clamps to 0.
                SelectedIndex = _items.Count - 1;
                break;
        }
    }
}
