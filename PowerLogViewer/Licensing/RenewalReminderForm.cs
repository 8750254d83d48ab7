/*
 * Shows a fixed-size modal reminder built from a ReminderContent record. The record comes either
 * from a SubscriptionInfo through the chaining constructor or from a TrialStatus through ForTrial,
 * and expired states get red wording while near-expiry states get amber. The content constructor
 * sets the window chrome, then BuildUi lays out a header, an information card and a two-button
 * footer. After the dialog closes, ActionRequested is true only if the action button was used. The
 * later button, Esc and the close box all leave it false.
 */
namespace PowerLogViewer.Licensing;

using PowerLogViewer.UI;
using PowerLogViewer.UI.Controls;

/// <summary>订阅强提醒内容（纯数据）。</summary>
internal sealed record ReminderContent(string Title, string Subtitle, string Caption, string Value, string Hint, string ActionText, Color Accent);

/// <summary>
/// 启动时的订阅到期提醒弹窗。
/// </summary>
internal sealed class RenewalReminderForm : Form
{
    private readonly RoundedButton _btnAction = new();
    private readonly RoundedButton _btnLater = new();

    /// <summary>基于订阅状态构建。</summary>
    public RenewalReminderForm(SubscriptionInfo info) : this(new ReminderContent(
        info.IsExpired ? "订阅已到期" : "订阅即将到期",
        info.IsExpired ? "续费后即可继续使用本软件。" : "为避免到期后无法使用，请及时完成续费。",
        "当前订阅到期时间",
        $"{info.ExpireLocal:yyyy-MM-dd}（{info.DescribeRemaining()}）",
        "续费后订阅有效期自动顺延，本机无需重新激活。",
        "立即续费",
        info.IsExpired ? Theme.Red : Theme.Amber)) { }

    /// <summary>
    /// 自定义内容。
    /// </summary>
    public RenewalReminderForm(ReminderContent content)
    {
        Text = content.Title;
        // 固定对话框边框、不可最大化最小化、在父窗口居中
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // The 468 by 268 client area frames the absolute positions used in BuildUi: 24-pixel side
        // margins leave 420 pixels for the card and the button row.
        ClientSize = new Size(468, 268);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        BuildUi(content);
    }

    /// <summary>
    /// 用户选择立刻续费时为 true。
    /// </summary>
    public bool ActionRequested { get; private set; }

    private void BuildUi(ReminderContent content)
    {
        var accent = content.Accent;

        // The header is docked at 72 pixels high. The card below sits at y 88, leaving a 16-pixel
        // gap, and ends at y 184, clear of the 66-pixel footer that starts at y 202.
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Canvas };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);
        var lblTitle = new Label
        {
            Text = content.Title,
            Font = Theme.Title,
            ForeColor = accent,
            AutoSize = true,
            Location = new Point(24, 16),
            BackColor = Color.Transparent
        };
        var lblSub = new Label
        {
            Text = content.Subtitle,
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(26, 46),
            BackColor = Color.Transparent
        };
        header.Controls.Add(lblTitle);
        header.Controls.Add(lblSub);

        // 信息卡
        var card = new RoundedPanel
        {
            Location = new Point(24, 88),
            Size = new Size(420, 96),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.Border,
            CornerRadius = 10
        };
        var lblCaption = new Label
        {
            Text = content.Caption,
            Font = Theme.SmallBold,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 14),
            BackColor = Color.Transparent
        };
        // Only this value line and the title use the accent colour, so the red or amber state
        // shows on the expiry date itself.
        var lblValue = new Label
        {
            Text = content.Value,
            Font = Theme.BodyBold,
            ForeColor = accent,
            AutoSize = true,
            Location = new Point(16, 38),
            BackColor = Color.Transparent
        };
        var lblHint = new Label
        {
            Text = content.Hint,
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 64),
            BackColor = Color.Transparent
        };
        card.Controls.Add(lblCaption);
        card.Controls.Add(lblValue);
        card.Controls.Add(lblHint);

        // 底部按钮
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Theme.Canvas };
        // The later button spans x 224 to 324, then there is an 8-pixel gap, then the action
        // button runs from 332 to 444. That matches the card's right edge at 24 + 420.
        _btnLater.Text = "稍后再说";
        _btnLater.Variant = ButtonVariant.Ghost;
        _btnLater.Size = new Size(100, 34);
        _btnLater.SurroundColor = Theme.Canvas;
        _btnLater.Location = new Point(224, 16);
        // Closing here sets no DialogResult, so ActionRequested stays false.
        _btnLater.Click += (_, _) => Close();

        _btnAction.Text = content.ActionText;
        _btnAction.Variant = ButtonVariant.Primary;
        _btnAction.Size = new Size(112, 34);
        _btnAction.SurroundColor = Theme.Canvas;
        _btnAction.Location = new Point(332, 16);
        _btnAction.Click += (_, _) =>
        {
            // The flag is set before the form closes, so it is already in place when the caller
            // reads it afterwards.
            ActionRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        footer.Controls.Add(_btnLater);
        footer.Controls.Add(_btnAction);

        Controls.Add(card);
        Controls.Add(footer);
        Controls.Add(header);

        // Enter triggers the action button and Esc triggers the later button, matching the two
        // mouse choices.
        AcceptButton = _btnAction;
        CancelButton = _btnLater;

        // 标题栏随深色界面变深
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
    }

    /// <summary>按试用状态构建的强提醒内容。</summary>
    public static ReminderContent ForTrial(TrialStatus trial)
    {
        // Zero or fewer remaining days both take the last-day wording and the red accent. For
        // example, DaysRemaining 0 gives red, while 2 gives amber with the near-expiry text.
        var expired = trial.DaysRemaining <= 0;
        return new ReminderContent(
            expired ? "免费试用今天到期" : "免费试用即将到期",
            expired ? "今天之后将无法继续使用，激活后可长期使用全部功能。" : "试用结束后软件将无法打开，建议先完成激活。",
            "试用到期时间",
            $"{trial.ExpireLocal:yyyy-MM-dd}（{trial.DescribeRemaining()}）",
            "激活后可继续使用全部功能，已配置的通知通道与历史记录都会保留。",
            "立即激活",
            expired ? Theme.Red : Theme.Amber);
    }

    /// <summary>仅预览截图用：把已绘制好的窗体画进位图，避免把窗口截到屏幕之外。</summary>
    internal void RenderPreview(string png)
    {
        // Invalidate(true) also marks the child controls, Update paints at once and DoEvents
        // drains pending messages, so DrawToBitmap captures a fully painted window.
        Invalidate(true);
        Update();
        Application.DoEvents();
        using var bmp = new Bitmap(Width, Height);
        this.RenderToBitmap(bmp, new Rectangle(Point.Empty, new Size(Width, Height)));
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }
}
