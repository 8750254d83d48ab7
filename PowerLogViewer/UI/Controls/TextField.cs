/*
 * Single-line counterpart of the multiline area. A borderless TextBox sits 12 px in from each
 * side, vertically centred, inside a hand-painted rounded recess whose border and glow switch to
 * the accent colour while the child has focus. Text changes and Enter presses on the child are
 * re-raised as TextChanged and Submitted from the outer control. Font and password options pass
 * straight through to the child.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerLogViewer.UI.Controls;

/// <summary>
/// Single line themed input that matches the reference search box:
/// a ghost-glass pill. Hosts a borderless
/// native TextBox so caret, selection and IME behave natively.
/// </summary>
internal sealed class TextField : Control
{
    /// <summary>
    /// One shared instance for all fields; the UseMonospaceFont getter compares the child's font
    /// against this exact object.
    /// </summary>
    private static readonly Font MonoFont = new Font("Consolas", 10.5f, FontStyle.Regular, GraphicsUnit.Point);
    private const int InputLeft = 12;

    private readonly TextBox _input = new TextBox();

    public TextField()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Height = 34;
        Cursor = Cursors.IBeam;

        _input.BorderStyle = BorderStyle.None;
        _input.Font = Theme.Body;
        _input.BackColor = Theme.SurfaceMuted;
        _input.ForeColor = Theme.TextPrimary;
        _input.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        _input.GotFocus += (_, _) => Invalidate();
        _input.LostFocus += (_, _) => Invalidate();
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter keystroke from reaching the TextBox as a character, then raises
                // Submitted; other keys pass through untouched.
                e.SuppressKeyPress = true;
                Submitted?.Invoke(this, EventArgs.Empty);
            }
        };

        Controls.Add(_input);
    }

    public event EventHandler? TextChanged;

    /// <summary>Fired on Enter — used for search-box behavior (type then Enter).</summary>
    public event EventHandler? Submitted;

    /// <summary>Color behind the rounded recess. Match the icon/header strip so the
    /// control always reads as "panel with the same material", regardless of parent.</summary>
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

    public bool UseMonospaceFont
    {
        get => _input.Font == MonoFont;
        // Switching it off restores Theme.Body, the font the constructor assigns.
        set => _input.Font = value ? MonoFont : Theme.Body;
    }

    public bool UsePasswordChar
    {
        get => _input.UseSystemPasswordChar;
        set => _input.UseSystemPasswordChar = value;
    }

    public void FocusInput() => _input.Focus();

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutInput();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Mirrors Enabled onto the child before the base raises EnabledChanged, and repaints the
        // frame.
        _input.Enabled = Enabled;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    private void LayoutInput()
    {
        // Only the child's position and width are set. Its height stays the TextBox's own
        // single-line height, centred in the control. For example, a 34 px field with a 20 px box
        // places it at y = 7, and it never goes above y = 1.
        _input.Location = new Point(InputLeft, Math.Max(1, (Height - _input.Height) / 2));
        _input.Width = Math.Max(20, Width - InputLeft - InputLeft);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SurroundColor);

        RectangleF r = new RectangleF(0, 0, Width, Height);
        // Focus lives on the child TextBox, which is why GotFocus and LostFocus on it call
        // Invalidate.
        bool focused = _input.Focused;

        if (focused)
        {
            Theme.DrawGlow(g, r, 7, Theme.Accent, alpha: 45);
        }

        // Reference: a darkened recess well with a keyline, not a bright fill.
        // SurfaceMuted is already the most recessed layer, so the recess here is
        // deliberately the exception: a light wash at the top fading into a
        // faint shade at the base reads as a shaded well, not a highlighted one.
        Color fill = ControlPaint.Light(Theme.SurfaceMuted, 0.1f);
        Theme.FillGlass(g, r, 7, fill, Theme.SurfaceMuted, focused ? Theme.Accent : Theme.Border);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks on the rounded margin around the text box still place focus in it.
        _input.Focus();
    }
}
