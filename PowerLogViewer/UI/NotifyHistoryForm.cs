/*
 * Shows the stored notification history as a read-only, sortable grid, with a summary line and
 * four footer actions below it. The constructor builds the layout, then Reload pulls every entry
 * from NotifyHistory and hands it to Fill, which rebuilds all rows and the failure count. Refresh
 * and Clear both end in that same Reload path, so the grid mirrors whatever NotifyHistory returns
 * at that moment. SeedForDiagnostics feeds Fill directly and never touches stored history. The
 * Result column's colour is worked out at draw time from the cell text rather than stored per row.
 */
using System.Diagnostics;
using PowerLogViewer.Services;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// 通知历史窗口：记录每一次通知投递到各个通道后的结果。这是面向小白用户的"排障信息"——
/// 收不到通知时，用户可以打开这里自己看是"没配置"、"没发出去"还是"发出去但对方拦截"，
/// 而不用去翻日志文件。
///
/// 窗口是只读的，并提供刷新。
/// </summary>
internal sealed class NotifyHistoryForm : Form
{
    private readonly BufferedDataGridView _grid = new();
    /// <summary>
    /// Every Fill rewrites both the text and the colour of this label.
    /// </summary>
    private readonly Label _lblSummary = new();
    private readonly RoundedButton _btnRefresh = new();
    private readonly RoundedButton _btnFolder = new();
    private readonly RoundedButton _btnClear = new();
    private readonly RoundedButton _btnClose = new();

    public NotifyHistoryForm()
    {
        Text = "通知历史";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(880, 560);
        MinimumSize = new Size(720, 420);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        BuildUi();
        // History is read once here, before the form is first shown, and is read again only
        // through Refresh or Clear.
        Reload();
        // Dark title bars are applied once the window is shown, to both the form and the grid's
        // own window.
        Shown += (_, _) =>
        {
            Theme.SetImmersiveDarkMode(Handle, true);
            Theme.SetImmersiveDarkMode(_grid.Handle, true);
        };
    }

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Canvas };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);
        header.Controls.Add(new Label { Text = "通知历史", Font = Theme.Title, ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(24, 14), BackColor = Color.Transparent });
        header.Controls.Add(new Label { Text = "记录每次通知投递到的通道与结果，最近的在最上面。", Font = Theme.Small, ForeColor = Theme.TextSecondary, AutoSize = true, Location = new Point(26, 42), BackColor = Color.Transparent });

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Padding = new Padding(20, 14, 20, 8) };
        var card = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.BorderStrong,
            CornerRadius = 10,
            Padding = new Padding(10),
        };
        SetUpGrid();
        card.Controls.Add(_grid);
        content.Controls.Add(card);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Canvas };
        _lblSummary.Location = new Point(24, 20);
        _lblSummary.Size = new Size(400, 24);
        _lblSummary.Font = Theme.Small;
        _lblSummary.ForeColor = Theme.TextSecondary;
        _lblSummary.BackColor = Color.Transparent;
        // The label has a fixed 400 px width starting at x=24 and ends at 424, short of the
        // Refresh button at 452, so AutoEllipsis cuts long text with an ellipsis instead of
        // overlapping it.
        _lblSummary.AutoEllipsis = true;

        _btnRefresh.Text = "刷新";
        _btnRefresh.Variant = ButtonVariant.Secondary;
        _btnRefresh.Size = new Size(84, 34);
        _btnRefresh.SurroundColor = Theme.Canvas;
        _btnRefresh.Location = new Point(452, 15);
        _btnRefresh.Click += (_, _) => Reload();

        _btnFolder.Text = "打开数据目录";
        _btnFolder.Variant = ButtonVariant.Ghost;
        _btnFolder.Size = new Size(116, 34);
        _btnFolder.SurroundColor = Theme.Canvas;
        _btnFolder.Location = new Point(544, 15);
        _btnFolder.Click += (_, _) => OpenDataFolder();

        _btnClear.Text = "清空";
        _btnClear.Variant = ButtonVariant.Ghost;
        _btnClear.Size = new Size(74, 34);
        _btnClear.SurroundColor = Theme.Canvas;
        _btnClear.Location = new Point(668, 15);
        _btnClear.Click += (_, _) => Clear();

        _btnClose.Text = "关闭";
        _btnClose.Variant = ButtonVariant.Ghost;
        _btnClose.Size = new Size(84, 34);
        _btnClose.SurroundColor = Theme.Canvas;
        _btnClose.Location = new Point(750, 15);
        _btnClose.Click += (_, _) => Close();

        footer.Controls.Add(_lblSummary);
        footer.Controls.Add(_btnRefresh);
        footer.Controls.Add(_btnFolder);
        footer.Controls.Add(_btnClear);
        footer.Controls.Add(_btnClose);

        // The Fill panel is added before the docked footer and header, so it is laid out last and
        // takes only the space they leave.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(header);
        // Esc acts as the Close button.
        CancelButton = _btnClose;
    }

    private void SetUpGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Theme.Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 38;
        _grid.EnableHeadersVisualStyles = false;
        _grid.GridColor = Theme.Border;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.Font = Theme.Body;
        _grid.ShowCellToolTips = true;
        _grid.RowTemplate.Height = 32;

        _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.HeaderBackground;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextSecondary;
        _grid.ColumnHeadersDefaultCellStyle.Font = Theme.SmallBold;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.HeaderBackground;
        _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.TextSecondary;
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 0, 0, 0);
        _grid.DefaultCellStyle.BackColor = Theme.Surface;
        _grid.DefaultCellStyle.ForeColor = Theme.TextPrimary;
        _grid.DefaultCellStyle.SelectionBackColor = Theme.Selection;
        _grid.DefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
        _grid.DefaultCellStyle.Padding = new Padding(10, 0, 0, 0);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.Zebra;
        _grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Theme.Selection;
        _grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
        _grid.AlternatingRowsDefaultCellStyle.Padding = new Padding(10, 0, 0, 0);

        _grid.Columns.Clear();
        // The fill weights sum to 100, so each one reads roughly as a percentage of the grid
        // width; the detail column gets about 38%.
        _grid.Columns.Add(NewColumn("时间", 18));
        _grid.Columns.Add(NewColumn("类型", 12));
        _grid.Columns.Add(NewColumn("通道", 22));
        _grid.Columns.Add(NewColumn("结果", 10));
        _grid.Columns.Add(NewColumn("说明", 38));

        _grid.CellFormatting += (_, e) =>
        {
            // Header cells have RowIndex -1 and are skipped. The column is matched by its header
            // text, so renaming "结果" here or in SetUpGrid stops the colouring.
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].HeaderText != "结果")
            {
                return;
            }

            // Any value other than exactly "成功", null included, turns red; Fill only ever writes
            // "成功" or "失败".
            var ok = e.Value as string == "成功";
            e.CellStyle.ForeColor = ok ? Theme.Green : Theme.Red;
        };
    }

    /// <summary>
    /// Automatic sorting compares cell text. The time is written zero-padded with the largest unit
    /// first, so text order matches time order.
    /// </summary>
    private static DataGridViewTextBoxColumn NewColumn(string header, float fillWeight) => new()
    {
        HeaderText = header,
        FillWeight = fillWeight,
        SortMode = DataGridViewColumnSortMode.Automatic,
    };

    private void Reload() => Fill(NotifyHistory.Load());

    /// <summary>
    /// 试运行用：塞一批示例记录，让截图里能看到一行红色的失败。
    /// 这是给小白最重要的一种状态——出问题时他该打开这里自己看，而不是去翻日志。
    /// </summary>
    internal void SeedForDiagnostics(IEnumerable<NotifyHistoryEntry> entries)
    {
        // The entries are copied into a list so Fill gets an IReadOnlyList and can count twice
        // without enumerating the source again. Nothing is stored, and the next Refresh replaces
        // these rows with the saved history.
        var list = new List<NotifyHistoryEntry>();
        list.AddRange(entries);
        Fill(list);
    }

    private void Fill(IReadOnlyList<NotifyHistoryEntry> entries)
    {
        // The rows are cleared first so that repeated loads replace the rows instead of appending
        // duplicates.
        _grid.Rows.Clear();
        foreach (var entry in entries)
        {
            // The cell order must match the column order from SetUpGrid: time, kind, channel,
            // result, detail.
            _grid.Rows.Add(entry.Time.ToString("yyyy-MM-dd HH:mm:ss"), entry.Kind, entry.Channel, entry.Success ? "成功" : "失败", entry.Detail);
        }

        var failed = entries.Count(e => !e.Success);
        // With 5 entries of which 2 failed, this shows "共 5 条记录，其中失败 2 条。" in red. With no
        // failures it uses the secondary colour, and an empty list shows "暂无记录。".
        _lblSummary.Text = entries.Count == 0 ? "暂无记录。" : $"共 {entries.Count} 条记录，其中失败 {failed} 条。";
        _lblSummary.ForeColor = failed > 0 ? Theme.Red : Theme.TextSecondary;
    }

    private void OpenDataFolder()
    {
        try
        {
            var dir = Path.GetDirectoryName(NotifyHistory.FilePath);
            // With no directory part in the path, the method does nothing.
            if (!string.IsNullOrEmpty(dir))
            {
                // The directory is created first so the folder opens even before any history has
                // been written; the call does nothing if the directory already exists.
                Directory.CreateDirectory(dir);
                // The path is quoted so a directory with spaces reaches explorer as a single
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // 打开文件夹失败不是大事：用户知道去哪找就行。
        }
    }

    private void Clear()
    {
        // Any answer other than OK leaves the history untouched.
        if (MessageBox.Show(this, "确定要清空全部通知历史吗？该操作不可撤销。", "通知历史", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }

        NotifyHistory.Clear();
        // Reloading, rather than just emptying the grid, shows whatever NotifyHistory reports
        // after the clear.
        Reload();
    }

    internal void RenderPreview(string png)
    {
        // Invalidate(true) marks the child controls too, Update paints at once, and DoEvents
        // drains pending messages so the capture has the painted state. DrawToBitmap at the full
        // Width and Height includes the title bar and border.
        Invalidate(true);
        Update();
        Application.DoEvents();
        using var bitmap = new Bitmap(Width, Height);
        this.RenderToBitmap(bitmap, new Rectangle(Point.Empty, new Size(Width, Height)));
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }
}
