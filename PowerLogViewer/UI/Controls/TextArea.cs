/*
 * Wraps a borderless multiline TextBox in a hand-painted rounded recess. The child sits 12 px in
 * from every side, and the outer control paints the glass fill and a border that turns to the
 * accent colour while the child has focus. Focus, enabled state, text changes and clicks on the
 * margin are all relayed between the two, so callers talk only to the outer control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// Themed multiline input for the feedback text and the IM message template.
/// Same darkened-recess glass as <see cref="TextField"/>,
/// with a themed vertical scroll bar so long content still has a visible,
/// draggable scroller.
/// </summary>
internal sealed class TextArea : Control
{
    private const int InputInset = 12;

    private readonly TextBox _input = new TextBox();

    public TextArea()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Height = 140;
        Cursor = Cursors.IBeam;

        _input.BorderStyle = BorderStyle.None;
        _input.Multiline = true;
        // Enter starts a new line instead of pressing the dialog's accept button.
        _input.AcceptsReturn = true;
        _input.ScrollBars = ScrollBars.Vertical;
        _input.Font = Theme.Body;
        _input.BackColor = Theme.SurfaceMuted;
        _input.ForeColor = Theme.TextPrimary;
        // Re-raised with the outer control as sender, so handlers never see the inner TextBox.
        _input.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        // OnPaint reads _input.Focused, so focus changes on the child must repaint the outer frame
        // to switch the glow and border.
        _input.GotFocus += (_, _) => Invalidate();
        _input.LostFocus += (_, _) => Invalidate();
        // Hooked to HandleCreated rather than called once, so the dark scroll bar is reapplied
        // whenever the TextBox handle is recreated.
        _input.HandleCreated += (_, _) => Theme.SetDarkScrollBar(_input.Handle);

        Controls.Add(_input);
    }

    public event EventHandler? TextChanged;

    /// <summary>Color behind the glass recess — match the parent card.</summary>
    public Color SurroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public string Value
    {
        get => _input.Text;
        set => _input.Text = value;
    }

    public string Placeholder
    {
        get => _input.PlaceholderText;
        set => _input.PlaceholderText = value;
    }

    public int MaxLength
    {
        get => _input.MaxLength;
        set => _input.MaxLength = value;
    }

    public void FocusInput() => _input.Focus();

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutInput();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Keeps the child's enabled state in step before the base raises EnabledChanged.
        _input.Enabled = Enabled;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    private void LayoutInput()
    {
        _input.Location = new Point(InputInset, InputInset);
        // For example, a 300 x 140 control gives a 276 x 116 box at (12, 12). Both sides are
        // floored at 20 px when the control is very small.
        _input.Width = Math.Max(20, Width - InputInset * 2);
        _input.Height = Math.Max(20, Height - InputInset * 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);

        RectangleF r = new RectangleF(0, 0, Width, Height);
        bool focused = _input.Focused;

        if (focused)
        {
            Theme.DrawGlow(g, r, 7, Theme.Accent, alpha: 45);
        }

        Color fill = ControlPaint.Light(Theme.SurfaceMuted, 0.1f);
        Theme.FillGlass(g, r, 7, fill, Theme.SurfaceMuted, focused ? Theme.Accent : Theme.Border);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks on the painted margin move focus into the text box.
        _input.Focus();
    }
}
