/*
 * Wraps a borderless TextBox in a self-painted rounded frame, with a magnifier glyph on the left
 * and a clear button on the right. The inner TextBox holds the text, and the host repositions it
 * on every resize and edit because the clear button needs room only while text is present. Keys in
 * the TextBox are intercepted: Enter raises Submitted and Escape clears. Edits are relayed as this
 * control's TextChanged event. Focus changes repaint the frame, because its glow and border colour
 * follow the TextBox's focus.
 */
using System.Drawing.Drawing2D;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 圆角搜索框：放大镜 + 输入 + 一键清除（前导图标区、嵌入圆角框体、Esc 一键清除、Enter 提交）。
/// 反馈：Focus 时 Accent 外发光 + Accent 描边，清除按钮悬停显示底圆；输入区刻意静态（逐键输入无须动画）。
/// </summary>
internal sealed class SearchBox : Control
{
    /// <summary>
    /// Horizontal centre of the magnifier glyph.
    /// </summary>
    private const int GlyphCenterX = 14;
    /// <summary>
    /// Left edge of the inner TextBox, just right of the glyph.
    /// </summary>
    private const int InputLeft = 30;
    /// <summary>
    /// Width of the clear-button hit area at the right edge.
    /// </summary>
    private const int ClearZone = 26;

    private readonly TextBox _input = new();
    private bool _clearHover;

    public SearchBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Surface;
        Height = 32;
        Cursor = Cursors.IBeam;

        _input.BorderStyle = BorderStyle.None;
        _input.Font = Theme.Body;
        // Matches the lower fill of the frame so the borderless TextBox blends into it.
        _input.BackColor = Theme.SurfaceMuted;
        _input.ForeColor = Theme.TextPrimary;
        _input.PlaceholderText = "搜索…";
        // Layout must rerun on every edit because the space reserved for the clear button depends
        // on whether text is present.
        _input.TextChanged += (_, _) => { LayoutInput(); Invalidate(); TextChanged?.Invoke(this, EventArgs.Empty); };
        _input.GotFocus += (_, _) => Invalidate();
        _input.LostFocus += (_, _) => Invalidate();
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps Enter from reaching the TextBox as a key press.
                e.SuppressKeyPress = true;
                Submitted?.Invoke(this, EventArgs.Empty);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Clearing raises the TextBox's TextChanged, so listeners see the empty query
                // through the relayed event.
                _input.Clear();
            }
        };

        Controls.Add(_input);
    }

    public event EventHandler? TextChanged;

    public event EventHandler? Submitted;

    /// <summary>周边色（渲染表面）：宿主 Panel 装饰推进时由它 set。</summary>
    public Color SurroundColor { get => BackColor; set => BackColor = value; }

    public string QueryText
    {
        get => _input.Text;
        set => _input.Text = value;
    }

    public string Placeholder
    {
        get => _input.PlaceholderText;
        set => _input.PlaceholderText = value;
    }

    public void FocusInput() => _input.Focus();

    private bool HasText => _input.TextLength > 0;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutInput();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        _input.Enabled = Enabled;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    private void LayoutInput()
    {
        // With text, 32px stay free on the right for the clear zone, otherwise 12px: for Width 200
        // the TextBox is 158px wide when empty and 138px with text, never under 20.
        var reserved = HasText ? 32 : 12;
        // Centred vertically in the frame, at least 1px from the top.
        _input.Location = new Point(InputLeft, Math.Max(1, (Height - _input.Height) / 2));
        _input.Width = Math.Max(20, Width - InputLeft - reserved);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);
        var rect = new RectangleF(0, 0, Width, Height);
        // Focus is read from the inner TextBox, which is where keyboard input goes.
        var focused = _input.Focused;
        if (focused) Theme.DrawGlow(g, rect, 7, Theme.Accent, 45, 4);
        // 静态光层次（不随焦点抬升 rest 面）：Light(SurfaceMuted,0.1) 高光 → SurfaceMuted；
        // 描边聚焦时 Accent，否则 Border。
        var highlight = ControlPaint.Light(Theme.SurfaceMuted, 0.1f);
        Theme.FillGlass(g, rect, 7, highlight, Theme.SurfaceMuted,
            focused ? Theme.Accent : Theme.Border);
        DrawMagnifier(g, focused);
        if (HasText) DrawClearButton(g);
    }

    private void DrawMagnifier(Graphics graphics, bool focused)
    {
        var color = focused ? Theme.Primary : Theme.TextTertiary;
        var cy = Height / 2f;
        using var pen = new Pen(color, 1.5f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        // A circle of radius 4.6 centred on GlyphCenterX at mid-height, with the handle running down
        // and right from near its edge to 6.9px out.
        graphics.DrawEllipse(pen, GlyphCenterX - 4.6f, cy - 4.6f, 9.2f, 9.2f);
        graphics.DrawLine(pen, GlyphCenterX + 3.312f, cy + 3.312f, GlyphCenterX + 6.9f, cy + 6.9f);
    }

    private void DrawClearButton(Graphics graphics)
    {
        // The centre sits in the middle of ClearHitBox: for Width 200 the box spans x 170–196 and
        // the centre is x 183.
        var cx = Width - (ClearZone / 2f) - 4f;
        var cy = Height / 2f;
        if (_clearHover)
        {
            using var brush = new SolidBrush(Theme.Border);
            // Hover disc of radius 8 behind the cross.
            graphics.FillEllipse(brush, cx - 8, cy - 8, 16, 16);
        }

        using var pen = new Pen(_clearHover ? Theme.TextSecondary : Theme.TextTertiary, 1.4f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        // Each cross arm reaches 3.4px from the centre in both directions.
        graphics.DrawLine(pen, cx - 3.4f, cy - 3.4f, cx + 3.4f, cy + 3.4f);
        graphics.DrawLine(pen, cx + 3.4f, cy - 3.4f, cx - 3.4f, cy + 3.4f);
    }

    /// <summary>
    /// Starts 2px right of where the TextBox ends when text is present (Width − 32), so the TextBox
    /// never covers it and the host receives mouse events there.
    /// </summary>
    private Rectangle ClearHitBox => new(Width - ClearZone - 4, 0, ClearZone, Height);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The zone is live only while there is text, matching when the button is drawn.
        var over = HasText && ClearHitBox.Contains(e.Location);
        if (over != _clearHover)
        {
            _clearHover = over;
            // Hand cursor over the clear button, text cursor elsewhere on the frame.
            Cursor = over ? Cursors.Hand : Cursors.IBeam;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (_clearHover)
        {
            _clearHover = false;
            Cursor = Cursors.IBeam;
            Invalidate();
        }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (HasText && ClearHitBox.Contains(e.Location))
        {
            // Clearing raises TextChanged, which re-lays the TextBox to its wider width and
            // removes the button on the next paint.
            _input.Clear();
            _input.Focus();
            return;
        }
        // Any other click on the frame, such as on the glyph or the padding, moves focus into the
        // TextBox.
        _input.Focus();
    }
}
