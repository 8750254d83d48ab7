/*
 * Collects a feedback message and an optional screenshot, then sends both through the license
 * gate's feedback call. The screenshot comes from drawing the owner window into a bitmap or from
 * reading an image file. Either source passes through ApplyShot, which enforces the size limit,
 * decodes a preview and stores the bytes that submission sends. The busy flag, the cancellation
 * source and the stored bytes are shared between the capture, submit and close paths. Closing the
 * form cancels any submission still in flight. RenderPreview fills the dialog with sample content
 * and saves its rendered image as a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PowerLogViewer.Licensing;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// 意见反馈：填写建议（可附截图），提交至服务器的反馈列表，由管理员在后台查看并回复。
/// </summary>
internal sealed class FeedbackForm : Form
{
    private const int MaxContentLength = 2000;
    /// <summary>
    /// The limit is 2 * 1024 * 1024 = 2,097,152 bytes. Picked files, captured encodings and preview
    /// images are all checked against it.
    /// </summary>
    private const int MaxShotBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Holds lowercase extensions with dots, because PickShotFile lowercases Path.GetExtension
    /// before the lookup. This check runs even when the dialog filter has been bypassed by a typed
    /// file name.
    /// </summary>
    private static readonly string[] ShotExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp"];

    private readonly LicenseGate _gate;
    private readonly string _contactEmail;

    private readonly TextArea _txtContent = new();
    private readonly Label _lblCount = new();
    private readonly RoundedButton _btnCapture = new();
    private readonly RoundedButton _btnPick = new();
    private readonly RoundedButton _btnClearShot = new();
    private readonly RoundedPanel _shotHost = new();
    private readonly PictureBox _shotImage = new();
    private readonly Label _shotPlaceholder = new();
    private readonly Label _lblStatus = new();
    private readonly RoundedButton _btnSubmit = new();
    private readonly RoundedButton _btnCancel = new();

    /// <summary>
    /// Holds the exact bytes that will be uploaded, or null when no screenshot is attached. It is
    /// set only after the image decodes successfully.
    /// </summary>
    private byte[]? _shotBytes;
    /// <summary>
    /// Set by SetBusy while a submission is awaited, so a second Enter press or click on the accept
    /// button returns early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancelled when the form closes, which abandons the awaited feedback request.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public FeedbackForm(LicenseGate gate, string contactEmail)
    {
        _gate = gate;
        _contactEmail = contactEmail;
        Text = "意见反馈";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(664, 620);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        BuildUi();

        // Dark mode is applied on Shown because the window handle is certain to exist by then.
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
        FormClosing += (_, _) => _cts.Cancel();
    }

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Canvas };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);
        var title = new Label
        {
            Text = "意见反馈",
            Font = Theme.Title,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 16),
            BackColor = Color.Transparent
        };
        var description = new Label
        {
            Text = "告诉我们你的建议或遇到的问题，管理员回复后会发送至「设置」中的发件人邮箱。",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(26, 46),
            BackColor = Color.Transparent
        };
        header.Controls.Add(title);
        header.Controls.Add(description);

        var card = new RoundedPanel
        {
            Location = new Point(24, 84),
            Size = new Size(616, 418),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.Border,
            CornerRadius = 10
        };

        _txtContent.MaxLength = MaxContentLength;
        _txtContent.Placeholder = "请描述你的建议或遇到的问题，越具体越有帮助。";
        _txtContent.SurroundColor = Theme.Surface;
        // Every edit refreshes the counter label.
        _txtContent.TextChanged += (_, _) => UpdateCount();
        AddField(card, "建议内容", _txtContent, 18, 150);

        _lblCount.Font = Theme.Small;
        _lblCount.ForeColor = Theme.TextTertiary;
        _lblCount.AutoSize = false;
        _lblCount.TextAlign = ContentAlignment.MiddleLeft;
        _lblCount.Location = new Point(140, 174);
        _lblCount.Size = new Size(180, 20);
        _lblCount.BackColor = Color.Transparent;
        var quotaNote = new Label
        {
            Text = "60 秒内仅可提交 1 条，每日最多 20 条",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(320, 174),
            Size = new Size(276, 20),
            BackColor = Color.Transparent
        };

        var captionShot = new Label
        {
            Text = "附带截图",
            AutoSize = true,
            Location = new Point(20, 216),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent
        };
        _btnCapture.Text = "截取当前窗口";
        _btnCapture.Variant = ButtonVariant.Secondary;
        _btnCapture.Size = new Size(124, 32);
        _btnCapture.SurroundColor = Theme.Surface;
        _btnCapture.Location = new Point(140, 208);
        _btnCapture.Click += (_, _) => CaptureOwnerWindow();

        _btnPick.Text = "选择图片…";
        _btnPick.Variant = ButtonVariant.Secondary;
        _btnPick.Size = new Size(112, 32);
        _btnPick.SurroundColor = Theme.Surface;
        _btnPick.Location = new Point(272, 208);
        _btnPick.Click += (_, _) => PickShotFile();

        _btnClearShot.Text = "移除";
        _btnClearShot.Variant = ButtonVariant.Ghost;
        _btnClearShot.Size = new Size(72, 32);
        _btnClearShot.SurroundColor = Theme.Surface;
        _btnClearShot.Location = new Point(392, 208);
        _btnClearShot.Enabled = false;
        _btnClearShot.Click += (_, _) => ClearShot();

        _shotHost.Location = new Point(140, 252);
        _shotHost.Size = new Size(456, 132);
        _shotHost.SurroundColor = Theme.Surface;
        _shotHost.FillColor = Theme.SurfaceMuted;
        _shotHost.BorderColor = Theme.Border;
        _shotHost.CornerRadius = 7;
        _shotImage.Location = new Point(6, 6);
        _shotImage.Size = new Size(444, 120);
        _shotImage.BackColor = Theme.SurfaceMuted;
        _shotImage.SizeMode = PictureBoxSizeMode.Zoom;
        _shotImage.Visible = false;
        _shotPlaceholder.Text = "未附带截图（可选）";
        _shotPlaceholder.Font = Theme.Small;
        _shotPlaceholder.ForeColor = Theme.TextTertiary;
        _shotPlaceholder.BackColor = Theme.SurfaceMuted;
        _shotPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
        _shotPlaceholder.AutoSize = false;
        _shotPlaceholder.Dock = DockStyle.Fill;
        _shotHost.Controls.Add(_shotImage);
        _shotHost.Controls.Add(_shotPlaceholder);

        var shotHint = new Label
        {
            Text = "支持 png / jpg / gif / webp，单张不超过 2MB。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            AutoSize = false,
            Location = new Point(140, 390),
            Size = new Size(456, 20),
            BackColor = Color.Transparent
        };

        card.Controls.Add(_lblCount);
        card.Controls.Add(quotaNote);
        card.Controls.Add(captionShot);
        card.Controls.Add(_btnCapture);
        card.Controls.Add(_btnPick);
        card.Controls.Add(_btnClearShot);
        card.Controls.Add(_shotHost);
        card.Controls.Add(shotHint);

        _lblStatus.Location = new Point(28, 514);
        _lblStatus.Size = new Size(608, 34);
        _lblStatus.Font = Theme.Small;
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.BackColor = Color.Transparent;
        _lblStatus.Text = "提交后管理员会在后台查看并回复，回复邮件发送至「设置」中的发件人邮箱。";

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Canvas };
        _btnSubmit.Text = "提交建议";
        _btnSubmit.Variant = ButtonVariant.Primary;
        _btnSubmit.Size = new Size(108, 34);
        _btnSubmit.SurroundColor = Theme.Canvas;
        _btnSubmit.Location = new Point(440, 15);
        _btnSubmit.Click += OnSubmit;
        _btnCancel.Text = "取消";
        _btnCancel.Variant = ButtonVariant.Ghost;
        _btnCancel.Size = new Size(92, 34);
        _btnCancel.SurroundColor = Theme.Canvas;
        _btnCancel.Location = new Point(548, 15);
        _btnCancel.Click += (_, _) => Close();
        footer.Controls.Add(_btnSubmit);
        footer.Controls.Add(_btnCancel);

        Controls.Add(card);
        Controls.Add(_lblStatus);
        Controls.Add(footer);
        Controls.Add(header);

        AcceptButton = _btnSubmit;
        CancelButton = _btnCancel;
        // Runs once so the counter shows "0 / 2000" before any typing.
        UpdateCount();
    }

    /// <summary>
    /// Places the caption 8 px lower than the field so the text lines up with the field's first
    /// line. Every field starts at x = 140 with a width of 456.
    /// </summary>
    private static void AddField(RoundedPanel card, string caption, Control field, int y, int height)
    {
        card.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            Location = new Point(20, y + 8),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent
        });
        field.Location = new Point(140, y);
        field.Size = new Size(456, height);
        card.Controls.Add(field);
    }

    private void UpdateCount()
    {
        var length = _txtContent.Value.Length;
        _lblCount.Text = $"{length} / {MaxContentLength}";
        // The counter turns red only if the length goes past the limit. MaxLength on the text area
        // is set to the same value.
        _lblCount.ForeColor = length > MaxContentLength ? Theme.Red : Theme.TextTertiary;
    }

    /// <summary>截取调用方（主窗口）当前画面为反馈截图。</summary>
    private void CaptureOwnerWindow()
    {
        var owner = Owner;
        if (owner is null || !owner.Visible)
        {
            SetStatus("主窗口当前不可见，无法截取，可改用「选择图片…」。", Theme.Amber);
            return;
        }
        try
        {
            // The bitmap has the owner's outer size, so the capture includes the window frame. The
            // bitmap is disposed here because ApplyShot decodes its own copy from the encoded
            // bytes.
            using var bitmap = new Bitmap(owner.Width, owner.Height);
            owner.RenderToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            ApplyShot(EncodeShot(bitmap), "软件窗口截图");
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException or OutOfMemoryException)
        {
            SetStatus("截取窗口失败：" + ex.Message, Theme.Red);
        }
    }

    /// <summary>优先 PNG；过大时退回 JPEG。</summary>
    private static byte[] EncodeShot(Bitmap bitmap)
    {
        // The PNG stream is scoped to this block so it is released before the JPEG attempt. Its
        // bytes are returned only when they fit within the limit.
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Png);
            if (stream.Length <= MaxShotBytes)
            {
                return stream.ToArray();
            }
        }
        using var jpeg = new MemoryStream();
        // The JPEG result is returned without a size check. If it is still over 2 MB, ApplyShot
        // rejects it.
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        return jpeg.ToArray();
    }

    private void PickShotFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "选择截图",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var extension = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // For example, "Shot.PNG" becomes ".png" and is accepted, while ".bmp" is rejected.
        if (Array.IndexOf(ShotExtensions, extension) < 0)
        {
            SetStatus("仅支持 png / jpg / gif / webp 格式的图片。", Theme.Red);
            return;
        }
        var info = new FileInfo(dialog.FileName);
        // The size is checked before reading, so an oversized file is never loaded. A
        // 3,145,728-byte file is reported as "3.0 MB".
        if (info.Length > MaxShotBytes)
        {
            SetStatus($"图片 {info.Length / 1024.0 / 1024:F1} MB，超过 2MB 上限，请压缩后再试。", Theme.Red);
            return;
        }
        try
        {
            // The display name is only the file name, without its directory.
            ApplyShot(File.ReadAllBytes(dialog.FileName), System.IO.Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("读取图片失败：" + ex.Message, Theme.Red);
        }
    }

    private void ApplyShot(byte[] bytes, string name)
    {
        // This is the last size gate for every source, including the JPEG fallback and
        // RenderPreview.
        if (bytes.Length > MaxShotBytes)
        {
            SetStatus($"截图 {bytes.Length / 1024.0 / 1024:F1} MB，超过 2MB 上限。", Theme.Red);
            return;
        }
        Bitmap decoded;
        try
        {
            using var stream = new MemoryStream(bytes);
            // The image is decoded to prove the bytes are a readable picture. It is then copied
            // into a new Bitmap, because an image from Image.FromStream depends on its stream, and
            // this stream is disposed at the end of the block.
            using var probe = Image.FromStream(stream);
            decoded = new Bitmap(probe);
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException)
        {
            SetStatus("无法识别该图片文件，请更换后重试。", Theme.Red);
            return;
        }
        // State changes only after a successful decode, so a rejected image leaves any earlier
        // attachment in place.
        _shotBytes = bytes;
        // The previous preview bitmap is disposed before it is replaced, because this form created
        // it.
        _shotImage.Image?.Dispose();
        _shotImage.Image = decoded;
        _shotImage.Visible = true;
        _shotPlaceholder.Visible = false;
        _btnClearShot.Enabled = true;
        // The size is shown in KB with no decimals, so 153,600 bytes appears as "150 KB".
        SetStatus($"已附加截图：{name}（{bytes.Length / 1024.0:F0} KB）。", Theme.TextSecondary);
    }

    private void ClearShot()
    {
        _shotBytes = null;
        // Releases the preview bitmap and clears the bytes, so the next submission sends no
        // screenshot.
        _shotImage.Image?.Dispose();
        _shotImage.Image = null;
        _shotImage.Visible = false;
        _shotPlaceholder.Visible = true;
        _btnClearShot.Enabled = false;
        SetStatus("已移除截图。", Theme.TextSecondary);
    }

    /// <summary>
    /// Runs as an async void handler. Every exception except cancellation is turned into status
    /// text; cancellation, which comes from closing the form, ends the handler quietly. The UI is
    /// unlocked in finally.
    /// </summary>
    private async void OnSubmit(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // The text is trimmed so that input made only of whitespace counts as empty and is
        // rejected before any network call.
        var content = _txtContent.Value.Trim();
        if (content.Length == 0)
        {
            Reject("请填写建议内容。", _txtContent);
            return;
        }
        SetBusy(true, "正在提交建议…");
        try
        {
            // Sends the trimmed text, the stored screenshot bytes or null, and the form's
            // cancellation token.
            await _gate.SubmitFeedbackAsync(_contactEmail, content, _shotBytes, _cts.Token);
            // The form may already have been disposed by the time the await resumes, so it must
            // not be touched then.
            if (IsDisposed)
            {
                return;
            }
            MessageBox.Show(this, "建议已提交，感谢你的反馈！\r\n管理员回复后会发送至「设置」中的发件人邮箱。", "意见反馈",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // LicenseGate.Describe turns the exception into the message shown in red in the status
            // line.
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the submission ran; nothing is left to report.
        }
        finally
        {
            // Unlocks the controls after both success and failure, unless the form has already
            // been disposed.
            if (!IsDisposed)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Shows validation messages in amber and moves focus to the field that needs attention.
    /// </summary>
    private void Reject(string message, Control focus)
    {
        SetStatus(message, Theme.Amber);
        focus.Focus();
    }

    /// <summary>
    /// Every input is locked while busy, including Cancel, so the attachment and the text cannot
    /// change during an upload.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        UseWaitCursor = busy;
        _btnSubmit.Enabled = !busy;
        _btnCancel.Enabled = !busy;
        _btnCapture.Enabled = !busy;
        _btnPick.Enabled = !busy;
        // When unlocking, the remove button is re-enabled only if a screenshot is attached.
        _btnClearShot.Enabled = !busy && _shotBytes is not null;
        _txtContent.Enabled = !busy;
        if (message is not null)
        {
            SetStatus(message, Theme.TextSecondary);
        }
    }

    private void SetStatus(string message, Color color)
    {
        _lblStatus.Text = message;
        _lblStatus.ForeColor = color;
    }

    /// <summary>
    /// 把示例数据填入反馈窗口并截图 PNG。
    /// <paramref name="withShot"/> 为真时先附加一张示意截图。
    /// </summary>
    internal void RenderPreview(string png, bool withShot = false)
    {
        // Fills the text box with fixed sample content and updates the counter to match.
        _txtContent.Value = "建议在「运行趋势」里增加按月聚合的视图，方便统计每月异常关机次数。\r\n另外导出 CSV 时希望能带上关机类型的筛选结果。";
        UpdateCount();
        if (withShot)
        {
            // Draws a simple 480 × 300 placeholder using theme colors. It goes through ApplyShot
            // like a real capture, so the preview shows the attached state.
            using var bitmap = new Bitmap(480, 300);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Theme.Surface);
                using var accent = new SolidBrush(Theme.Accent);
                g.FillRectangle(accent, 24, 24, 200, 14);
                using var muted = new SolidBrush(Theme.TextTertiary);
                g.FillRectangle(muted, 24, 60, 420, 10);
                g.FillRectangle(muted, 24, 84, 380, 10);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            ApplyShot(stream.ToArray(), "软件窗口截图");
        }
        SetStatus("提交后管理员会在后台查看并回复，回复邮件发送至「设置」中的发件人邮箱。", Theme.TextSecondary);

        // Forces a full repaint and drains the message queue so that DrawToBitmap captures the
        // updated controls.
        Invalidate(true);
        Update();
        Application.DoEvents();
        using var shot = new Bitmap(Width, Height);
        this.RenderToBitmap(shot, new Rectangle(Point.Empty, new Size(Width, Height)));
        // Writes the rendered form to the path given in png.
        shot.Save(png, ImageFormat.Png);
    }
}
