/*
 * Keeps CheckBox's own checked state, events and keyboard handling, but paints everything itself:
 * a rounded box at the left, vertically centred, a dark tick when checked, an accent focus ring,
 * and the label to the right. Box colours come from ResolveBoxColors, which reads Enabled, Checked
 * and the hover and pressed flags kept up to date by the mouse overrides. Every state change calls
 * Invalidate so the next paint shows it. GetPreferredSize sizes the control around the box column
 * and the measured label, which AutoSize relies on.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// Checkbox that replaces the native WinForms glyph (a soft rounded-corner square with a
/// chunky faint-blue tick) with a flat square that matches the app's other controls — a
/// ghost-glass border until checked, then a calm fill with a thin crisp check.
///
/// Still a real <see cref="CheckBox"/> subclass, so the designer, its generated InitializeComponent,
/// tab order and Checked/CheckedChanged/Enabled semantics are all untouched — only OnPaint is new.
/// </summary>
internal sealed class ThemedCheckBox : CheckBox
{
    /// <summary>
    /// Box size, gap and radius are shared by layout, paint and BoxColumnWidth, so changing one
    /// moves the label column everywhere.
    /// </summary>
    private const int BoxSize = 17;
    private const int BoxGap = 9;
    private const int BoxRadius = 4;

    private bool _hover;
    /// <summary>
    /// Set between a left press and release, and also cleared on mouse leave so the box does not
    /// stay pressed after the pointer moves off.
    /// </summary>
    private bool _pressed;

    public ThemedCheckBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoSize = true;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Surface;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Cursor = Cursors.Hand;
    }

    /// <summary>Color behind the box — match the parent card, same as the other themed controls.</summary>
    public Color SurroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    /// <summary>
    /// Width of the drawn-box column, box plus the gap to the label. Lets callers that stack a
    /// themed checkbox and a themed text field in one row line their left edges up without
    /// measuring either control first.
    /// </summary>
    public static int BoxColumnWidth => BoxSize + BoxGap;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Measured with unbounded width so the label is sized on a single line.
        Size label = TextRenderer.MeasureText(
            Text ?? string.Empty,
            Font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding);

        // For example, a label measuring 50 x 15 gives a width of 17 + 9 + 50 + 2 = 78 and a
        // height of max(17, 15) + 4 = 21.
        int width = BoxSize + BoxGap + label.Width + 2;
        int height = Math.Max(BoxSize, label.Height) + 4;
        return new Size(width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);

        float top = (Height - BoxSize) / 2f;
        // In a 21 px tall control, top is 2, so the box spans (0.5, 2.5) to (16.5, 18.5). The
        // half-pixel offset and 16 px size keep the stroked border inside the 17 px column.
        RectangleF box = new RectangleF(0.5f, top + 0.5f, BoxSize - 1, BoxSize - 1);

        (Color fill, Color border) = ResolveBoxColors();

        using (GraphicsPath path = Theme.RoundedRect(box, BoxRadius))
        using (var fillBrush = new SolidBrush(fill))
        using (var borderPen = new Pen(border, 1.2f))
        {
            g.FillPath(fillBrush, path);
            g.DrawPath(borderPen, path);
        }

        if (Checked)
        {
            DrawCheckMark(g, box);
        }

        if (Focused && Enabled)
        {
            // The ring sits 2.5 px outside the box on every side with a radius 3 larger, so its
            // curve follows the box corners.
            RectangleF ring = new RectangleF(box.X - 2.5f, box.Y - 2.5f, box.Width + 5, box.Height + 5);
            using (GraphicsPath ringPath = Theme.RoundedRect(ring, BoxRadius + 3))
            using (var ringPen = new Pen(Color.FromArgb(150, Theme.Accent), 1.4f))
            {
                g.DrawPath(ringPen, ringPath);
            }
        }

        if (!string.IsNullOrEmpty(Text))
        {
            // The label starts right after the box column and is never given less than 1 px of
            // width.
            Rectangle textBounds = new Rectangle(BoxSize + BoxGap, 0, Math.Max(1, Width - BoxSize - BoxGap), Height);
            TextRenderer.DrawText(
                g,
                Text,
                Font,
                textBounds,
                Enabled ? ForeColor : Theme.TextTertiary,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private (Color fill, Color border) ResolveBoxColors()
    {
        // Disabled takes precedence, then checked, then the unchecked hover and pressed look;
        // within checked, pressed beats hover.
        if (!Enabled)
        {
            return (Theme.SurfaceMuted, Theme.Border);
        }

        if (Checked)
        {
            Color accent = _pressed ? Theme.AccentDown : (_hover ? Theme.AccentHover : Theme.Accent);
            return (accent, accent);
        }

        Color fill = _hover || _pressed ? Theme.Hover : Theme.SurfaceMuted;
        // The unchecked border follows hover only, while the fill changes for either hover or
        // press.
        Color border = _hover ? Theme.Accent : Theme.BorderStrong;
        return (fill, border);
    }

    /// <summary>
    /// Hand-drawn check mark. Rounded ends and joins to match the app's calmer controls.
    /// </summary>
    private static void DrawCheckMark(Graphics graphics, RectangleF box)
    {
        float cx = box.X + box.Width / 2f;
        float cy = box.Y + box.Height / 2f;

        var points = new[]
        {
            new PointF(cx - 4.1f, cy + 0.1f),
            new PointF(cx - 1.4f, cy + 2.9f),
            new PointF(cx + 4.2f, cy - 3.4f),
        };

        // The tick is a fixed dark colour because it is always drawn over the accent fill. Its
        // three points are offsets from the box centre, so it stays centred whatever the control
        // height.
        using var pen = new Pen(Color.FromArgb(6, 18, 34), 2.1f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };

        graphics.DrawLines(pen, points);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        Invalidate();
        base.OnCheckedChanged(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = false;
            Invalidate();
        }

        base.OnMouseUp(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }
}
