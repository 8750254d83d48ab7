/*
 * Draws a bar chart of power sessions in which each bar's height is a session's total duration,
 * with its sleep time stacked on top of its run time. SetData turns the sessions into a sorted
 * series, one item per boot or one averaged item per day, and then requests a repaint. Each
 * OnPaint rebuilds _bars, the hit rectangles of the drawn bars, and the mouse handlers test the
 * pointer against _bars to set _hoverIndex. DrawHover reads _bars, so within a paint it must run
 * after DrawBars.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.Versioning;
using PowerLogViewer.Models;
using PowerLogViewer.Services;

namespace PowerLogViewer.UI;

/// <summary>
/// Track 的主视觉：横向时间轴上每次开机一根蓝色柱子，
/// 高度 = 这次开机能连续维持的时长（开机 → 下次关机）。
/// 红色柱子 = 异常关机（断电/蓝屏/强制重启），绿色柱子 = 仍在运行的本次开机。
///
/// 开机次数超过上限时无法逐次开机柱状，于是按天聚合成每日平均（标题注明已聚合）。
/// 没有可统计的会话时只显示空态。
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DurationChart : Control
{
    /// <summary>
    /// Margins in pixels around the plot area; LeftAxis also sets the room for the hour labels,
    /// which are right-aligned in a box LeftAxis - 10 wide.
    /// </summary>
    private const int LeftAxis = 62;
    private const int RightPad = 20;
    private const int TopPad = 30;
    private const int BottomPad = 38;
    /// <summary>
    /// Once there are more than this many usable boots, BuildSeries switches to one averaged bar
    /// per calendar day.
    /// </summary>
    private const int MaxBars = 120;
    private const int GridLines = 4;

    private bool _aggregated;
    /// <summary>
    /// Hit rectangles from the last paint, in series order, so a position in this list matches
    /// Bar.Index and the position in _series.
    /// </summary>
    private readonly List<Bar> _bars = [];
    /// <summary>
    /// Index into _bars, or -1 when no bar is hovered.
    /// </summary>
    private int _hoverIndex = -1;
    private IReadOnlyList<SeriesItem> _series = Array.Empty<SeriesItem>();

    public DurationChart()
    {
        // Double-buffered user painting avoids flicker on each hover repaint, and ResizeRedraw
        // makes the plot rectangle be recomputed at the new size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Dock = DockStyle.Fill;
    }

    public void SetData(IReadOnlyList<PowerSession> sessions)
    {
        // Cleared because the old index may point at a bar that no longer exists or now means a
        // different session.
        _hoverIndex = -1;
        _series = BuildSeries(sessions, out _aggregated);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // FindIndex gives -1 when the pointer is over no bar, which clears the hover; the control
        // repaints only when the index changes.
        var next = _bars.FindIndex(b => b.Bounds.Contains(e.Location));
        if (next != _hoverIndex)
        {
            _hoverIndex = next;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverIndex != -1)
        {
            _hoverIndex = -1;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // Bars are collected afresh on every paint, so when the paint returns early (plot too
        // small or no data) _bars stays empty and hovering does nothing.
        _bars.Clear();

        var plot = new Rectangle(LeftAxis, TopPad,
            Math.Max(10, Width - LeftAxis - RightPad),
            Math.Max(10, Height - TopPad - BottomPad));

        var title = _aggregated
            ? "每日平均运行时长（蓝=运行 · 灰=睡眠）"
            : "每次开机运行时长（蓝=运行 · 灰=睡眠）";
        TextRenderer.DrawText(g, title, Theme.BodyBold, new Point(LeftAxis, 8),
            Theme.TextSecondary, TextFormatFlags.NoPadding);

        // Each side of the plot is at least 10 px, but the bars need at least 80x60, so a smaller
        // control shows only the title.
        if (plot.Width < 80 || plot.Height < 60)
        {
            return;
        }
        if (_series.Count == 0)
        {
            TextRenderer.DrawText(g, "所选范围内没有可统计的开机会话",
                Theme.Body, new Rectangle(0, 0, Width, Height), Theme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        var topHours = ComputeAxisTop(_series);
        DrawGrid(g, plot, topHours);
        DrawBars(g, plot, topHours);
        DrawXLabels(g, plot);
        DrawHover(g, plot, topHours);
    }

    private static List<SeriesItem> BuildSeries(IReadOnlyList<PowerSession> sessions, out bool aggregated)
    {
        // Sessions without a start time or duration cannot be placed or sized and are dropped;
        // sorting by start keeps bars in time order from left to right.
        var boots = sessions.Where(s => s.StartTime is not null && s.Duration is not null)
            .OrderBy(s => s.StartTime!.Value).ToList();
        var items = new List<SeriesItem>();
        if (boots.Count == 0)
        {
            aggregated = false;
            return items;
        }

        // 开机次数不超过上限时逐次开机画柱，否则按天给出每日平均。
        if (boots.Count <= MaxBars)
        {
            aggregated = false;
            foreach (var s in boots)
            {
                // A missing active time falls back to the full duration and missing sleep to zero,
                // so such a bar is drawn entirely as run time.
                items.Add(new SeriesItem(s.StartTime!.Value, s.Duration!.Value,
                    s.ActiveDuration ?? s.Duration!.Value, s.SleepDuration ?? TimeSpan.Zero,
                    s.IsUnexpected, s.IsCurrent, 1));
            }
        }
        else
        {
            aggregated = true;
            // Groups come out in date order because GroupBy keeps first-seen order over the sorted
            // boots. The averages are truncated to whole ticks. A day is red or green if any of
            // its boots is. For example, boots of 3h and 5h on one day give one 4h bar with Count
            // 2.
            foreach (var group in boots.GroupBy(s => s.StartTime!.Value.Date))
            {
                var avg = group.Average(s => s.Duration!.Value.Ticks);
                var avgActive = group.Average(s => (s.ActiveDuration ?? s.Duration!.Value).Ticks);
                var avgSleep = group.Average(s => (s.SleepDuration ?? TimeSpan.Zero).Ticks);
                items.Add(new SeriesItem(group.Key, TimeSpan.FromTicks((long)avg), TimeSpan.FromTicks((long)avgActive),
                    TimeSpan.FromTicks((long)avgSleep),
                    group.Any(s => s.IsUnexpected), group.Any(s => s.IsCurrent), group.Count()));
            }
        }
        return items;
    }

    private static double ComputeAxisTop(IReadOnlyList<SeriesItem> series)
    {
        // The axis top is rounded up to a multiple of a step that grows with the largest duration,
        // and is never below 1h. For example, a maximum of 9.3h gives step 2 and a top of 10h, and
        // 30h gives step 8 and a top of 32h.
        var max = Math.Max(1, series.Max(i => i.Duration.TotalHours));
        var step = max <= 6 ? 1 : max <= 12 ? 2 : max <= 24 ? 4 : 8;
        return Math.Ceiling(max / step) * step;
    }

    private readonly record struct SeriesItem(
        DateTime Moment, TimeSpan Duration, TimeSpan Active, TimeSpan Sleep,
        bool Abnormal, bool Running, int Count);

    /// <summary>
    /// Index is the item's position in _series.
    /// </summary>
    private readonly record struct Bar(Rectangle Bounds, int Index);

    private static void DrawGrid(Graphics graphics, Rectangle plot, double topHours)
    {
        using var axisPen = new Pen(Theme.Border);
        using var gridPen = new Pen(Theme.Zebra);
        for (var i = 0; i <= GridLines; i++)
        {
            // Five lines at quarters of the axis, the bottom one drawn with the axis pen; with a
            // top of 2h the labels read 0, 0.5h, 1h, 1.5h, 2h.
            var fraction = i / (double)GridLines;
            var y = plot.Bottom - (int)Math.Round(fraction * plot.Height);
            graphics.DrawLine(i == 0 ? axisPen : gridPen, plot.Left, y, plot.Right, y);

            var label = FormatHours(topHours * fraction);
            var area = new Rectangle(0, y - 8, LeftAxis - 10, 16);
            TextRenderer.DrawText(graphics, label, Theme.Badge, area, Theme.TextSecondary,
                TextFormatFlags.Right | TextFormatFlags.NoPadding);
        }
        graphics.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
    }

    private void DrawBars(Graphics graphics, Rectangle plot, double topHours)
    {
        if (_series.Count == 0)
        {
            return;
        }

        // Each item gets an equal slot, and the bar fills 62% of it, clamped to 2–30 px and
        // centred; a 600 px plot with 20 items gives 30 px slots and 19 px bars.
        var slot = (double)plot.Width / _series.Count;
        var barWidth = Math.Max(2, Math.Min(30, slot * 0.62));
        var radius = barWidth >= 6 ? 3 : 1;

        for (var i = 0; i < _series.Count; i++)
        {
            var item = _series[i];
            // 完整 = 开机 → 关机。睡眠是其中一段（堆在柱顶），蓝色部分是真正干活的时间。
            var totalFraction = Math.Clamp(item.Duration.TotalHours / topHours, 0d, 1d);
            // Durations beyond the axis top are clamped to full height, and the 2 px minimum keeps
            // very short boots visible and hoverable.
            var barHeight = Math.Max(2, (int)Math.Round(totalFraction * plot.Height));
            var x = plot.Left + (int)Math.Round(slot * i + (slot - barWidth) / 2d);
            var topY = plot.Bottom - barHeight;

            // While any bar is hovered, the others fade to alpha 110.
            var alpha = _hoverIndex == -1 || _hoverIndex == i ? 255 : 110;
            var sleepFraction = Math.Clamp(item.Sleep.TotalHours / topHours, 0d, 1d);
            // Sleep is scaled on the same axis and capped at the bar height, so sleep plus run
            // always equals the full bar.
            var sleepHeight = Math.Min(barHeight, (int)Math.Round(sleepFraction * plot.Height));
            var runHeight = barHeight - sleepHeight;

            // 蓝色 = 实际运行；睡眠时间保留在柱顶
            if (runHeight > 0)
            {
                var runRect = new Rectangle(x, topY + sleepHeight, Math.Max(2, (int)Math.Round(barWidth)), runHeight);
                // Abnormal takes precedence over running when both are set, as can happen on an
                // aggregated day.
                var runColor = item.Abnormal ? Theme.Red : item.Running ? Theme.Green : Theme.Primary;
                using var runPath = Theme.RoundedRect(runRect, radius);
                using var runFill = new SolidBrush(Color.FromArgb(alpha, runColor));
                graphics.FillPath(runFill, runPath);
            }

            // 石板色 = 睡眠；从柱子顶部往下画，这样睡眠永远在最上面
            if (sleepHeight > 0)
            {
                var sleepRect = new Rectangle(x, topY, Math.Max(2, (int)Math.Round(barWidth)), sleepHeight);
                using var sleepPath = Theme.RoundedRect(sleepRect, radius);
                using var sleepFill = new SolidBrush(Color.FromArgb(alpha, Theme.Slate));
                graphics.FillPath(sleepFill, sleepPath);
            }

            // The hit area spans the whole stack, both sleep and run parts.
            _bars.Add(new Bar(new Rectangle(x, topY, Math.Max(2, (int)Math.Round(barWidth)), barHeight), i));
        }
    }

    private void DrawXLabels(Graphics graphics, Rectangle plot)
    {
        var count = _series.Count;
        if (count == 0)
        {
            return;
        }

        var last = _series[^1];
        var first = _series[0];
        var labelFormat = AxisFormat.ForTimeSpan(last.Moment - first.Moment);
        // Aggregated items fall on midnight, so a time-of-day format is replaced by the date
        // alone.
        if (_aggregated && (labelFormat == "HH:mm" || labelFormat == "MM-dd HH:mm"))
        {
            labelFormat = "MM-dd";
        }

        // Up to four evenly spaced labels; the set removes duplicates for small counts, for
        // example count 2 gives {0, 1} and count 1 gives {0}.
        var indices = new SortedSet<int> { 0, count / 3, (count * 2) / 3, count - 1 };
        var slot = (double)plot.Width / count;

        foreach (var idx in indices.Where(i => i >= 0 && i < count))
        {
            var x = plot.Left + (int)Math.Round(slot * idx + slot / 2d);
            var area = new Rectangle(x - 60, plot.Bottom + 8, 120, 16);
            TextRenderer.DrawText(graphics, _series[idx].Moment.ToString(labelFormat, CultureInfo.InvariantCulture),
                Theme.Badge, area, Theme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
    }

    private void DrawHover(Graphics graphics, Rectangle plot, double topHours)
    {
        if (_hoverIndex < 0 || _hoverIndex >= _bars.Count)
        {
            return;
        }

        // Resolved through Bar.Index so the tooltip shows the item that belongs to the hovered
        // rectangle.
        var item = _series[_bars[_hoverIndex].Index];
        var lines = new List<string>
        {
            _aggregated ? $"{item.Moment:yyyy-MM-dd}（{item.Count} 次开机）" : item.Moment.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            "运行时长：" + CsvExporter.FormatDuration(item.Duration),
        };
        if (item.Sleep > TimeSpan.Zero)
        {
            lines.Add("实际运行（不含睡眠）：" + CsvExporter.FormatDuration(item.Active));
            lines.Add("其中睡眠：" + CsvExporter.FormatDuration(item.Sleep));
        }
        lines.Add("结束方式：" + (item.Abnormal ? "异常关机" : item.Running ? "运行中" : "正常关机"));
        var width = lines.Max(l => TextRenderer.MeasureText(graphics, l, Theme.Badge).Width) + 24;
        // 19 px per line plus 18 px padding; the width is the widest measured line plus 24.
        var height = lines.Count * 19 + 18;

        var bar = _bars[_hoverIndex].Bounds;
        // The tooltip is centred on the bar and kept inside the plot; Math.Max stops the upper
        // bound from falling below plot.Left when the plot is narrower than the tooltip, since
        // Math.Clamp throws if min exceeds max.
        var x = Math.Clamp(bar.X + bar.Width / 2 - width / 2, plot.Left, Math.Max(plot.Left, plot.Right - width));
        var y = bar.Y - height - 8;
        // When the tooltip would rise above the top margin it goes below the bar, but no lower
        // than the plot bottom.
        if (y < TopPad)
        {
            y = Math.Min(plot.Bottom - height, bar.Bottom + 8);
        }

        var tip = new Rectangle(x, y, width, height);
        using (var path = Theme.RoundedRect(tip, 6))
        {
            using var tipFill = new SolidBrush(Theme.Surface);
            graphics.FillPath(tipFill, path);
            using var tipEdge = new Pen(Theme.Border);
            graphics.DrawPath(tipEdge, path);
        }

        for (var l = 0; l < lines.Count; l++)
        {
            TextRenderer.DrawText(graphics, lines[l], Theme.Badge, new Point(tip.X + 12, tip.Y + 9 + l * 19),
                l == 0 ? Theme.TextPrimary : Theme.TextSecondary, TextFormatFlags.NoPadding);
        }

        // Outlines the hovered bar on top of its faded neighbours.
        using var barOutline = Theme.RoundedRect(bar, 3);
        using var pen = new Pen(Theme.TextPrimary);
        graphics.DrawPath(pen, barOutline);
    }

    /// <summary>
    /// <paramref name="hours"/> 一律以「小时」为单位，最多保留一位小数，整点不带小数。
    /// </summary>
    private static string FormatHours(double hours)
    {
        // Zero and below give a bare "0" with no unit, which is the label of the bottom grid line.
        if (hours <= 0)
        {
            return "0";
        }
        // Quarter lines of a 10h axis read 2.5h, 5h and 7.5h, matching where they are drawn.
        return hours.ToString("0.#", CultureInfo.InvariantCulture) + "h";
    }
}
