/*
 * Builds a fixed-size dialog that describes the customisation options and offers contact details.
 * The constructor sets the window appearance, then BuildUi assembles a docked header, two rounded
 * cards at fixed positions and a docked footer. The copy and open-website actions report their
 * outcome through the single footer status label via SetStatus, replacing the idle hint with text
 * in green, red or secondary colour. RenderPreview captures the laid-out form into a PNG file.
 */
using System.Diagnostics;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// "定制开发"入口：说明可定制范围，并提供邮箱与官网联系信息（可复制、可打开浏览器）。
/// </summary>
internal sealed class CustomDevForm : Form
{
    private const string ContactEmail = "contact@devstudio.example";
    private const string WebsiteText = "www.devstudio.example";
    private const string WebsiteUrl = "https://www.devstudio.example";

    private const string IdleHint = "也可点主界面工具栏的「建议」按钮提交定制需求。";

    private readonly Label _lblStatus = new();
    private readonly RoundedButton _btnClose = new();

    public CustomDevForm()
    {
        Text = "定制开发";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Sized to fit the fixed layout: header from 0 to 78, scope card from 90 to 266, contact
        // card from 278 to 382, and the 66-pixel footer from 404 to 470.
        ClientSize = new Size(540, 470);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;
        BuildUi();
    }

    private void BuildUi()
    {
        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = Theme.Canvas,
        };
        // Redraws the separator line along the header's bottom edge on every header repaint.
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);

        Label lblTitle = new()
        {
            Text = "定制化开发与修改",
            Font = Theme.Title,
            ForeColor = Theme.Accent,
            AutoSize = true,
            Location = new Point(26, 18),
            BackColor = Color.Transparent,
        };
        Label lblSub = new()
        {
            Text = "本软件支持按需定制开发与功能修改，说明你的使用场景即可评估实现方式。",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(28, 48),
            BackColor = Color.Transparent,
        };
        header.Controls.Add(lblTitle);
        header.Controls.Add(lblSub);

        Panel footer = new()
        {
            Dock = DockStyle.Bottom,
            Height = 66,
            BackColor = Theme.Canvas,
        };
        // The status label starts with the idle hint, and SetStatus later overwrites both its text
        // and its colour.
        _lblStatus.Text = IdleHint;
        _lblStatus.Font = Theme.Small;
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.AutoSize = true;
        _lblStatus.Location = new Point(26, 25);
        _lblStatus.BackColor = Color.Transparent;

        _btnClose.Text = "知道了";
        _btnClose.Variant = ButtonVariant.Primary;
        _btnClose.Size = new Size(96, 34);
        _btnClose.SurroundColor = Theme.Canvas;
        // 418 plus the 96-pixel width ends at 514, leaving a 26-pixel right margin that matches
        // the cards' 26-pixel left inset.
        _btnClose.Location = new Point(418, 16);
        _btnClose.Click += (_, _) => Close();

        footer.Controls.Add(_lblStatus);
        footer.Controls.Add(_btnClose);

        // Only the header and footer are docked, and the cards use absolute locations in the gap
        // between them, so changing either panel's height means moving the cards too.
        Controls.Add(BuildScopeCard());
        Controls.Add(BuildContactCard());
        Controls.Add(footer);
        Controls.Add(header);
        // Enter and Esc both route to the close button.
        AcceptButton = _btnClose;
        CancelButton = _btnClose;

        // The dark title bar is applied once the form is shown, when its window handle is certain
        // to exist.
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
    }

    private static Control BuildScopeCard()
    {
        RoundedPanel card = new()
        {
            Location = new Point(26, 90),
            Size = new Size(488, 176),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.Border,
            CornerRadius = 10,
        };

        Label lblHead = new()
        {
            Text = "可以定制什么",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 12),
            BackColor = Color.Transparent,
        };

        // AutoSize is off, so the five lines are laid out inside a fixed 456 by 140 box: 16 plus
        // 456 leaves a 16-pixel right margin, and 36 plus 140 ends at the card's 176-pixel bottom.
        Label lblBody = new()
        {
            Text =
                "• 通知通道：接入自有系统、短信网关、企业内网推送等" + Environment.NewLine +
                "• 通知内容：自定义邮件模板，附加 IP、位置、工位等字段" + Environment.NewLine +
                "• 采集与报表：按部门 / 项目汇总开机记录，导出统计报表" + Environment.NewLine +
                "• 界面与品牌：替换软件名称、Logo 与配色，做成内部专用版本" + Environment.NewLine +
                "• 其他需求：按你的实际使用场景评估实现方式与工作量",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = false,
            Size = new Size(456, 140),
            Location = new Point(16, 36),
            BackColor = Color.Transparent,
        };

        card.Controls.Add(lblHead);
        card.Controls.Add(lblBody);
        return card;
    }

    private Control BuildContactCard()
    {
        RoundedPanel card = new()
        {
            Location = new Point(26, 278),
            Size = new Size(488, 104),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.Border,
            CornerRadius = 10,
        };

        Label lblHead = new()
        {
            Text = "联系方式",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 12),
            BackColor = Color.Transparent,
        };

        // 邮箱行
        Label lblEmailTag = new()
        {
            Text = "邮箱",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 41),
            BackColor = Color.Transparent,
        };
        Label lblEmail = new()
        {
            Text = ContactEmail,
            Font = Theme.BodyBold,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(66, 39),
            BackColor = Color.Transparent,
        };
        RoundedButton btnCopyEmail = new()
        {
            Text = "复制",
            Variant = ButtonVariant.Secondary,
            Size = new Size(64, 28),
            Location = new Point(392, 34),
            SurroundColor = Theme.Surface,
            Font = Theme.Small,
        };
        // Copies the address itself, and the second argument only names the item in the status
        // message.
        btnCopyEmail.Click += (_, _) => Copy(ContactEmail, "邮箱");

        // 官网行
        Label lblSiteTag = new()
        {
            Text = "官网",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 73),
            BackColor = Color.Transparent,
        };
        Label lblSite = new()
        {
            Text = WebsiteText,
            Font = Theme.BodyBold,
            ForeColor = Theme.Accent,
            AutoSize = true,
            Location = new Point(66, 71),
            BackColor = Color.Transparent,
        };
        // Placed to the left of the site copy button: 300 plus 84 ends at 384, leaving an 8-pixel
        // gap before 392.
        RoundedButton btnOpenWeb = new()
        {
            Text = "打开官网",
            Variant = ButtonVariant.Ghost,
            Size = new Size(84, 28),
            Location = new Point(300, 66),
            SurroundColor = Theme.Surface,
            Font = Theme.Small,
        };
        btnOpenWeb.Click += (_, _) => OpenWebsite();

        RoundedButton btnCopySite = new()
        {
            Text = "复制",
            Variant = ButtonVariant.Secondary,
            Size = new Size(64, 28),
            Location = new Point(392, 66),
            SurroundColor = Theme.Surface,
            Font = Theme.Small,
        };
        // Copies the full URL including its scheme, while the label beside it shows the shorter
        // text without one.
        btnCopySite.Click += (_, _) => Copy(WebsiteUrl, "官网地址");

        card.Controls.Add(lblHead);
        card.Controls.Add(lblEmailTag);
        card.Controls.Add(lblEmail);
        card.Controls.Add(btnCopyEmail);
        card.Controls.Add(lblSiteTag);
        card.Controls.Add(lblSite);
        card.Controls.Add(btnOpenWeb);
        card.Controls.Add(btnCopySite);
        return card;
    }

    /// <summary>
    /// Clipboard access can throw, for example when another process holds the clipboard. Any
    /// exception is caught and shown in red instead of escaping the click handler.
    /// </summary>
    private void Copy(string value, string what)
    {
        try
        {
            Clipboard.SetText(value);
            SetStatus("已复制" + what + "：" + value, Theme.Green);
        }
        catch (Exception ex)
        {
            SetStatus("复制失败，请手动选中后复制：" + ex.Message, Theme.Red);
        }
    }

    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute is required so the shell hands the URL to the default browser; with
            // it off, a URL cannot be started as a process on .NET.
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            // This reports success once the shell call returns, not once the page has loaded.
            SetStatus("已在浏览器中打开 " + WebsiteText, Theme.TextSecondary);
        }
        catch (Exception ex)
        {
            SetStatus("打开浏览器失败，请手动访问 " + WebsiteText + "：" + ex.Message, Theme.Red);
        }
    }

    private void SetStatus(string message, Color color)
    {
        _lblStatus.Text = message;
        _lblStatus.ForeColor = color;
    }

    /// <summary>
    /// png is the output file path. Invalidate(true) marks the children too, Update paints
    /// synchronously, and DoEvents drains pending messages, so the capture reflects the current
    /// state. The bitmap spans the full Width and Height, so the window frame is included.
    /// </summary>
    internal void RenderPreview(string png)
    {
        Invalidate(true);
        Update();
        Application.DoEvents();
        using Bitmap bmp = new(Width, Height);
        this.RenderToBitmap(bmp, new Rectangle(Point.Empty, new Size(Width, Height)));
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }
}
