/*
 * Draws the filtered sessions on one horizontal time axis that runs from the range start to its
 * exclusive end. Each session is a bar from its start to its end (or start plus duration), clipped
 * to the range, coloured like the session grid marks it: red for an abnormal shutdown, green for
 * the running session, blue otherwise; sleep segments are laid over it in slate, as DurationChart
 * stacks sleep. A session with no known length shows as a thin tick. Docked to the top of its
 * parent, so it sits under the view bar and above the grid.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using PowerLogViewer.Models;

namespace PowerLogViewer.UI;

/// <summary>会话时间轴：所选范围内每次开机一段色条，睡眠段以灰色覆盖。</summary>
internal sealed class SessionTimeline : Control
{
    private const int LeftPad = 18;
    private const int RightPad = 18;
    private const int TrackTop = 28;
    private const int TrackHeight = 14;

    private IReadOnlyList<PowerSession> _sessions = Array.Empty<PowerSession>();
    private DateTime _from;
    private DateTime _to;

    public SessionTimeline()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Dock = DockStyle.Top;
        Height = 66;
    }

    public void SetData(IReadOnlyList<PowerSession> sessions, DateTime from, DateTime toExclusive)
    {
        _sessions = sessions;
        _from = from;
        _to = toExclusive;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        TextRenderer.DrawText(g, "开机时间轴（蓝=正常 · 红=异常 · 绿=运行中 · 灰=睡眠）", Theme.BodyBold,
            new Point(LeftPad, 6), Theme.TextSecondary, TextFormatFlags.NoPadding);

        var track = new Rectangle(LeftPad, TrackTop, Width - LeftPad - RightPad, TrackHeight);
        if (track.Width < 40 || _to <= _from) return;

        Theme.FillRounded(g, track, 3, Theme.Zebra);

        var span = (_to - _from).Ticks;
        int X(DateTime t) => track.Left + (int)Math.Round((double)(Clamp(t) - _from).Ticks / span * track.Width);

        using var sleepFill = new SolidBrush(Theme.Slate);
        foreach (var session in _sessions)
        {
            if (session.StartTime is not { } start) continue;
            var end = session.EndTime ?? (session.Duration is { } d ? start + d : start);
            if (end < _from || start >= _to) continue;

            var x1 = X(start);
            var color = session.IsUnexpected ? Theme.Red : session.IsCurrent ? Theme.Green : Theme.Primary;
            using (var fill = new SolidBrush(color))
            {
                g.FillRectangle(fill, x1, track.Top, Math.Max(2, X(end) - x1), track.Height);
            }

            foreach (var (sleep, resume) in session.SleepSegments)
            {
                var sleepX = X(sleep);
                var resumeX = X(resume);
                if (resumeX > sleepX) g.FillRectangle(sleepFill, sleepX, track.Top + 3, resumeX - sleepX, track.Height - 6);
            }
        }

        // Start, middle and end labels, formatted for the span like the chart's axis.
        var format = AxisFormat.ForTimeSpan(_to - _from);
        var labelY = track.Bottom + 5;
        var mid = _from + TimeSpan.FromTicks(span / 2);
        DrawLabel(g, _from.ToString(format, CultureInfo.InvariantCulture), new Rectangle(track.Left, labelY, 120, 16), TextFormatFlags.Left);
        DrawLabel(g, mid.ToString(format, CultureInfo.InvariantCulture), new Rectangle(track.Left + track.Width / 2 - 60, labelY, 120, 16), TextFormatFlags.HorizontalCenter);
        DrawLabel(g, _to.ToString(format, CultureInfo.InvariantCulture), new Rectangle(track.Right - 120, labelY, 120, 16), TextFormatFlags.Right);
    }

    private DateTime Clamp(DateTime t) => t < _from ? _from : t > _to ? _to : t;

    private static void DrawLabel(Graphics g, string text, Rectangle area, TextFormatFlags align) =>
        TextRenderer.DrawText(g, text, Theme.Badge, area, Theme.TextSecondary, align | TextFormatFlags.NoPadding);
}
