/*
 * Shows one image at its natural size in a resizable window, inside a panel that scrolls when the
 * window is smaller than the image. The form takes ownership of the image and disposes it when the
 * form itself is disposed. Pressing Esc closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerLogViewer.UI;

/// <summary>
/// 图片预览窗口。窗口大小可自由拖拽调整，
/// 图片置于可滚动面板内、以原始尺寸显示。
/// </summary>
internal sealed class ImageViewerForm : Form
{
    private readonly Image _image;

    public ImageViewerForm(Image image, string title)
    {
        _image = image;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // The window fits the image but never exceeds 1200 × 820. The width adds the scroll-bar
        // width plus 8, and the height adds 46, which covers the 32 px hint bar. For example, an
        // 800 × 600 image with a 17 px scroll bar gives 825 × 646.
        ClientSize = new Size(
            Math.Min(1200, image.Width + SystemInformation.VerticalScrollBarWidth + 8),
            Math.Min(820, image.Height + 46));

        var viewport = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Canvas
        };
        viewport.Controls.Add(new PictureBox
        {
            Image = _image,
            SizeMode = PictureBoxSizeMode.AutoSize,
            Location = new Point(0, 0),
            BackColor = Theme.Canvas,
            TabStop = false
        });
        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            Text = "窗口可自由缩放，用滚动条查看完整图像；按 Esc 关闭。",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            BackColor = Theme.Surface,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0)
        };
        Controls.Add(viewport);
        Controls.Add(hint);
        // KeyPreview lets the form see Esc even when a child control has focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // The image is disposed after the base dispose has released the PictureBox that
            // displays it, so callers must not use the image after the viewer is disposed.
            _image.Dispose();
        }
    }
}
