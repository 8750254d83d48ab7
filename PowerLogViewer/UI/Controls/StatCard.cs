/*
 * Paints one dashboard figure tile on top of the rounded panel base. The base paint runs first,
 * then a soft glow and dot at a fixed 20,20 point inside CardBounds, a small caption beside it,
 * the value in a font fitted to the card width, and a short accent bar along the bottom. Every
 * property setter stores its value and calls Invalidate. Callers only set Caption, Value, Accent
 * or ValueColor, and the next paint picks them up.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// KPI cell for the main window's stats row.
///
/// The whole block is left-aligned: caption up top, value large
/// underneath, and a single-corner accent mark at the bottom-left corner.
/// Colour comes from the value itself, never from chrome — the accent mark is
/// there for orientation, not as a status light.
/// </summary>
internal sealed class StatCard : RoundedPanel
{
    private string _caption = string.Empty;
    /// <summary>
    /// Placeholder dash shown until a value is set; the Value setter falls back to the same dash
    /// for null or empty input.
    /// </summary>
    private string _value = "—";
    private Color _valueColor = Theme.TextPrimary;

    public StatCard()
    {
        CornerRadius = 10;
        ShadowSpread = 6;
        ShadowOffsetY = 1;
        ShadowAlpha = 10;
        GlowColor = Theme.Primary;
        GlowSpread = 10;
        GlowAlpha = 22;
        BackColor = Theme.Canvas;
        FillColor = Theme.Surface;
        BorderColor = Theme.Border;
    }

    public string Caption
    {
        get => _caption;
        set
        {
            _caption = value ?? string.Empty;
            Invalidate();
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            string next = string.IsNullOrEmpty(value) ? "—" : value;
            // Skips the repaint when the text is unchanged, so repeated refreshes with the same
            // figure cause no redraw.
            if (_value == next)
            {
                return;
            }

            _value = next;
            Invalidate();
        }
    }

    /// <summary>Kept for callers; the corner mark is the accent now, not a border colour.</summary>
    public Color Accent
    {
        // Accent has no field of its own: it reads and writes the base panel's GlowColor, so the
        // constructor's Theme.Primary is its default.
        get => GlowColor;
        set
        {
            GlowColor = value;
            Invalidate();
        }
    }

    public Color ValueColor
    {
        get => _valueColor;
        set
        {
            _valueColor = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle bounds = CardBounds;
        // Both offsets place the centre of the glow and dot from the card's top-left. The dot
        // spans 5 px either side, and the caption starts at dotCenterX + 14 = 34 px so it clears
        // the dot.
        const int dotCenterX = 20;
        const int dotCenterY = 20;

        // Soft colour wash seeded by the corner mark — context, and (unlike a
        // hard edge bar) it does not make the card read as a status alert.
        Theme.DrawRadialGlow(
            g,
            new PointF(bounds.X + dotCenterX, bounds.Y + dotCenterY),
            16,
            Accent,
            alpha: 70);

        // Corner mark: one short accent dot for orientation.
        using (var brush = new SolidBrush(Accent))
        {
            g.FillEllipse(brush, bounds.X + dotCenterX - 5, bounds.Y + dotCenterY - 5, 10, 10);
        }

        TextRenderer.DrawText(
            g,
            Caption,
            Theme.Small,
            new Point(bounds.X + dotCenterX + 14, bounds.Y + 13),
            Theme.TextSecondary,
            TextFormatFlags.NoPadding);

        // The width passed to FitFont matches the value rectangle below, which is inset 18 px on
        // each side. The rectangle height is floored at 20, so a 90 px tall card gives a 48 px
        // band starting 32 px down.
        Font valueFont = Theme.FitFont(g, Value, Theme.StatCandidates, bounds.Width - 36);
        TextRenderer.DrawText(
            g,
            Value,
            valueFont,
            new Rectangle(bounds.X + 18, bounds.Y + 32, bounds.Width - 36, Math.Max(20, bounds.Bottom - bounds.Y - 42)),
            ValueColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // Accent mark, bottom-left: the corner wedge chrome, in miniature.
        RectangleF mark = new RectangleF(bounds.X + 18, bounds.Bottom - 8, 30, 3);
        Theme.FillRounded(g, mark, 1.5f, Accent, null);
        Theme.DrawGlow(g, mark, 1.5f, Accent, alpha: 50, spread: 4);
    }
}
