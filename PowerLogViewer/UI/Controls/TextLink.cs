/*
 * Draws its Text centred as a link and raises Click on a left-button release inside the bounds, or
 * on Enter or Space while focused. The colour is tertiary when disabled, the hover colour while
 * the pointer is over it, and LinkColor otherwise. Hovering also draws an underline as wide as the
 * measured text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

internal sealed class TextLink : Control
{
    private bool _hover;

    /// <summary>
    /// Read only in OnPaint; setting it does not call Invalidate, so a new colour shows at the next
    /// repaint.
    /// </summary>
    public Color LinkColor { get; set; } = Theme.Accent;

    public TextLink()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor,
            true);
        // Click comes from OnMouseUp alone; the base control's own click on release would raise it
        // a second time.
        SetStyle(ControlStyles.StandardClick, false);

        BackColor = Color.Transparent;
        Size = new Size(90, 22);
        Cursor = Cursors.Hand;
        TabStop = true;
        Font = Theme.Small;
        ForeColor = Theme.Accent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Color textColor = !Enabled ? Theme.TextTertiary : (_hover ? Theme.AccentHover : LinkColor);
        Rectangle bounds = new Rectangle(0, 0, Width, Height);

        TextRenderer.DrawText(
            g,
            Text,
            Font,
            bounds,
            textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (_hover && Enabled && !string.IsNullOrEmpty(Text))
        {
            // The underline is placed from the measured text size and centred the same way as the
            // text. For example, a 90 x 22 link with 40 x 13 text gets a line from x = 25 to 65 at
            // y = 17.
            Size size = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            int underlineX = (Width - size.Width) / 2;
            int underlineY = (Height + size.Height) / 2;
            using Pen underlinePen = new Pen(textColor);
            g.DrawLine(underlinePen, underlineX, underlineY, underlineX + size.Width, underlineY);
        }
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
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The release must be the left button, inside the client area, on an enabled link, so
        // moving off before letting go cancels the click.
        if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location) && Enabled)
        {
            OnClick(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Enter reaches OnKeyDown even on a form with an accept button, which would take it as a
    /// dialog key.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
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
