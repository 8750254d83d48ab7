/*
 * Paints the panel as a rounded card inset inside its own bounds, leaving a margin around it for
 * shadow and glow. CardBounds derives the card rectangle from ShadowSpread and ShadowOffsetY.
 * OnPaint draws the glow, then the shadow, then the card fill over both, so the card face covers
 * their inner parts.
 */
using System.Drawing.Drawing2D;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 圆角面板容器：圆角面 + 发丝描边。阴影与环境光绘制在卡片外围预留的阴影区内，卡片面本身不叠阴影。
/// 机制思想参考：Avalonia ShadowBorder（圆角装饰衬底）— WinForms 无合成器，改以周边装饰保真。
/// </summary>
internal class RoundedPanel : Panel
{
    private int _cornerRadius = 10;
    private int _shadowSpread;
    private int _shadowOffsetY;

    /// <summary>周边装饰阴影不透明度（默认 6）。</summary>
    public int ShadowAlpha { get; set; } = 6;
    public Color FillColor { get; set; } = Theme.Surface;
    public Color BorderColor { get; set; } = Theme.Border;
    public bool ShowBorder { get; set; } = true;

    /// <summary>径向环境光颜色（为 Color.Empty 或 GlowSpread 为 0 时不绘制）。</summary>
    public Color GlowColor { get; set; } = Color.Empty;

    /// <summary>径向环境光不透明度。</summary>
    public int GlowAlpha { get; set; } = 24;

    public RoundedPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Canvas;
    }

    /// <summary>
    /// 周边色（渲染表面）：与 BackColor 是同一颗 getter/setter 的两个名字。
    /// SurroundColor = 周边色表面；FillColor = 自有面，二者显式分离。
    /// </summary>
    public Color SurroundColor { get => BackColor; set => BackColor = value; }

    public int CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = value; Invalidate(); }
    }

    public int ShadowSpread
    {
        get => _shadowSpread;
        // Negative spreads and offsets are clamped to 0; CornerRadius has no such clamp.
        set { _shadowSpread = Math.Max(0, value); Invalidate(); }
    }

    public int ShadowOffsetY
    {
        get => _shadowOffsetY;
        set { _shadowOffsetY = Math.Max(0, value); Invalidate(); }
    }

    public int GlowSpread { get; set; }

    /// <summary>Control bounds minus shadow spread — the visible card rectangle.</summary>
    public Rectangle CardBounds =>
        new(_shadowSpread, _shadowSpread, Math.Max(1, Width - (_shadowSpread * 2)), Math.Max(1, Height - (_shadowSpread * 2) - _shadowOffsetY));

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(BackColor);

        var cardBounds = CardBounds;
        var rect = new RectangleF(cardBounds.X, cardBounds.Y, cardBounds.Width, cardBounds.Height);

        // Glow is skipped unless both a colour and a positive spread are set.
        if (GlowColor != Color.Empty && GlowSpread > 0)
            Theme.DrawGlow(graphics, rect, _cornerRadius, GlowColor, GlowAlpha, GlowSpread);

        if (_shadowSpread > 0)
            Theme.DrawSoftShadow(graphics, rect, _cornerRadius, _shadowSpread, ShadowAlpha, _shadowOffsetY);

        // FillGlass receives FillColor lightened by 8% alongside FillColor itself.
        var highlight = ControlPaint.Light(FillColor, 0.08f);

        // Drawn last so the card face sits over the glow and shadow; a border colour is passed
        // only when ShowBorder is set.
        Theme.FillGlass(graphics, rect, _cornerRadius, highlight, FillColor, ShowBorder ? BorderColor : null);
    }
}
