/*
 * Paints a clickable rounded button in one of three variants and lets a host dialog use it as an
 * accept or cancel button. Hover and pressed state live in fields, and focus and enabled state in
 * Control properties. Each mouse, focus or enabled change updates that state and calls Invalidate,
 * and OnPaint then reads it through ResolveColors to pick fill, border and text colour. Clicks
 * come either from the mouse through the base control or from Enter and Space through
 * PerformClick, which raises Click only while enabled.
 */
using System.Drawing.Drawing2D;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 主题化圆角按钮（Primary / Secondary / Ghost 三种变体）。
/// 实现 IButtonControl，使其可作为对话框的 AcceptButton/CancelButton。
/// 外观：Secondary —— 平涂中性面 + BorderStrong 描边；Ghost —— 无描边，静止时融入周边色；
/// Primary —— Accent 玻璃填充 + 外发光 Glow。
/// 反馈：悬停 Hover 涂层、按下靠稍深底色、焦点 1.6px 半透明 Accent 外环。
/// </summary>
internal sealed class RoundedButton : Control, IButtonControl
{
    private bool _hover;
    private bool _pressed;

    public ButtonVariant Variant { get; set; } = ButtonVariant.Secondary;
    public int CornerRadius { get; set; } = 7;

    public RoundedButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Surface;
        Size = new Size(92, 32);
        Cursor = Cursors.Hand;
        TabStop = true;
        Font = Theme.Body;
    }

    /// <summary>周边色（渲染表面）：宿主 Panel 装饰推进时由它 set。</summary>
    public Color SurroundColor { get => BackColor; set => BackColor = value; }

    // IButtonControl（宿主对话框按 DialogResult 派发 Enter/Esc）
    public DialogResult DialogResult { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);

        var rect = new RectangleF(0, 0, Width, Height);
        var (fill, border, foreground) = ResolveColors();

        // Primary takes only the text colour from ResolveColors; its glow rises from alpha 38 to
        // 64 while hovered or pressed.
        if (Variant is ButtonVariant.Primary)
        {
            // 平涂玻璃垫 + 微光冠（hover/pressed 时微亮），Accent 承担操作语义。
            Theme.DrawGlow(g, rect, CornerRadius, Theme.Accent, _hover || _pressed ? 64 : 38, 5);
            // Primary 主色实体：按下 AccentDown、悬停 AccentHover、静止 Accent。
            var primary = _pressed ? Theme.AccentDown : _hover ? Theme.AccentHover : Theme.Accent;
            Theme.FillGlass(g, rect, CornerRadius, primary, Theme.AccentDown);
        }
        else
        {
            Theme.FillRounded(g, rect, CornerRadius, fill, border);
        }

        // 焦点环（无焦点环 WinForms 可访问性差）。
        if (Focused && Enabled)
        {
            // The ring is inset 1.5px and its radius shrinks by the same amount so it follows the
            // outer corner, never going below 0.
            using var ring = Theme.RoundedRect(new RectangleF(1.5f, 1.5f, Width - 3, Height - 3),
                Math.Max(0, CornerRadius - 1.5f));
            // An alpha of 140 out of 255 keeps the ring partly see-through over the fill.
            using var pen = new Pen(Color.FromArgb(140, Theme.Accent), 1.6f);
            g.DrawPath(pen, ring);
        }

        // Text is drawn last so neither the fill nor the ring covers it.
        if (!string.IsNullOrEmpty(Text))
        {
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private (Color Fill, Color? Border, Color Text) ResolveColors()
    {
        // Disabled takes precedence over the variant; for Primary only the text colour changes,
        // since OnPaint draws that fill separately.
        if (!Enabled)
            return (Theme.SurfaceMuted, Theme.Border, Theme.TextTertiary);

        return Variant switch
        {
            // Primary：填充由 OnPaint 的 FillGlass 绘制，此处取其对比文字色。
            ButtonVariant.Primary => (_pressed ? Theme.PrimaryDown : _hover ? Theme.PrimaryHover : Theme.Primary, null, Color.FromArgb(6, 18, 34)),
            ButtonVariant.Ghost => (_pressed ? Theme.Border : _hover ? Theme.Hover : SurroundColor, null, _hover ? Theme.TextPrimary : Theme.TextSecondary),
            _ => (_pressed ? Theme.Border : _hover ? Theme.Hover : Theme.Surface, Theme.BorderStrong, Theme.TextPrimary)
        };
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so a press dragged off the button is not drawn as
    /// pressed afterwards.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = false; Invalidate(); }
        base.OnMouseUp(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marks Enter and Space as input keys so they reach OnKeyDown here instead of being
        // processed as dialog keys.
        if (keyData is Keys.Enter or Keys.Space) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Goes through PerformClick so a disabled button ignores the key too.
            PerformClick();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    public void NotifyDefault(bool value) { /* 本实现恒等；仅为接口成员（IButtonControl.NotifyDefault） */ }

    public void PerformClick()
    {
        // DialogResult is not applied here; only the Click event is raised.
        if (Enabled) OnClick(EventArgs.Empty);
    }
}
