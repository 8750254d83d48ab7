/*
 * Gates the app behind a paid licence. The constructor reads the stored credential once and works
 * out from it whether a trial may be offered and which plan and end date to show. It then builds
 * the header, machine-code card, two swappable pages and footer. When the form is shown it reports
 * the start-up check or the renewal hint and, unless suppressed, queues an order whose QR code the
 * buy page displays while a 3-second timer polls it. Every network action goes through LicenseGate
 * with the shared cancellation token and is guarded by _busy; Finish or a valid re-check sets
 * DialogResult.OK and closes, and closing stops the timer and cancels the token.
 */
using License.Sdk.License;
using PowerLogViewer.UI;

namespace PowerLogViewer.Licensing;

/// <summary>
/// The paid-licensing gate form. It shows the machine code and offers a trial, WeChat Pay
/// or card-key activation, and a re-check of the stored licence.
/// </summary>
/// <remarks>
/// Two purchase paths share the same form:
/// <list type="bullet">
/// <item><description><b>WeChat Pay</b> (primary): the server returns the order's payment URL, shown
/// as a QR code; the form polls the order status until <c>Paid</c> and then restores the licence.</description></item>
/// <item><description><b>Card key</b> (backup for offline / cash purchases): the buyer types the
/// key and the credential comes straight back from the activate response.</description></item>
/// <item><description><b>Re-check</b> re-runs the licence check so a renewed licence
/// unlocks the app.</description></item>
/// </list>
/// </remarks>
sealed class ActivationForm : Form
{
    /// <summary>~5 minutes of polling; after that the buyer is told to tap "I have paid".</summary>
    private const int MaxPolls = 100;
    private readonly LicenseGate _gate;
    /// <summary>
    /// Only read in OnShown, where its description becomes the first status line; when null a
    /// generic expired message is shown instead.
    /// </summary>
    private readonly LicenseCheckResult? _initialCheck;
    /// <summary>Non-null when the form is there to renew rather than to buy for the first time.</summary>
    private readonly string? _renewalHint;
    /// <summary>
    /// True when this machine already has an activation on record, in which case the form is a
    /// renewal screen and must never hand out a trial.
    /// </summary>
    private readonly bool _hasCredential;
    /// <summary>
    /// Snapshot of the trial state taken in the constructor; it only drives the trial button's
    /// caption and is not refreshed while the form is open.
    /// </summary>
    private readonly TrialStatus? _trial;
    /// <summary>
    /// Cancelled in OnFormClosing; every gate call from this form receives its token, and most
    /// handlers filter OperationCanceledException out of their error catch blocks and end quietly
    /// on it, so cancellation is not written to the status line as an error.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and the handlers can update controls
    /// directly without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new();

    /// <summary>State of the pending payment order, when one has been created.</summary>
    private sealed record PendingOrder(string OrderNo, string CodeUrl, int TotalFeeFen);

    private readonly System.Windows.Forms.Label _lblTitle = new();
    private readonly System.Windows.Forms.Label _lblSubtitle = new();
    private readonly System.Windows.Forms.Label _lblMachine = new();
    private readonly System.Windows.Forms.Label _lblFingerprint = new();
    /// <summary>
    /// Index 0 selects the buy page and index 1 the card page; ApplyMode maps the selection onto
    /// the two panels.
    /// </summary>
    private readonly UI.Controls.SegmentedControl _modeSwitch = new();
    private readonly System.Windows.Forms.Panel _pageBuy = new();

    private readonly System.Windows.Forms.Label _lblBuyHint = new();
    /// <summary>
    /// Holds both the QR picture and the placeholder text; ShowQr hides the placeholder once an
    /// image exists.
    /// </summary>
    private readonly UI.Controls.RoundedPanel _qrHost = new();
    private readonly System.Windows.Forms.PictureBox _qrImage = new();
    private readonly System.Windows.Forms.Label _qrPlaceholder = new();
    private readonly System.Windows.Forms.Label _lblPlan = new();
    private readonly System.Windows.Forms.Label _lblPrice = new();
    private readonly System.Windows.Forms.Label _lblExpire = new();
    private readonly UI.Controls.RoundedButton _btnBuy = new();
    private readonly UI.Controls.RoundedButton _btnPaid = new();
    private readonly System.Windows.Forms.Panel _pageCard = new();
    private readonly System.Windows.Forms.Label _lblCardHint = new();
    private readonly UI.Controls.TextField _cardInput = new();
    private readonly UI.Controls.RoundedButton _btnActivate = new();
    private readonly System.Windows.Forms.Label _lblCardTip = new();
    private readonly System.Windows.Forms.Label _lblStatus = new();
    private readonly UI.Controls.RoundedButton _btnTrial = new();
    private readonly UI.Controls.RoundedButton _btnRecheck = new();
    private readonly UI.Controls.RoundedButton _btnExit = new();

    /// <summary>
    /// Set only once a created order has a non-empty payment URL; cleared when polling sees the
    /// order closed or refunded, which lets the buy button create a fresh order instead of
    /// reshowing the old one.
    /// </summary>
    private PendingOrder? _order;
    /// <summary>
    /// Re-entrancy guard for OnPollTick: a tick that arrives while the previous query is still
    /// awaiting is skipped rather than queued.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Counts only unpaid replies and is reset to zero each time a new order starts the timer;
    /// failed queries do not add to it.
    /// </summary>
    private int _pollCount;
    /// <summary>
    /// Set by SetBusy and checked at the top of every click handler, so a second click during an
    /// await is ignored; the poll timer does not check it.
    /// </summary>
    private bool _busy;
    /// <summary>Plan and end date of the stored credential, shown on the purchase page.</summary>
    private string? _licenseType;
    /// <summary>
    /// Kept as loaded; ShowPlanAndExpire converts a UTC value to local time before comparing or
    /// printing it.
    /// </summary>
    private DateTime? _licenseExpire;

    /// <remarks>Test hook: when set, the form does not start an order on its own.</remarks>
    internal static bool SuppressAutoOrder { get; set; }

    /// <remarks>Diagnostics only: always shows the trial button.</remarks>
    internal static bool ForceTrialEntryForDiagnostics { get; set; }

    /// <param name="gate">The shared licence gate.</param>
    /// <param name="initialCheck">
    /// The check already run at start-up to decide whether this form should appear; its result
    /// is shown at once as the status.
    /// </param>
    /// <param name="renewalHint">
    /// Non-null when the form should open as the renewal screen; the text is shown as the status.
    /// </param>
    public ActivationForm(LicenseGate gate, LicenseCheckResult? initialCheck, string? renewalHint = null)
    {
        _gate = gate;
        _initialCheck = initialCheck;
        _renewalHint = renewalHint;
        // The credential is read once; _hasCredential, plan, end date and trial state below all
        // come from this single read and are not refreshed while the form stays open.
        var cred = LicenseGate.LoadCredential();
        _hasCredential = cred is not null;
        _licenseType = cred?.LicenseType;
        _licenseExpire = cred?.ExpireTime;
        _trial = TrialState.Evaluate(cred, DateTime.Now);
        Text = "软件授权";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // The fixed client size matches the absolute positions used in BuildUi: 612-pixel-wide
        // panels at x = 24 leave 24 pixels on each side, since 24 + 612 + 24 = 660.
        ClientSize = new Size(660, 688);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = UI.AppIcon.Value;
        DoubleBuffered = true;

        // BuildUi reads _renewalHint, _hasCredential and _trial for its texts and for the trial
        // button, so it has to run after those fields are set.
        BuildUi();

        // 3000 ms per tick times MaxPolls of 100 gives the 300-second polling window.
        _pollTimer.Interval = 3000;
        _pollTimer.Tick += OnPollTick;
        // Order creation waits for Shown so the window is on screen before the first network call
        // starts.
        Shown += OnShown;
        FormClosing += OnFormClosing;
    }

    private void BuildUi()
    {
        var header = new System.Windows.Forms.Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Theme.Canvas,
        };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);

        _lblTitle.Text = "3丫丫开机通知系统";
        _lblTitle.Font = Theme.Title;
        _lblTitle.ForeColor = Theme.TextPrimary;
        _lblTitle.AutoSize = true;
        _lblTitle.Location = new Point(24, 18);

        // Three texts in priority order: the renewal text wins over everything, then the trial
        // offer, then the plain buy-or-activate text.
        _lblSubtitle.Text = _renewalHint is not null
            ? "续费后订阅有效期自动顺延，支付完成后即可继续使用。"
            : CanOfferTrial
                ? "本软件需购买授权后使用，也可先免费试用 14 天，满意后再购买。"
                : "本软件需购买授权后使用，请选择以下任一方式完成激活。";
        _lblSubtitle.Font = Theme.Small;
        _lblSubtitle.ForeColor = Theme.TextSecondary;
        _lblSubtitle.AutoSize = true;
        _lblSubtitle.Location = new Point(26, 50);

        _btnTrial.Text = DescribeTrialAction();
        _btnTrial.Variant = UI.Controls.ButtonVariant.Primary;
        _btnTrial.Size = new Size(176, 40);
        _btnTrial.SurroundColor = Theme.Canvas;
        _btnTrial.Location = new Point(460, 20);
        // Hidden rather than disabled when no trial may be offered, so a renewal screen or a
        // machine with a stored credential never shows it.
        _btnTrial.Visible = CanOfferTrial;
        _btnTrial.Click += OnStartTrial;

        header.Controls.Add(_lblTitle);
        header.Controls.Add(_lblSubtitle);
        header.Controls.Add(_btnTrial);

        // Machine code card.
        var machineCard = new UI.Controls.RoundedPanel
        {
            Location = new Point(24, 94),
            Size = new Size(612, 86),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.Border,
            CornerRadius = 10,
        };
        var machineCaption = new System.Windows.Forms.Label
        {
            Text = "本机机器码",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextTertiary,
            AutoSize = true,
            Location = new Point(16, 12),
        };
        // The machine code uses a monospaced font so each character is easy to read out; the
        // fingerprint line beneath it is filled in only in OnShown.
        _lblMachine.Text = _gate.MachineCode;
        _lblMachine.Font = MonoCode;
        _lblMachine.ForeColor = Theme.Accent;
        _lblMachine.AutoSize = true;
        _lblMachine.Location = new Point(16, 32);
        _lblFingerprint.Font = Theme.Small;
        _lblFingerprint.ForeColor = Theme.TextTertiary;
        _lblFingerprint.AutoSize = true;
        _lblFingerprint.Location = new Point(16, 60);
        machineCard.Controls.Add(machineCaption);
        machineCard.Controls.Add(_lblMachine);
        machineCard.Controls.Add(_lblFingerprint);

        _modeSwitch.SetItems(["扫码购买", "卡密激活"]);
        _modeSwitch.SurroundColor = Theme.Canvas;
        _modeSwitch.Location = new Point(24, 196);
        _modeSwitch.SelectedIndexChanged += (_, _) => ApplyMode();

        // The two pages occupy the same area; only one is visible at a time.
        var pageHost = new System.Windows.Forms.Panel
        {
            Location = new Point(24, 240),
            Size = new Size(612, 368),
            BackColor = Theme.Canvas,
        };
        // Both pages are fully built before being added to the shared host, where they overlap;
        // only their Visible flags decide which one shows.
        BuildBuyPage();
        BuildCardPage();
        pageHost.Controls.Add(_pageBuy);
        pageHost.Controls.Add(_pageCard);

        var footer = new System.Windows.Forms.Panel
        {
            Dock = DockStyle.Bottom,
            Height = 76,
            BackColor = Theme.Canvas,
        };
        // Draws a one-pixel line along the top of the footer by passing the border helper a
        // rectangle one pixel high.
        footer.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, new Rectangle(0, 0, footer.Width, 1));

        _lblStatus.Font = Theme.Small;
        _lblStatus.ForeColor = Theme.TextSecondary;
        // AutoSize is off with a fixed 380 × 52 box so long messages wrap onto several lines; the
        // box ends at x = 404, short of the buttons at x = 420.
        _lblStatus.AutoSize = false;
        _lblStatus.Location = new Point(24, 14);
        _lblStatus.Size = new Size(380, 52);

        _btnRecheck.Text = "重新校验";
        _btnRecheck.Variant = UI.Controls.ButtonVariant.Secondary;
        _btnRecheck.Size = new Size(112, 34);
        _btnRecheck.SurroundColor = Theme.Canvas;
        _btnRecheck.Location = new Point(420, 22);
        _btnRecheck.Click += OnRecheck;

        _btnExit.Text = "退出";
        _btnExit.Variant = UI.Controls.ButtonVariant.Ghost;
        _btnExit.Size = new Size(92, 34);
        _btnExit.SurroundColor = Theme.Canvas;
        _btnExit.Location = new Point(544, 22);
        // Together with CancelButton below, both the button and the Esc key close the form with
        // DialogResult.Cancel.
        _btnExit.DialogResult = DialogResult.Cancel;
        _btnExit.Click += (_, _) => Close();

        footer.Controls.Add(_lblStatus);
        footer.Controls.Add(_btnRecheck);
        footer.Controls.Add(_btnExit);

        // Header and footer dock to the top and bottom edges; the machine card, switch and page
        // host are placed absolutely between them, with the host ending at y = 608, above the
        // footer's top at 688 − 76 = 612.
        Controls.Add(pageHost);
        Controls.Add(footer);
        Controls.Add(header);
        Controls.Add(machineCard);
        Controls.Add(_modeSwitch);
        CancelButton = _btnExit;
    }

    /// <summary>
    /// Shared static font for the machine code, created once for all instances of the form.
    /// </summary>
    private static readonly Font MonoCode = new("Consolas", 11f);

    /// <summary>Page 1 — WeChat Pay purchase flow.</summary>
    private void BuildBuyPage()
    {
        _pageBuy.Dock = DockStyle.Fill;
        _pageBuy.BackColor = Theme.Canvas;

        // The renewal text says the end date is extended after payment; otherwise the text
        // promises automatic activation after payment.
        _lblBuyHint.Text = _renewalHint is null
            ? "使用微信扫一扫下方二维码，支付成功后自动激活。"
            : "正在为你生成续费二维码，使用微信扫一扫完成支付，支付成功后有效期自动顺延。";
        _lblBuyHint.Font = Theme.Small;
        _lblBuyHint.ForeColor = Theme.TextSecondary;
        _lblBuyHint.TextAlign = ContentAlignment.MiddleCenter;
        _lblBuyHint.AutoSize = false;
        _lblBuyHint.Location = new Point(0, 0); _lblBuyHint.Size = new Size(612, 20);

        // Centred horizontally: (612 − 216) / 2 = 198.
        _qrHost.Location = new Point(198, 26);
        _qrHost.Size = new Size(216, 216);
        _qrHost.SurroundColor = Theme.Canvas;
        _qrHost.FillColor = Color.White;
        _qrHost.BorderColor = Theme.BorderStrong;
        _qrHost.CornerRadius = 10;

        // A 10-pixel inset inside the 216-pixel host leaves a 196-pixel image, the same size
        // ShowQr asks QrRenderer for.
        _qrImage.Location = new Point(10, 10); _qrImage.Size = new Size(196, 196);
        _qrImage.BackColor = Color.White;
        _qrImage.SizeMode = PictureBoxSizeMode.Zoom;
        // Hidden until ShowQr assigns an image; the placeholder text shows in its place until
        // then.
        _qrImage.Visible = false;

        _qrPlaceholder.Text = "二维码显示区";
        _qrPlaceholder.Font = Theme.Small;
        _qrPlaceholder.ForeColor = Color.FromArgb(0x99, 0x99, 0x99);
        _qrPlaceholder.BackColor = Color.White;
        _qrPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
        _qrPlaceholder.AutoSize = false;
        // y = 96 puts the 24-pixel line at the vertical middle of the 216-pixel host, since (216 −
        // 24) / 2 = 96.
        _qrPlaceholder.Location = new Point(0, 96); _qrPlaceholder.Size = new Size(216, 24);

        _qrHost.Controls.Add(_qrImage);
        _qrHost.Controls.Add(_qrPlaceholder);

        // The first plan text comes from the credential's type read in the constructor;
        // ShowPlanAndExpire refreshes it later.
        _lblPlan.Text = DescribePlan();
        _lblPlan.Font = Theme.BodyBold;
        _lblPlan.ForeColor = Theme.TextPrimary;
        _lblPlan.TextAlign = ContentAlignment.MiddleCenter;
        _lblPlan.AutoSize = false;
        _lblPlan.Location = new Point(0, 248); _lblPlan.Size = new Size(612, 20);

        // No amount is known before an order exists; ShowQr replaces this with the text including
        // the price.
        _lblPrice.Text = "微信扫码支付";
        _lblPrice.Font = Theme.BodyBold;
        _lblPrice.ForeColor = Theme.Accent;
        _lblPrice.TextAlign = ContentAlignment.MiddleCenter;
        _lblPrice.AutoSize = false;
        _lblPrice.Location = new Point(0, 270); _lblPrice.Size = new Size(612, 22);

        _lblExpire.Font = Theme.Small;
        _lblExpire.ForeColor = Theme.TextSecondary;
        _lblExpire.TextAlign = ContentAlignment.MiddleCenter;
        _lblExpire.AutoSize = false;
        _lblExpire.Location = new Point(0, 294); _lblExpire.Size = new Size(612, 20);

        _btnBuy.Text = "生成支付二维码";
        _btnBuy.Variant = UI.Controls.ButtonVariant.Primary;
        _btnBuy.Size = new Size(140, 34);
        _btnBuy.SurroundColor = Theme.Canvas;
        // Two 140-pixel buttons with a 12-pixel gap, 160 + 140 + 12 = 312 and 312 + 140 = 452,
        // leave 160 pixels on each side of the 612-pixel page.
        _btnBuy.Location = new Point(160, 320);
        _btnBuy.Click += OnGenerateOrder;

        _btnPaid.Text = "我已支付，立即校验";
        _btnPaid.Variant = UI.Controls.ButtonVariant.Secondary;
        _btnPaid.Size = new Size(140, 34);
        _btnPaid.SurroundColor = Theme.Canvas;
        _btnPaid.Location = new Point(312, 320);
        _btnPaid.Click += OnPaidClicked;

        _pageBuy.Controls.Add(_lblBuyHint);
        _pageBuy.Controls.Add(_qrHost);
        _pageBuy.Controls.Add(_lblPlan);
        _pageBuy.Controls.Add(_lblPrice);
        _pageBuy.Controls.Add(_lblExpire);
        _pageBuy.Controls.Add(_btnBuy);
        _pageBuy.Controls.Add(_btnPaid);

        // The expire row starts hidden, with the buttons raised to y = 296, until a QR is shown.
        ApplyExpireRow(false);
    }

    /// <summary>Page 2 — card key entry (offline / cash purchase backup).</summary>
    private void BuildCardPage()
    {
        _pageCard.Dock = DockStyle.Fill;
        _pageCard.BackColor = Theme.Canvas;
        // Hidden at first; ApplyMode treats any selected index of 0 or below as the buy page.
        _pageCard.Visible = false;

        _lblCardHint.Text = "请输入客服提供的卡密，区分大小写。";
        _lblCardHint.Font = Theme.Small;
        _lblCardHint.ForeColor = Theme.TextSecondary;
        _lblCardHint.TextAlign = ContentAlignment.MiddleCenter;
        _lblCardHint.AutoSize = false;
        _lblCardHint.Location = new Point(0, 0); _lblCardHint.Size = new Size(612, 20);

        // (612 − 320) / 2 = 146 centres the field.
        _cardInput.Location = new Point(146, 40);
        _cardInput.Size = new Size(320, 34);
        _cardInput.SurroundColor = Theme.Canvas;
        _cardInput.Placeholder = "XXXX-XXXX-XXXX-XXXX";
        _cardInput.UseMonospaceFont = true;
        // Submitting the field and clicking the button share one handler, so the empty-key and
        // busy checks apply to both.
        _cardInput.Submitted += OnActivateCard;

        _btnActivate.Text = "激活";
        _btnActivate.Variant = UI.Controls.ButtonVariant.Primary;
        _btnActivate.Size = new Size(112, 34);
        _btnActivate.SurroundColor = Theme.Canvas;
        // (612 − 112) / 2 = 250 centres the button.
        _btnActivate.Location = new Point(250, 90);
        _btnActivate.Click += OnActivateCard;

        _lblCardTip.Text = "卡密由客服或经销商发放。\r\n若尚未购买，请切换到「扫码购买」自助下单。";
        _lblCardTip.Font = Theme.Small;
        _lblCardTip.ForeColor = Theme.TextTertiary;
        _lblCardTip.TextAlign = ContentAlignment.TopCenter;
        _lblCardTip.AutoSize = false;
        _lblCardTip.Location = new Point(0, 150); _lblCardTip.Size = new Size(612, 48);

        _pageCard.Controls.Add(_lblCardHint);
        _pageCard.Controls.Add(_cardInput);
        _pageCard.Controls.Add(_btnActivate);
        _pageCard.Controls.Add(_lblCardTip);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        // Needs a window handle, which exists by the time Shown fires, so the dark title bar is
        // applied here rather than in the constructor.
        Theme.SetImmersiveDarkMode(Handle, true);
        _lblFingerprint.Text = "硬件信息：" + _gate.FingerprintSummary;

        // With insufficient hardware information no order is created automatically, though the
        // buttons stay enabled.
        if (!_gate.FingerprintAcceptable)
        {
            SetStatus("本机硬件信息采集不足，可能无法完成绑定。请联系客服并提供上方机器码。", Theme.Red);
        }
        else
        {
            if (_renewalHint is not null)
            {
                SetStatus(_renewalHint, Theme.Amber);
                // BeginInvoke posts the order creation to the message queue, so Shown returns and
                // the form paints before the request starts; SuppressAutoOrder lets tests stop it.
                if (!SuppressAutoOrder) BeginInvoke(StartRenewalOrder);
            }
            else
            {
                SetStatus(_initialCheck is not null
                    ? LicenseGate.Describe(_initialCheck)
                    : "授权已失效，请重新激活。", Theme.Amber);
                if (!SuppressAutoOrder) BeginInvoke(StartPurchaseOrder);
            }
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // The timer stops first so no tick starts a new query; then the token given to every gate
        // call from this form is cancelled.
        _pollTimer.Stop();
        _cts.Cancel();
    }

    /// <summary>Switches between the two purchase/activation panes.</summary>
    private void ApplyMode()
    {
        // Index −1, nothing selected, also counts as the buy page.
        var buy = _modeSwitch.SelectedIndex <= 0;
        _pageBuy.Visible = buy;
        _pageCard.Visible = !buy;
        // Switching to the card page moves focus straight into the key field.
        if (!buy) _cardInput.FocusInput();
    }

    /// <summary>
    /// True on a genuine first launch — no activation stored and the trial still unused — which is
    /// the only situation where the form may offer a trial.
    /// </summary>
    private bool CanOfferTrial => ForceTrialEntryForDiagnostics
                                  || (_renewalHint is null && !_hasCredential && TrialState.CanOfferTrial);

    /// <summary>Reflects how much trial time remains once the trial has started.</summary>
    private string DescribeTrialAction()
    {
        var trial = _trial;
        // An active trial shows the days left; a missing or inactive trial state falls back to the
        // 14-day offer text.
        return trial is not null && trial.IsActive
            ? $"继续试用（剩余 {trial.DaysRemaining} 天）"
            : "先免费试用 14 天";
    }

    /// <summary>
    /// Starts the no-cost trial. On success the licence is on disk, so the whole application unlocks
    /// exactly as it would after a purchase.
    /// </summary>
    private async void OnStartTrial(object? sender, EventArgs e)
    {
        // Ignored while another action runs; SetBusy also disables this button for the duration.
        if (_busy) return;
        SetBusy(true, "正在向授权服务器申请免费试用…");
        try
        {
            // The returned ExpireTime feeds the success message shown just before closing.
            var result = await _gate.StartTrialAsync(_cts.Token);
            TrialState.Evaluate(LicenseGate.LoadCredential(), DateTime.Now);
            SetStatus("试用已开通，有效期至 " + DescribeExpire(result.ExpireTime) + "。", Theme.Green);
            // OK tells the caller that a licence now exists and the app may continue.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // This handler reports cancellation in the status line and re-enables the buttons
            // itself, because it has no finally block.
            SetStatus("已取消。", Theme.TextSecondary);
            SetBusy(false);
        }
        catch (Exception ex)
        {
            // Failure re-enables the buttons here; the success path closes the form without
            // leaving the busy state.
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
            SetBusy(false);
        }
    }

    /// <summary>Creates a payment order, or restates the existing one if its QR is still on screen.</summary>
    private async void OnGenerateOrder(object? sender, EventArgs e)
    {
        // An existing order is shown again instead of creating a second one; the buy button only
        // makes a new order after _order was cleared.
        if (_busy) return;
        if (_order is not null)
        {
            // ShowQr returns early when the same order is already displayed, so this mostly
            // restates the status.
            ShowQr(_order);
            SetStatus($"订单 {_order.OrderNo} 待支付，请使用微信扫码完成支付。", Theme.Amber);
            return;
        }
        // The renewal flag only changes the busy text inside CreateOrderAsync.
        await CreateOrderAsync(_renewalHint is not null);
    }

    /// <summary>Opens a renewal order; the plan is fixed, so nothing is waiting for the user to pick.</summary>
    private async void StartRenewalOrder() => await CreateOrderAsync(renewal: true);

    /// <summary>Opens a first-time purchase QR at once, like <see cref="StartRenewalOrder"/>.</summary>
    private async void StartPurchaseOrder() => await CreateOrderAsync(renewal: false);

    /// <summary>
    /// Creates the order and puts its QR on screen. Shared by the renewal and first-time paths,
    /// which differ only in copy — both end at the same pay-and-poll state.
    /// </summary>
    private async Task CreateOrderAsync(bool renewal)
    {
        SetBusy(true, renewal ? "正在创建续费订单…" : "正在创建订单…");
        try
        {
            // The token cancels this request if the form closes; cancellation is caught on its own
            // below and leaves the status untouched.
            var order = await _gate.CreateOrderAsync(_cts.Token);
            var pending = new PendingOrder(order.OrderNo, order.CodeUrl, order.TotalFeeFen);
            // An order without a payment URL is not stored and starts no polling, so the next
            // click tries to create another order.
            if (string.IsNullOrWhiteSpace(pending.CodeUrl))
            {
                SetStatus("订单已创建，但未返回支付二维码，请稍后重试或联系客服。", Theme.Red);
                return;
            }
            // Stored before the timer starts, because OnPollTick does nothing while _order is
            // null.
            _order = pending;
            ShowQr(pending);
            // Reset so each new order gets the full 100 polls.
            _pollCount = 0;
            _pollTimer.Start();
            SetStatus($"订单 {pending.OrderNo} 已创建，请使用微信扫码支付。", Theme.Amber);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation leaves _order and the timer as they were.
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the request ran; nothing is left to report.
        }
        finally
        {
            // Runs on every path, including the early return for a missing URL, so the buttons
            // never stay disabled after an order attempt.
            SetBusy(false);
        }
    }

    /// <summary>Renders the order's payment URL as a scannable QR code.</summary>
    private void ShowQr(PendingOrder order)
    {
        // Records compare by value, so an order with the same number, URL and fee counts as
        // already displayed and is not re-rendered.
        if (_qrImage.Image is not null && Equals(_qrImage.Tag, order)) return;
        // The old bitmap is disposed only after the new one is assigned, so the PictureBox never
        // holds a disposed image.
        var previous = _qrImage.Image;
        _qrImage.Image = QrRenderer.Render(order.CodeUrl, 196);
        _qrImage.Tag = order;
        previous?.Dispose();
        _qrImage.Visible = true;
        _qrPlaceholder.Visible = false;
        // The fee is in fen: 365 / 100.0 formatted with F2 gives ¥3.65.
        _lblPrice.Text = $"微信扫码支付 ¥{order.TotalFeeFen / 100.0:F2}";
        _btnBuy.Text = "重新生成二维码";
        ShowPlanAndExpire();
    }

    /// <summary>"Permanent" licences have no end date; anything else is treated as a subscription.</summary>
    private bool IsPermanent => string.Equals(_licenseType, "Permanent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything other than Permanent, including a null type, is described as a one-year
    /// subscription.
    /// </summary>
    private string DescribePlan() => IsPermanent
        ? "永久授权（无到期时间）"
        : "订阅授权（有效期 1 年）";

    /// <summary>
    /// Tells a renewing buyer what their money buys: today's end date and the pushed-out end date.
    /// Without a date it only states that the licence takes effect after payment.
    /// </summary>
    private void ShowPlanAndExpire()
    {
        _lblPlan.Text = DescribePlan();
        if (IsPermanent)
        {
            ApplyExpireRow(false);
            return;
        }
        // No stored end date, as on a first purchase, leaves only the note that the licence takes
        // effect after payment.
        if (_licenseExpire is not { } expiry)
        {
            _lblExpire.ForeColor = Theme.TextSecondary;
            _lblExpire.Text = "支付后生效";
            ApplyExpireRow(true);
            return;
        }
        // Server dates are UTC; comparing them with DateTime.Now directly misfires for any user
        // east of Greenwich, who would see a perfectly valid licence labelled expired.
        var current = expiry.Kind == DateTimeKind.Utc ? expiry.ToLocalTime() : expiry;
        // The renewed date is always the stored end date plus one year, even when that end date
        // has already passed.
        var after = current.AddYears(1);
        // An end date equal to the current time already counts as expired and switches the row to
        // amber.
        var expired = current <= DateTime.Now;
        _lblExpire.ForeColor = expired ? Theme.Amber : Theme.TextSecondary;
        _lblExpire.Text = expired
            ? $"当前到期 {current:yyyy-MM-dd}（已过期）　续费后 {after:yyyy-MM-dd}"
            : $"当前到期 {current:yyyy-MM-dd}　→　续费后 {after:yyyy-MM-dd}";
        ApplyExpireRow(true);
    }

    /// <summary>Shows or hides the expire line and lifts the buttons when it is absent.</summary>
    private void ApplyExpireRow(bool show)
    {
        _lblExpire.Visible = show;
        // Without the expire row the buttons move up 24 pixels, from 320 to 296, to close the gap
        // it leaves.
        var buttonTop = show ? 320 : 296;
        _btnBuy.Top = buttonTop;
        _btnPaid.Top = buttonTop;
    }

    /// <summary>Polls order status; on <c>Paid</c> it restores the licence automatically.</summary>
    private async void OnPollTick(object? sender, EventArgs e)
    {
        // A tick while a query is in flight, or after the order was cleared, does nothing.
        if (_polling || _order is null) return;
        _polling = true;
        try
        {
            var status = await _gate.QueryOrderAsync(_order.OrderNo, _cts.Token);
            // Statuses are compared exactly and case-sensitively; any value other than Paid,
            // Closed or Refunded counts as still waiting.
            if (status.Status == "Paid")
            {
                // The timer stops before recovery, so no further ticks query an order that is
                // already paid.
                _pollTimer.Stop();
                await CompleteAfterPaymentAsync();
                return;
            }
            if (status.Status is "Closed" or "Refunded")
            {
                _pollTimer.Stop();
                SetStatus($"订单状态为 {status.Status}，请重新生成订单。", Theme.Red);
                // Clearing the order lets the buy button create a fresh one instead of reshowing
                // the closed QR.
                _order = null;
                return;
            }
            // Not paid yet; keep waiting.
            _pollCount++;
            // At 3 s per tick the 100th unpaid reply comes about 300 s after the order; the timer
            // then stops while the QR and _order stay in place.
            if (_pollCount >= MaxPolls)
            {
                _pollTimer.Stop();
                SetStatus("等待支付超时。完成支付后请点击「重新校验」取回授权。", Theme.Amber);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed query leaves the timer running and does not count toward MaxPolls, so
            // polling carries on with the next tick.
            SetStatus("查询订单状态失败：" + LicenseGate.Describe(ex), Theme.Amber);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the request ran; nothing is left to report.
        }
        finally
        {
            // Released in finally so an exception cannot block later ticks.
            _polling = false;
        }
    }

    /// <summary>Buyer says payment is done; checks recover once even before the poll notices.</summary>
    private async void OnPaidClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "正在取回授权…");
        try
        {
            // A null result means no paid and issued licence is found yet; the timer keeps running
            // in that case.
            var result = await _gate.RecoverAsync(_cts.Token);
            if (result is null)
            {
                SetStatus("尚未查到已支付并发放的授权，请确认支付完成后再试。", Theme.Amber);
                return;
            }
            // Polling stops only once a licence is actually in hand.
            _pollTimer.Stop();
            Finish(result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the request ran; nothing is left to report.
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Restores the licence once payment is confirmed.</summary>
    private async Task CompleteAfterPaymentAsync()
    {
        // Runs from the timer rather than a click, so it neither checks _busy nor calls SetBusy.
        SetStatus("支付成功，正在取回授权…", Theme.Green);
        try
        {
            var result = await _gate.RecoverAsync(_cts.Token);
            if (result is null)
            {
                // Paid but not yet issued: the timer is already stopped here, so the buyer
                // finishes with re-check or the I-have-paid button.
                SetStatus("支付已完成，授权正在发放中。请稍候点击「重新校验」。", Theme.Amber);
                return;
            }
            Finish(result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
    }

    /// <summary>Activates with a card key, for offline activation or paper-card / cash purchases.</summary>
    private async void OnActivateCard(object? sender, EventArgs e)
    {
        if (_busy) return;
        // Only surrounding whitespace is trimmed; case is kept because the hint states keys are
        // case-sensitive.
        var key = _cardInput.Value.Trim();
        if (key.Length == 0)
        {
            SetStatus("请输入卡密后再激活。", Theme.Amber);
            _cardInput.FocusInput();
            return;
        }

        SetBusy(true, "正在激活…");
        try
        {
            // The activate response already carries the credential, so Finish runs directly with
            // no polling.
            Finish(await _gate.ActivateWithCardAsync(key, _cts.Token));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the request ran; nothing is left to report.
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Re-runs the licence check, e.g. after a renewal; a valid licence closes the form.</summary>
    private async void OnRecheck(object? sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "正在校验授权…");
        try
        {
            // A valid result stops polling and closes with OK; an invalid one keeps the form open
            // with the reason in amber.
            var result = await _gate.CheckAsync(_cts.Token);
            if (result.Valid)
            {
                _pollTimer.Stop();
                SetStatus(LicenseGate.Describe(result), Theme.Green);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            SetStatus(LicenseGate.Describe(result), Theme.Amber);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus(LicenseGate.Describe(ex), Theme.Red);
        }
        catch (OperationCanceledException)
        {
            // The form was closed while the request ran; nothing is left to report.
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Test hook. Drives the form through the states it reaches from a running API — live QR,
    /// no plan or end date, expired renewal date, permanent key, card entry — and saves each as a PNG.
    /// </summary>
    internal void RenderPreview(string buyPng)
    {
        // The other snapshots are saved beside buyPng with suffixes on its stem, e.g.
        // shots/buy.png also produces shots/buy-first.png and shots/buy-card.png.
        var dir = Path.GetDirectoryName(buyPng) ?? ".";
        var stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(buyPng));

        // This sample order is only rendered on screen; no request is sent to the server.
        var order = new PendingOrder(
            "20260925133012345678",
            "weixin://wxpay/bizpayurl?pr=Ab3dEf9hIj2lMn5oPq8rSt1uVw4xYz",
            TotalFeeFen: 365);

        // Buy page with a live QR and a subscription that is still running.
        _licenseType = "Subscription";
        _licenseExpire = DateTime.Now.AddDays(37);
        _order = order;
        ShowQr(order);
        SetStatus($"订单 {order.OrderNo} 已创建，请使用微信扫码支付。", Theme.Amber);
        SaveSnapshot(buyPng);

        // No licence type and no end date: the row says the licence takes effect after payment.
        _licenseType = null;
        _licenseExpire = null;
        ShowPlanAndExpire();
        SaveSnapshot(stem + "-first.png");

        // A subscription whose end date has passed switches to the expired copy.
        _licenseType = "Subscription";
        // Nine days in the past makes the expire row use the amber expired text.
        _licenseExpire = DateTime.Now.AddDays(-9);
        ShowPlanAndExpire();
        SaveSnapshot(stem + "-expired.png");

        // Permanent licences ignore the end date, so the expire row is hidden.
        _licenseType = "Permanent";
        ShowPlanAndExpire();
        SaveSnapshot(stem + "-plain.png");

        _modeSwitch.SelectedIndex = 1;
        // Lets pending messages run so the page change has painted before the card-page capture.
        System.Windows.Forms.Application.DoEvents();
        SaveSnapshot(stem + "-card.png");
    }

    /// <summary>Diagnostics-only capture of the purchase entry.</summary>
    internal void RenderTrialEntryPreview(string png)
    {
        var order = new PendingOrder(
            "20260925133012345678",
            "weixin://wxpay/bizpayurl?pr=Ab3dEf9hIj2lMn5oPq8rSt1uVw4xYz",
            TotalFeeFen: 365);
        // Same state as the first snapshot in RenderPreview: a live QR and a subscription with 37
        // days left.
        _licenseType = "Subscription";
        _licenseExpire = DateTime.Now.AddDays(37);
        _order = order;
        ShowQr(order);
        SetStatus($"订单 {order.OrderNo} 已创建，请使用微信扫码支付。", Theme.Amber);
        SaveSnapshot(png);
    }

    /// <summary>Renders the whole form into a bitmap without needing it in the foreground.</summary>
    private void SaveSnapshot(string png)
    {
        // Invalidate, Update and DoEvents flush pending paints so the capture shows the latest
        // text and layout.
        Invalidate(true);
        Update();
        System.Windows.Forms.Application.DoEvents();
        // The bitmap uses the form's outer Width and Height, so the whole window is captured, not
        // only the client area.
        using var bmp = new Bitmap(Width, Height);
        this.RenderToBitmap(bmp, new Rectangle(Point.Empty, new Size(Width, Height)));
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>On success the licence file is already on disk, so the app unlocks by just closing.</summary>
    private void Finish(ActivateResult result)
    {
        // The success text is set just before the form closes with OK.
        SetStatus("激活成功，有效期至 " + DescribeExpire(result.ExpireTime) + "。", Theme.Green);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Renders an expire time for the success message. A far-future value becomes "永久".</summary>
    private static string DescribeExpire(DateTime expireTime)
    {
        // UTC values are converted to local time first; a year of 9000 or later is shown as
        // permanent instead of a date.
        var local = expireTime.Kind == DateTimeKind.Utc ? expireTime.ToLocalTime() : expireTime;
        return local.Year >= 9000 ? "永久" : local.ToString("yyyy-MM-dd");
    }

    private void SetBusy(bool busy, string? message = null)
    {
        // The exit button is never disabled here, so the form can be closed mid-request, which
        // cancels the token in OnFormClosing.
        _busy = busy;
        _btnBuy.Enabled = !busy;
        _btnPaid.Enabled = !busy;
        _btnActivate.Enabled = !busy;
        _btnRecheck.Enabled = !busy;
        _btnTrial.Enabled = !busy;
        _cardInput.Enabled = !busy;
        UseWaitCursor = busy;
        // A null message keeps the current status, so an error written in a catch block survives
        // the call from finally.
        if (message is not null) SetStatus(message, Theme.TextSecondary);
    }

    private void SetStatus(string message, Color color)
    {
        // Text and colour are always set together: red for errors, amber for waiting or warnings,
        // green for success.
        _lblStatus.Text = message;
        _lblStatus.ForeColor = color;
    }
}
