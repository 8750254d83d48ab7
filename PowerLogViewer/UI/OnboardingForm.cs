/*
 * Walks the user through choosing a push channel, entering its address or token plus an optional
 * signing secret, and sending a test message. The NavList index selects an entry in Order, and
 * every selection change runs ApplyChannel, which rewrites the captions and placeholder and wipes
 * the inputs. OnTest builds a one-off ImChannelConfig and sends it on a worker thread while
 * SetBusy locks the form; the result only changes the status text and the Finish button's look.
 * Nothing is saved here: OnFinish copies the trimmed values into public properties and closes with
 * OK for the caller to read.
 */
using PowerLogViewer.Services;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// 首次运行向导：把"开机再开机才是真正的验证"这件事变成一个 30 秒内能完成的设置。
///
/// 三步只做三件事：选一条通道 → 粘贴地址或 token → 发送测试通知。
/// </summary>
internal sealed class OnboardingForm : Form
{
    /// <summary>
    /// This flag is true from SetBusy(true) to SetBusy(false). OnTest checks it so that Enter in
    /// the input cannot start a second send while one is running.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// This stays false when the form is closed by Skip, Esc or the title bar; only OnFinish sets
    /// it, together with the three properties below.
    /// </summary>
    public bool Completed { get; private set; }

    public ImChannel? SelectedChannel { get; private set; }

    public string Webhook { get; private set; } = string.Empty;

    public string Secret { get; private set; } = string.Empty;

    // 把"最省事"放在最前：小白看到的通道列表第一行就该是推荐项。
    private static readonly (ImChannel Channel, string Tag)[] Order =
    {
        (ImChannel.PushPlus, "最省事"),
        (ImChannel.ServerChan, "最省事"),
        (ImChannel.DingTalk, string.Empty),
        (ImChannel.WeChatWork, string.Empty),
        (ImChannel.Lark, string.Empty),
        (ImChannel.CustomWebhook, string.Empty),
    };

    /// <summary>
    /// The items come from Order in the same sequence, so a list index is an index into Order.
    /// </summary>
    private readonly NavList _channels = new();
    private readonly Label _lblChannelHint = new();
    private readonly Label _lblInputCaption = new();
    private readonly TextField _input = new();
    private readonly Label _lblSecretCaption = new();
    private readonly TextField _secret = new();
    private readonly RoundedButton _btnTest = new();
    private readonly Label _lblStatus = new();
    private readonly RoundedButton _btnFinish = new();
    private readonly RoundedButton _btnSkip = new();

    public OnboardingForm()
    {
        Text = "3 步上手";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(680, 452);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        BuildUi();
        // ApplyChannel runs once here so the captions and placeholder are filled before any
        // selection event fires.
        ApplyChannel();
    }

    /// <summary>
    /// With nothing selected, SelectedIndex is -1, Math.Max turns it into 0, and Current is
    /// PushPlus. Index 2 gives DingTalk.
    /// </summary>
    private ImChannel Current => Order[Math.Max(0, _channels.SelectedIndex)].Channel;

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Canvas };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);
        var heading = new Label { Text = "30 秒收到第一条通知", Font = Theme.Title, ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(24, 16), BackColor = Color.Transparent };
        var sub = new Label { Text = "三步：选一条通道 → 粘贴地址或 token → 发送测试通知。完成后开机自动通知。", Font = Theme.Small, ForeColor = Theme.TextSecondary, AutoSize = true, Location = new Point(26, 48), BackColor = Color.Transparent };
        header.Controls.Add(heading);
        header.Controls.Add(sub);

        var leftCard = new RoundedPanel { Location = new Point(24, 96), Size = new Size(232, 282), SurroundColor = Theme.Canvas, FillColor = Theme.Surface, BorderColor = Theme.Border, CornerRadius = 10 };
        _channels.SurroundColor = Theme.Surface;
        _channels.ItemHeight = 40;
        _channels.ItemGap = 2;
        _channels.Location = new Point(0, 6);
        _channels.Size = new Size(232, 270);
        _channels.SetItems(Order.Select(o => o.Tag.Length == 0
            ? ImChannelLabels.ToLabel(o.Channel)
            : ImChannelLabels.ToLabel(o.Channel) + "　" + o.Tag));
        _channels.SelectedIndexChanged += (_, _) => ApplyChannel();
        leftCard.Controls.Add(_channels);

        var rightCard = new RoundedPanel { Location = new Point(272, 96), Size = new Size(384, 282), SurroundColor = Theme.Canvas, FillColor = Theme.Surface, BorderColor = Theme.Border, CornerRadius = 10 };
        _lblChannelHint.Font = Theme.Small;
        _lblChannelHint.ForeColor = Theme.TextSecondary;
        _lblChannelHint.AutoSize = false;
        _lblChannelHint.Location = new Point(18, 14);
        _lblChannelHint.Size = new Size(348, 52);
        _lblInputCaption.Font = Theme.SmallBold;
        _lblInputCaption.ForeColor = Theme.TextTertiary;
        _lblInputCaption.AutoSize = true;
        _lblInputCaption.Location = new Point(18, 74);
        _input.SurroundColor = Theme.Surface;
        _input.Location = new Point(18, 96);
        _input.Size = new Size(348, 34);
        // Enter in the input runs the same test as the button.
        _input.Submitted += (_, _) => OnTest();
        _lblSecretCaption.Font = Theme.SmallBold;
        _lblSecretCaption.ForeColor = Theme.TextTertiary;
        _lblSecretCaption.AutoSize = true;
        _lblSecretCaption.Location = new Point(18, 140);
        _lblSecretCaption.Text = "加签密钥（机器人安全设置选了「加签」才需要）";
        _secret.SurroundColor = Theme.Surface;
        _secret.Location = new Point(18, 162);
        _secret.Size = new Size(348, 34);
        _btnTest.Text = "发送测试通知";
        _btnTest.Variant = ButtonVariant.Primary;
        _btnTest.Size = new Size(140, 34);
        _btnTest.SurroundColor = Theme.Surface;
        _btnTest.Location = new Point(18, 210);
        _btnTest.Click += (_, _) => OnTest();
        _lblStatus.Font = Theme.Small;
        _lblStatus.ForeColor = Theme.TextTertiary;
        _lblStatus.AutoSize = false;
        _lblStatus.Location = new Point(168, 208);
        _lblStatus.Size = new Size(198, 40);
        rightCard.Controls.Add(_lblChannelHint);
        rightCard.Controls.Add(_lblInputCaption);
        rightCard.Controls.Add(_input);
        rightCard.Controls.Add(_lblSecretCaption);
        rightCard.Controls.Add(_secret);
        rightCard.Controls.Add(_btnTest);
        rightCard.Controls.Add(_lblStatus);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Theme.Canvas };
        footer.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, new Rectangle(0, 0, footer.Width, 1));
        var hint = new Label { Text = "测试通知只证明通道通了；真正的验证是「关机再开机，手机收到通知」。", Font = Theme.Small, ForeColor = Theme.TextTertiary, AutoSize = true, Location = new Point(24, 26), BackColor = Color.Transparent };
        _btnSkip.Text = "稍后再说";
        _btnSkip.Variant = ButtonVariant.Ghost;
        _btnSkip.Size = new Size(100, 34);
        _btnSkip.SurroundColor = Theme.Canvas;
        _btnSkip.Location = new Point(432, 18);
        _btnSkip.Click += (_, _) => Close();
        _btnFinish.Text = "完成并开启通知";
        _btnFinish.Variant = ButtonVariant.Secondary;
        _btnFinish.Size = new Size(124, 34);
        _btnFinish.SurroundColor = Theme.Canvas;
        _btnFinish.Location = new Point(540, 18);
        _btnFinish.Click += (_, _) => OnFinish();
        footer.Controls.Add(hint);
        footer.Controls.Add(_btnSkip);
        footer.Controls.Add(_btnFinish);

        Controls.Add(leftCard);
        Controls.Add(rightCard);
        Controls.Add(footer);
        Controls.Add(header);
        // Esc closes through Skip, leaving Completed false.
        CancelButton = _btnSkip;
        // 不设 AcceptButton：输入框里按回车应该触发测试，而不是直接完成向导。
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
    }

    private void ApplyChannel()
    {
        var ch = Current;
        _lblChannelHint.Text = ImChannelLabels.Hint(ch);
        // Only PushPlus asks for a token; every other channel is captioned as an address.
        _lblInputCaption.Text = ch == ImChannel.PushPlus ? "PushPlus token" : "推送地址";
        _input.Placeholder = ImChannelLabels.Placeholder(ch);
        // Clearing both fields on every switch keeps a value pasted for one channel from being
        // sent under another, but anything typed is lost when the channel changes.
        _input.Value = string.Empty;
        // A hidden secret row is ignored by both OnTest and OnFinish.
        var supportsSecret = ImChannelLabels.SupportsSecret(ch);
        _lblSecretCaption.Visible = supportsSecret;
        _secret.Visible = supportsSecret;
        _secret.Value = string.Empty;
        _lblStatus.Text = string.Empty;
    }

    /// <summary>
    /// This method is async void because it is an event target. Every exception from the send is
    /// caught inside Task.Run and turned into text, so none escapes here.
    /// </summary>
    private async void OnTest()
    {
        if (_busy)
        {
            return;
        }

        // Whitespace-only input counts as empty.
        var webhook = _input.Value.Trim();
        if (webhook.Length == 0)
        {
            SetStatus("请先粘贴推送地址或 token。", Theme.Amber);
            _input.FocusInput();
            return;
        }

        var config = new ImChannelConfig
        {
            Channel = Current,
            Webhook = webhook,
            Secret = _secret.Visible ? _secret.Value.Trim() : string.Empty,
            Enabled = true,
        };
        // Normalize applies only to this throwaway config; OnFinish hands back the raw trimmed
        // text.
        config.Normalize();

        // The form is locked before the await, so the controls are disabled before the worker
        // starts.
        SetBusy(true, "正在发送测试通知…");
        var subject = $"【测试】{Environment.MachineName} 的通道测试";
        var body = $"3丫丫开机通知系统 · 通道测试\n计算机名：{Environment.MachineName}\n测试时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n收到这条消息说明通道已打通。真正的验证方式是：关机再开机，手机应收到一条开机通知。";
        // The send runs off the UI thread so the window stays responsive. The worker returns null
        // on success or the exception message on failure, and the await resumes on the UI thread,
        // where controls can be updated.
        var error = await Task.Run(() =>
        {
            try
            {
                ImSender.Send(config, subject, body);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        });

        // No message is passed, so the status set next replaces the sending text.
        SetBusy(false);
        if (error is null)
        {
            SetStatus("已发送，请在手机上确认收到。", Theme.Green);
            // 测试成功后再点完成最稳妥——用户亲眼看到通知。
            _btnFinish.Variant = ButtonVariant.Primary;
            // Invalidate forces a repaint so the promoted variant shows at once.
            _btnFinish.Invalidate();
            return;
        }

        // The raw exception message is shown in red, and the Finish button keeps its current
        // variant.
        SetStatus(error, Theme.Red);
    }

    private void OnFinish()
    {
        // Finishing needs only non-empty input; a successful test is not required.
        var webhook = _input.Value.Trim();
        if (webhook.Length == 0)
        {
            SetStatus("请先粘贴推送地址或 token，再点完成。", Theme.Amber);
            _input.FocusInput();
            return;
        }

        Completed = true;
        SelectedChannel = Current;
        Webhook = webhook;
        Secret = _secret.Visible ? _secret.Value.Trim() : string.Empty;
        // OK tells the caller of ShowDialog that the four properties are filled.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // The channel list is disabled too, so ApplyChannel cannot wipe the inputs during a send.
        // The Skip button stays enabled.
        _btnTest.Enabled = !busy;
        _btnFinish.Enabled = !busy;
        _input.Enabled = !busy;
        _secret.Enabled = !busy;
        _channels.Enabled = !busy;
        UseWaitCursor = busy;
        // Without a message, the current status text is left as it is.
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

    internal void RenderPreview(string png)
    {
        // This captures the window the same way as the history window: a full repaint, pending
        // messages drained, then the whole form including its frame saved as PNG.
        Invalidate(true);
        Update();
        Application.DoEvents();
        using var bitmap = new Bitmap(Width, Height);
        this.RenderToBitmap(bitmap, new Rectangle(Point.Empty, new Size(Width, Height)));
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }
}
