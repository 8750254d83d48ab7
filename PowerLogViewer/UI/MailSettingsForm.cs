/*
 * A modal dialog that edits copies of the mail, IM and notification-policy settings and hands back
 * new objects only when Save passes validation. The constructor clones the caller's settings into
 * drafts. BuildUi lays out four tab cards plus a start-up card shown on every tab, then
 * LoadAllIntoControls copies the drafts into the controls. The IM tab edits one channel at a time,
 * and FlushChannelEditor writes the editor panel back into _imDraft before any tab switch, channel
 * switch, collect or import. CollectMail, CollectIm and CollectPolicy build fresh objects from the
 * controls for save, export and test sending, while import overwrites the drafts in place and
 * reloads everything.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PowerLogViewer.Models;
using PowerLogViewer.Services;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// Callers read Result, ImResult, NotifyResult and the two start-up flags after ShowDialog returns
/// OK. Cancel, Esc or closing the window leaves the three result objects null.
/// </summary>
internal sealed class MailSettingsForm : Form
{
    private const int FormWidth = 664;      // 窗体客户区宽度
    private const int PagePadding = 24;     // 页面左右边距
    private const int FooterHeight = 64;    // 底部按钮栏高度
    private const int RowGap = 40;          // 行距
    private const int FirstRowY = 18;       // 首行顶部位置
    private const int LabelX = 20;          // 左侧标签/复选框水平位置
    private const int FieldX = 140;         // 输入控件水平位置
    private const int FieldWidth = 456;     // 输入控件宽度
    private const int ImEditorX = LabelX + 176 + 20;   // IM 编辑区左边界
    /// <summary>
    /// Worked value: ImEditorX is 20 + 176 + 20 = 216 and the width is 664 − 48 − 216 − 20 = 380.
    /// The editor therefore ends at x 596, the same right edge as FieldX + FieldWidth (140 + 456)
    /// on the mail card.
    /// </summary>
    private const int ImEditorWidth = FormWidth - 2 * PagePadding - ImEditorX - LabelX;

    /// <summary>
    /// A position in this array equals the item index in _cboSecurity: 0 SslOnConnect, 1 StartTls,
    /// 2 None. The combo texts added in AddPortRow must keep this order, or load and collect will
    /// map to the wrong mode.
    /// </summary>
    private static readonly SmtpSecurity[] SecurityOrder =
        [SmtpSecurity.SslOnConnect, SmtpSecurity.StartTls, SmtpSecurity.None];
    /// <summary>
    /// Static, so every instance of the dialog shares it; only the machine-code label uses it.
    /// </summary>
    private static readonly Font MonoCode = new("Consolas", 11f, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>
    /// Working copies of the caller's settings that the controls load from. Import overwrites them
    /// in place, because the fields are readonly, while Save returns newly collected objects rather
    /// than these drafts.
    /// </summary>
    private readonly MailConfig _mailDraft;
    private readonly ImConfig _imDraft;
    private readonly NotifyPolicy _policyDraft;
    /// <summary>
    /// Used only to build the report text of the test notice.
    /// </summary>
    private readonly IReadOnlyList<PowerSession> _sessions;
    /// <summary>
    /// The one tutorial window reused across link clicks; it is null when none is open.
    /// </summary>
    private TutorialForm? _tutorial;
    private readonly string _machineCode;
    /// <summary>
    /// Current tab index, always 0–3, and written only by SelectTab.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True while code, not the user, fills controls. FlushChannelEditor and the channel-enable
    /// checkbox handler skip their work while it is set, so half-filled editor values never reach
    /// _imDraft.
    /// </summary>
    private bool _loading;

    // 页签
    private readonly SegmentedControl _segment = new();

    // ——【邮件通知】页控件——
    private readonly TextField _txtHost = new();
    private readonly NumericUpDown _numPort = new();
    private readonly ComboBox _cboSecurity = new();
    private readonly TextField _txtSender = new();
    private readonly TextField _txtSenderName = new();
    private readonly TextField _txtUser = new();
    /// <summary>
    /// Never filled from the draft. It starts empty, and an empty value at collect time means the
    /// stored cipher is kept.
    /// </summary>
    private readonly TextField _txtPassword = new();
    private readonly TextField _txtRecipients = new();
    private readonly ThemedCheckBox _chkAutoSend = new();
    private readonly ThemedCheckBox _chkShutdownNotify = new();

    // ——【IM 通知】页控件——通道列表 + 右侧独立编辑面板
    private readonly NavList _imList = new();
    /// <summary>
    /// These editor controls are not data-bound. They show whichever channel _editingChannel points
    /// to, and values move only through OnImChannelSelected (draft to controls) and
    /// FlushChannelEditor (controls to draft).
    /// </summary>
    private readonly ThemedCheckBox _chkImChannelEnabled = new();
    private readonly TextField _txtImWebhook = new();
    private readonly TextField _txtImSecret = new();
    private readonly TextArea _txtImTemplate = new();
    private readonly ThemedCheckBox _chkImEnabled = new();
    private readonly ThemedCheckBox _chkImShutdown = new();
    private readonly Label _lblImHint = new();
    /// <summary>
    /// The secret and template captions and boxes share the same coordinates (194 and 216).
    /// OnImChannelSelected switches their visibility by channel type.
    /// </summary>
    private readonly Label _lblImSecretCaption = new();
    private readonly Label _lblImTemplateCaption = new();
    private readonly Label _lblImTemplateHint = new();
    /// <summary>
    /// -1 means no channel is loaded in the editor, so a flush writes nothing.
    /// </summary>
    private int _editingChannel = -1;

    // ——【通知策略】页控件——
    private readonly ThemedCheckBox _chkQuietEnabled = new();
    private readonly NumericUpDown _numQuietStart = new();
    private readonly NumericUpDown _numQuietEnd = new();
    private readonly ThemedCheckBox _chkAbnormalOnly = new();
    private readonly ThemedCheckBox _chkGuardEnabled = new();
    private readonly NumericUpDown _numGuardStart = new();
    private readonly NumericUpDown _numGuardEnd = new();
    private readonly ThemedCheckBox _chkNotifyIpChange = new();

    // ——【开机自启】卡片（横跨所有页签）——
    private readonly ThemedCheckBox _chkAutoStart = new();
    private readonly ThemedCheckBox _chkSilentStart = new();

    private readonly Label _lblStatus = new();

    // 底部按钮
    private readonly RoundedButton _btnSend = new();
    private readonly RoundedButton _btnImport = new();
    private readonly RoundedButton _btnExport = new();
    private readonly RoundedButton _btnCancel = new();
    private readonly RoundedButton _btnSave = new();

    // 内容卡片（按页签切换显隐）
    private readonly RoundedPanel _mailCard = new();
    private readonly RoundedPanel _imCard = new();
    private readonly RoundedPanel _policyCard = new();
    private readonly RoundedPanel _startupCard = new();
    private readonly RoundedPanel _aboutCard = new();

    // ——【本机信息】页控件——
    private readonly Label _lblMachineCode = new();
    private readonly RoundedButton _btnCopyMachine = new();

    // 教程链接
    private readonly TextLink _lnkSettingsTutorial = new();
    private readonly TextLink _lnkAuthCodeTutorial = new();
    private readonly TextLink _lnkImTutorial = new();

    /// <summary>
    /// The IM draft is normalized before the UI reads its channel list. BuildUi runs last because
    /// it reads _machineCode and loads the drafts into controls. Cloning keeps the caller's objects
    /// untouched even after edits are made and the dialog is cancelled.
    /// </summary>
    public MailSettingsForm(MailConfig config, ImConfig im, NotifyPolicy policy,
        IReadOnlyList<PowerSession> sessions, bool autoStart, bool silentStart = false, string machineCode = "")
    {
        _mailDraft = config.Clone();
        _imDraft = im.Clone();
        _imDraft.Normalize();
        _policyDraft = policy.Clone();
        _sessions = sessions;
        _machineCode = machineCode;
        Text = "设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(FormWidth, 830);
        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        BuildUi(autoStart, silentStart);
    }

    /// <summary>
    /// Stays null until Save succeeds, so it is only meaningful after the dialog returns OK.
    /// </summary>
    public MailConfig Result { get; private set; } = null!;
    public ImConfig ImResult { get; private set; } = null!;
    public NotifyPolicy NotifyResult { get; private set; } = null!;
    /// <summary>
    /// Both start-up flags are overwritten from the checkboxes only in Save.
    /// </summary>
    public bool AutoStartEnabled { get; private set; }
    public bool SilentStartEnabled { get; private set; }

    // ---- 构建界面 -------------------------------------------------------

    private void BuildUi(bool autoStart, bool silentStart)
    {
        // AutoStartEnabled reports the incoming value until Save runs, while SilentStartEnabled
        // stays false until then.
        AutoStartEnabled = autoStart;

        // 页眉
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = Theme.Canvas
        };
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);

        var titleLabel = new Label
        {
            Text = "设置",
            Font = Theme.Title,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 16),
            BackColor = Color.Transparent
        };
        var descLabel = new Label
        {
            Text = "配置通知通道、通知策略、开机自启与后台运行方式。",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(26, 46),
            BackColor = Color.Transparent
        };
        header.Controls.Add(titleLabel);
        header.Controls.Add(descLabel);

        // Every card must exist before LoadAllIntoControls runs further down, because loading
        // writes straight into their controls.
        BuildSegment();
        BuildMailCard();
        BuildImCard();
        BuildPolicyCard();
        BuildAboutCard();
        BuildStartupCard(autoStart, silentStart);

        // The status line starts at y 718, just under the start-up card (578 + 132 = 710). It sits
        // above the 64-pixel footer, which docks at 766 of the 830-pixel client height.
        _lblStatus.Location = new Point(PagePadding + 4, 718);
        _lblStatus.Size = new Size(FormWidth - 2 * PagePadding - 8, 30);
        _lblStatus.Font = Theme.Small;
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.BackColor = Color.Transparent;

        // 底部按钮栏
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = FooterHeight,
            BackColor = Theme.Canvas
        };

        _btnSend.Text = "发送测试";
        _btnSend.Variant = ButtonVariant.Secondary;
        _btnSend.Size = new Size(100, 34);
        _btnSend.SurroundColor = Theme.Canvas;
        _btnSend.Location = new Point(24, 15);
        _btnSend.Click += (_, _) => SendTest();

        _btnImport.Text = "导入";
        _btnImport.Variant = ButtonVariant.Ghost;
        _btnImport.Size = new Size(74, 34);
        _btnImport.SurroundColor = Theme.Canvas;
        // The left footer group uses 8-pixel gaps: Send spans 24–124, Import starts at 24 + 108 =
        // 132, and Export at 132 + 74 + 8 = 214.
        _btnImport.Location = new Point(24 + 108, 15);
        _btnImport.Click += (_, _) => ImportConfig();

        _btnExport.Text = "导出";
        _btnExport.Variant = ButtonVariant.Ghost;
        _btnExport.Size = new Size(74, 34);
        _btnExport.SurroundColor = Theme.Canvas;
        _btnExport.Location = new Point(24 + 108 + 74 + 8, 15);
        _btnExport.Click += (_, _) => ExportConfig();

        _btnCancel.Text = "取消";
        _btnCancel.Variant = ButtonVariant.Ghost;
        _btnCancel.Size = new Size(92, 34);
        _btnCancel.SurroundColor = Theme.Canvas;
        // The right group is anchored to the page margin: Save at 664 − 24 − 92 = 548, ending at
        // 640, and Cancel 8 pixels before it at 448.
        _btnCancel.Location = new Point(FormWidth - PagePadding - 92 - 8 - 92, 15);
        _btnCancel.Click += (_, _) => Close();

        _btnSave.Text = "保存";
        _btnSave.Variant = ButtonVariant.Primary;
        _btnSave.Size = new Size(92, 34);
        _btnSave.SurroundColor = Theme.Canvas;
        _btnSave.Location = new Point(FormWidth - PagePadding - 92, 15);
        _btnSave.Click += (_, _) => Save();

        footer.Controls.Add(_btnSend);
        footer.Controls.Add(_btnImport);
        footer.Controls.Add(_btnExport);
        footer.Controls.Add(_btnCancel);
        footer.Controls.Add(_btnSave);

        // The cards, segment and status line use absolute positions; only the header and footer
        // dock.
        Controls.Add(_mailCard);
        Controls.Add(_imCard);
        Controls.Add(_policyCard);
        Controls.Add(_aboutCard);
        Controls.Add(_segment);
        Controls.Add(_startupCard);
        Controls.Add(_lblStatus);
        Controls.Add(footer);
        Controls.Add(header);

        // Controls are loaded before the first SelectTab. That call flushes the freshly loaded
        // channel, which writes the same values back unchanged.
        LoadAllIntoControls();
        SelectTab(0);

        // Enter runs Save. Esc runs Cancel, which only closes the form and sets no result
        // properties.
        AcceptButton = _btnSave;
        CancelButton = _btnCancel;

        // 窗体显示后启用深色标题栏，并让下拉框与数字框使用深色样式
        Shown += (_, _) =>
        {
            // This runs after the form is shown, when its window handle exists. Reading Handle on
            // each nested combo or numeric box creates that control's handle if needed, so
            // controls inside the cards get the dark style too.
            Theme.SetImmersiveDarkMode(Handle, true);
            foreach (var control in AllControls(this))
            {
                if (control is ComboBox or NumericUpDown)
                    Theme.SetImmersiveDarkMode(control.Handle, true);
            }
        };
    }

    private void BuildSegment()
    {
        // Item order defines the tab indexes 0–3 that SelectTab maps to cards and hint texts.
        _segment.SetItems(["邮件通知", "IM 通知", "通知策略", "本机信息"]);
        // 非均分：按文字宽度排布各标签
        _segment.FitToContent();
        _segment.SurroundColor = Theme.Canvas;
        _segment.Location = new Point(PagePadding, 84);
        _segment.SelectedIndexChanged += (_, _) => SelectTab(_segment.SelectedIndex);
    }

    /// <summary>切换页签：只显示当前页的内容卡片。</summary>
    private void SelectTab(int index)
    {
        // Commits the IM editor before switching, so leaving the IM tab keeps its edits in
        // _imDraft.
        FlushChannelEditor();
        // Any index outside 0–3 falls back to the mail tab.
        _tab = index is >= 0 and <= 3 ? index : 0;
        _mailCard.Visible = _tab == 0;
        _imCard.Visible = _tab == 1;
        _policyCard.Visible = _tab == 2;
        _aboutCard.Visible = _tab == 3;

        // Each switch resets the status line to the hint for the new tab, which drops any earlier
        // success or error message.
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.Text = _tab switch
        {
            0 => "配置完成后可先点「发送测试」确认能正常收信。",
            1 => "可同时勾选多个通道，通知会并行推送；点「发送测试」确认能正常收到。",
            2 => "通知策略对邮件与 IM 同时生效；异常事件不受免打扰与「仅异常」限制。",
            _ => "机器码用于授权绑定，联系客服时可直接复制提供。"
        };
    }

    private void BuildMailCard()
    {
        _mailCard.Location = new Point(PagePadding, 130);
        _mailCard.Size = new Size(FormWidth - 2 * PagePadding, 436);
        _mailCard.SurroundColor = Theme.Canvas;
        _mailCard.FillColor = Theme.Surface;
        _mailCard.BorderColor = Theme.Border;
        _mailCard.CornerRadius = 10;

        // Rows start at y 18 and step by 40: host 18, port 58, sender 98, sender name 138, user
        // 178, password 218 and recipients 258. That leaves y at 298 for the content below.
        int y = FirstRowY;
        AddField(_mailCard, "SMTP 服务器", _txtHost, ref y);
        _txtHost.Placeholder = "smtp.qq.com";

        AddPortRow(_mailCard, ref y);

        AddField(_mailCard, "发件人邮箱", _txtSender, ref y);
        _txtSender.Placeholder = "用于发信的邮箱地址";
        AddField(_mailCard, "发件人名称", _txtSenderName, ref y);
        _txtSenderName.Placeholder = "显示在收件人处的名称，可留空";
        AddField(_mailCard, "SMTP 用户名", _txtUser, ref y);
        _txtUser.Placeholder = "留空则使用发件人邮箱";
        AddField(_mailCard, "授权码 / 密码", _txtPassword, ref y);
        _txtPassword.UsePasswordChar = true;
        _txtPassword.Placeholder = "邮箱的 SMTP 授权码，非登录密码";
        AddField(_mailCard, "收件人邮箱", _txtRecipients, ref y);
        _txtRecipients.Placeholder = "多个邮箱用逗号分隔";

        // The hint, checkboxes and links are positioned from the final y, so adding a row above
        // moves them all down together. The links currently end at 298 + 108 + 22 = 428, inside
        // the 436-high card.
        _mailCard.Controls.Add(new Label
        {
            Text = "提示：QQ / 163 等邮箱需先在网页端开启 SMTP 服务并获取独立授权码；授权码使用 Windows 凭据加密后保存在本机，不会以明文写入配置文件，也不随「导出」带走。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(FieldX, y + 4),
            Size = new Size(FieldWidth, 44),
            BackColor = Color.Transparent
        });

        _chkAutoSend.Text = "每次开机后自动发送开机通知邮件";
        _chkAutoSend.SurroundColor = Theme.Surface;
        _chkAutoSend.Location = new Point(FieldX, y + 52);
        _chkShutdownNotify.Text = "关机时自动发送关机通知邮件";
        _chkShutdownNotify.SurroundColor = Theme.Surface;
        _chkShutdownNotify.Location = new Point(FieldX, y + 80);

        _lnkSettingsTutorial.Text = "查看设置教程";
        _lnkSettingsTutorial.Location = new Point(FieldX, y + 108);
        _lnkSettingsTutorial.Size = new Size(78, 22);
        _lnkSettingsTutorial.Click += (_, _) => OpenTutorial(TutorialForm.SettingsChapterIndex);
        _lnkAuthCodeTutorial.Text = "如何获取授权码？";
        _lnkAuthCodeTutorial.Location = new Point(FieldX + 92, y + 108);
        _lnkAuthCodeTutorial.Size = new Size(104, 22);
        _lnkAuthCodeTutorial.Click += (_, _) => OpenTutorial(TutorialForm.AuthCodeChapterIndex);

        _mailCard.Controls.Add(_chkAutoSend);
        _mailCard.Controls.Add(_chkShutdownNotify);
        _mailCard.Controls.Add(_lnkSettingsTutorial);
        _mailCard.Controls.Add(_lnkAuthCodeTutorial);
    }

    /// <summary>
    /// Keeps at most one tutorial window. An open one is moved to the requested chapter and brought
    /// to the front. Otherwise a new window is shown as an owned, modeless window, and its
    /// FormClosed handler clears the field so the next click builds a fresh one.
    /// </summary>
    private void OpenTutorial(int chapter)
    {
        if (_tutorial is { IsDisposed: false })
        {
            _tutorial.GoToChapter(chapter);
            _tutorial.BringToFront();
            _tutorial.Activate();
            return;
        }

        _tutorial = new TutorialForm(chapter);
        _tutorial.FormClosed += (_, _) => _tutorial = null;
        _tutorial.Show(this);
    }

    /// <summary>诊断导览专用；不暴露真实内部子窗口对象。</summary>
    internal void OpenTutorialForDiagnostics(int chapter) => OpenTutorial(chapter);
    /// <summary>
    /// Null when no tutorial window is open.
    /// </summary>
    internal string? TutorialChapterTitleForDiagnostics => _tutorial?.CurrentChapterTitleForDiagnostics;
    /// <summary>
    /// The field is cleared here as well as by the FormClosed handler, so a later OpenTutorial
    /// always creates a new window.
    /// </summary>
    internal void CloseTutorialForDiagnostics()
    {
        _tutorial?.Close();
        _tutorial = null;
    }

    /// <summary>
    /// Adds the caption 8 pixels below the row top and a 34-high field at FieldX. It then advances
    /// y by RowGap through ref, so successive calls stack rows.
    /// </summary>
    private void AddField(RoundedPanel card, string caption, TextField field, ref int y)
    {
        card.Controls.Add(MakeLabel(caption, y + 8));
        field.SurroundColor = Theme.Surface;
        field.Location = new Point(FieldX, y);
        field.Size = new Size(FieldWidth, 34);
        card.Controls.Add(field);
        y += RowGap;
    }

    /// <summary>
    /// Puts port and security on one row. The port box is 90 wide at x 140, the security caption
    /// sits at 250, and the combo spans 330 to 596. The box's 1–65535 range is why loading clamps
    /// the stored port.
    /// </summary>
    private void AddPortRow(RoundedPanel card, ref int y)
    {
        card.Controls.Add(MakeLabel("端口", y + 8));
        _numPort.Minimum = 1;
        _numPort.Maximum = 65535;
        _numPort.Font = Theme.Body;
        _numPort.BackColor = Theme.SurfaceMuted;
        _numPort.ForeColor = Theme.TextPrimary;
        _numPort.BorderStyle = BorderStyle.FixedSingle;
        _numPort.Location = new Point(FieldX, y);
        _numPort.Size = new Size(90, 26);
        card.Controls.Add(_numPort);

        card.Controls.Add(MakeLabel("加密方式", y + 8, 250));
        _cboSecurity.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboSecurity.FlatStyle = FlatStyle.Flat;
        _cboSecurity.Font = Theme.Body;
        _cboSecurity.BackColor = Theme.SurfaceMuted;
        _cboSecurity.ForeColor = Theme.TextPrimary;
        _cboSecurity.Location = new Point(330, y);
        _cboSecurity.Size = new Size(266, 26);
        // Must stay in the same order as SecurityOrder.
        _cboSecurity.Items.AddRange(["SSL / TLS（连接即加密，常用端口 465）",
                                      "STARTTLS（先明文连接再升级，常用端口 587）",
                                      "不加密（仅限内网邮件中继）"]);
        card.Controls.Add(_cboSecurity);
        y += RowGap;
    }

    /// <summary>
    /// The left column holds the channel list (x 20, 176 wide, rows 38 high with 4-pixel gaps). The
    /// editor column starts at ImEditorX and shares the 436-high card size with the other tabs.
    /// </summary>
    private void BuildImCard()
    {
        _imCard.Location = new Point(PagePadding, 130);
        _imCard.Size = new Size(FormWidth - 2 * PagePadding, 436);
        _imCard.SurroundColor = Theme.Canvas;
        _imCard.FillColor = Theme.Surface;
        _imCard.BorderColor = Theme.Border;
        _imCard.CornerRadius = 10;

        // 左侧：通道列表（复用导航列表样式）
        _imCard.Controls.Add(new Label
        {
            Text = "通道（可多选启用）",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(LabelX, 10),
            BackColor = Color.Transparent
        });
        _imList.SurroundColor = Theme.Surface;
        _imList.ItemHeight = 38;
        _imList.ItemGap = 4;
        _imList.Location = new Point(LabelX, 36);
        _imList.Size = new Size(176, 262);
        _imList.SelectedIndexChanged += (_, _) => OnImChannelSelected();
        _imCard.Controls.Add(_imList);

        // 右侧：当前选中通道的独立配置
        _imCard.Controls.Add(new Label
        {
            Text = "通道设置",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(ImEditorX, 10),
            BackColor = Color.Transparent
        });
        _chkImChannelEnabled.Text = "启用此通道";
        _chkImChannelEnabled.SurroundColor = Theme.Surface;
        _chkImChannelEnabled.Location = new Point(ImEditorX, 38);
        // Updates the list marker as soon as the box is toggled. During programmatic loads the
        // handler is skipped, so filling the editor does not rebuild the list mid-load.
        _chkImChannelEnabled.CheckedChanged += (_, _) =>
        {
            if (!_loading) RefreshImList(); // 勾选状态立即反映到列表（● / ○）
        };
        _imCard.Controls.Add(_chkImChannelEnabled);

        _imCard.Controls.Add(MakeLabel("推送地址", 76, ImEditorX));
        _txtImWebhook.SurroundColor = Theme.Surface;
        _txtImWebhook.Location = new Point(ImEditorX, 98);
        _txtImWebhook.Size = new Size(ImEditorWidth, 34);
        _imCard.Controls.Add(_txtImWebhook);

        _lblImHint.Font = Theme.Small;
        _lblImHint.ForeColor = Theme.TextTertiary;
        _lblImHint.BackColor = Color.Transparent;
        _lblImHint.Location = new Point(ImEditorX, 138);
        _lblImHint.Size = new Size(ImEditorWidth, 50);
        _imCard.Controls.Add(_lblImHint);

        _lblImSecretCaption.Text = "加签密钥";
        _lblImSecretCaption.AutoSize = true;
        _lblImSecretCaption.ForeColor = Theme.TextSecondary;
        _lblImSecretCaption.BackColor = Color.Transparent;
        _lblImSecretCaption.Location = new Point(ImEditorX, 194);
        _imCard.Controls.Add(_lblImSecretCaption);
        _txtImSecret.SurroundColor = Theme.Surface;
        _txtImSecret.Placeholder = "机器人未启用加签时留空";
        _txtImSecret.Location = new Point(ImEditorX, 216);
        _txtImSecret.Size = new Size(ImEditorWidth, 34);
        _imCard.Controls.Add(_txtImSecret);

        _lblImTemplateCaption.Text = "消息模板";
        _lblImTemplateCaption.AutoSize = true;
        _lblImTemplateCaption.ForeColor = Theme.TextSecondary;
        _lblImTemplateCaption.BackColor = Color.Transparent;
        _lblImTemplateCaption.Location = new Point(ImEditorX, 194);
        _imCard.Controls.Add(_lblImTemplateCaption);
        _txtImTemplate.SurroundColor = Theme.Surface;
        _txtImTemplate.Placeholder = "留空则使用默认模板";
        _txtImTemplate.Location = new Point(ImEditorX, 216);
        _txtImTemplate.Size = new Size(ImEditorWidth, 110);
        _imCard.Controls.Add(_txtImTemplate);

        _lblImTemplateHint.Text = "仅自定义 Webhook 使用。可用占位符：{Subject} 主题、{Body} 正文、{MachineName} 计算机名、{Time} 生成时间。";
        _lblImTemplateHint.Font = Theme.Small;
        _lblImTemplateHint.ForeColor = Theme.TextTertiary;
        _lblImTemplateHint.BackColor = Color.Transparent;
        _lblImTemplateHint.Location = new Point(ImEditorX, 332);
        _lblImTemplateHint.Size = new Size(ImEditorWidth, 36);
        _imCard.Controls.Add(_lblImTemplateHint);

        _chkImEnabled.Text = "每次开机后自动推送开机通知";
        _chkImEnabled.SurroundColor = Theme.Surface;
        _chkImEnabled.Location = new Point(ImEditorX, 372);
        _chkImShutdown.Text = "关机时自动推送关机通知";
        _chkImShutdown.SurroundColor = Theme.Surface;
        _chkImShutdown.Location = new Point(ImEditorX, 400);
        _imCard.Controls.Add(_chkImEnabled);
        _imCard.Controls.Add(_chkImShutdown);

        _lnkImTutorial.Text = "查看设置教程";
        // Placed under the list, which ends at 36 + 262 = 298.
        _lnkImTutorial.Location = new Point(LabelX, 314);
        _lnkImTutorial.Size = new Size(78, 22);
        _lnkImTutorial.Click += (_, _) => OpenTutorial(TutorialForm.ImChapterIndex);
        _imCard.Controls.Add(_lnkImTutorial);
    }

    /// <summary>把当前编辑面板的改动写回被编辑的通道（切换/保存/导入导出前调用）。</summary>
    private void FlushChannelEditor()
    {
        // Writes nothing when no channel is loaded, when the index is no longer valid for the
        // draft list, or while controls are being filled.
        if (_editingChannel < 0 || _editingChannel >= _imDraft.Channels.Count || _loading) return;
        var ch = _imDraft.Channels[_editingChannel];
        ch.Enabled = _chkImChannelEnabled.Checked;
        ch.Webhook = _txtImWebhook.Value;
        ch.Secret = _txtImSecret.Value;
        ch.Template = _txtImTemplate.Value;
    }

    /// <summary>选中通道切换：先保存上一个通道的编辑，再把该通道装入编辑面板。</summary>
    private void OnImChannelSelected()
    {
        // The flush runs before _editingChannel moves, so the previously shown channel receives
        // the editor's values rather than the newly selected one.
        FlushChannelEditor();
        int index = _imList.SelectedIndex;
        // An out-of-range index, such as -1 or 0 on an empty list, leaves both the editor and
        // _editingChannel as they were.
        if (index < 0 || index >= _imDraft.Channels.Count) return;
        _editingChannel = index;
        var ch = _imDraft.Channels[index];

        // The guard stops the enable-checkbox handler from rebuilding the list while the editor is
        // filled.
        _loading = true;
        try
        {
            _chkImChannelEnabled.Checked = ch.Enabled;
            _txtImWebhook.Value = ch.Webhook;
            _txtImSecret.Value = ch.Secret;
            _txtImTemplate.Value = ch.Template;
            _txtImWebhook.Placeholder = ImChannelLabels.Placeholder(ch.Channel);
            _lblImHint.Text = ImChannelLabels.Hint(ch.Channel);
        }
        finally
        {
            _loading = false;
        }

        // Visibility alone changes per channel type. Hidden secret and template boxes are still
        // loaded here and still written back by FlushChannelEditor.
        bool supportsSecret = ImChannelLabels.SupportsSecret(ch.Channel);
        bool supportsTemplate = ImChannelLabels.SupportsTemplate(ch.Channel);
        _lblImSecretCaption.Visible = supportsSecret;
        _txtImSecret.Visible = supportsSecret;
        _lblImTemplateCaption.Visible = supportsTemplate;
        _txtImTemplate.Visible = supportsTemplate;
        _lblImTemplateHint.Visible = supportsTemplate;
    }

    /// <summary>列表项带启用状态标记：● 已启用、○ 未启用。</summary>
    private void RefreshImList()
    {
        // The channel being edited takes its marker from the checkbox, because the draft only
        // changes on flush. For example, ticking the box while channel 2 is open shows "● " for it
        // even though _imDraft still has it disabled.
        var items = new List<string>(_imDraft.Channels.Count);
        for (int i = 0; i < _imDraft.Channels.Count; i++)
        {
            var ch = _imDraft.Channels[i];
            bool enabled = i == _editingChannel ? _chkImChannelEnabled.Checked : ch.Enabled;
            items.Add((enabled ? "● " : "○ ") + ImChannelLabels.ToLabel(ch.Channel));
        }
        _imList.UpdateItems(items);
    }

    private void BuildPolicyCard()
    {
        _policyCard.Location = new Point(PagePadding, 130);
        _policyCard.Size = new Size(FormWidth - 2 * PagePadding, 436);
        _policyCard.SurroundColor = Theme.Canvas;
        _policyCard.FillColor = Theme.Surface;
        _policyCard.BorderColor = Theme.Border;
        _policyCard.CornerRadius = 10;

        _chkQuietEnabled.Text = "启用免打扰时段";
        _chkQuietEnabled.SurroundColor = Theme.Surface;
        _chkQuietEnabled.Location = new Point(LabelX, 22);
        _policyCard.Controls.Add(_chkQuietEnabled);
        _policyCard.Controls.Add(MakeLabel("免打扰时段", 66));
        // ConfigureHourBox limits the box to 0–23. That is why LoadAllIntoControls clamps stored
        // hours before assigning them.
        ConfigureHourBox(_numQuietStart);
        _numQuietStart.Location = new Point(130, 62);
        _policyCard.Controls.Add(_numQuietStart);
        _policyCard.Controls.Add(MakeLabel("至", 66, 212));
        ConfigureHourBox(_numQuietEnd);
        _numQuietEnd.Location = new Point(244, 62);
        _policyCard.Controls.Add(_numQuietEnd);
        _policyCard.Controls.Add(MakeLabel("时（跨午夜可写 23 至 7）", 66, 326));
        _policyCard.Controls.Add(new Label
        {
            Text = "免打扰时段内只推送异常事件，正常开关机不打扰；异常事件任何时段都会发出。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(130, 94),
            Size = new Size(FormWidth - 2 * PagePadding - 150, 22),
            BackColor = Color.Transparent
        });

        // The dividers at y 126 and 186 split the card into quiet hours, abnormal-only and guard
        // sections.
        _policyCard.Controls.Add(MakeDivider(126));

        _chkAbnormalOnly.Text = "仅异常事件才通知（任何时段都只推送异常）";
        _chkAbnormalOnly.SurroundColor = Theme.Surface;
        _chkAbnormalOnly.Location = new Point(LabelX, 146);
        _policyCard.Controls.Add(_chkAbnormalOnly);

        _policyCard.Controls.Add(MakeDivider(186));

        _chkGuardEnabled.Text = "启用防盗监控（非预期时段开机、公网 IP 变化视为异常）";
        _chkGuardEnabled.SurroundColor = Theme.Surface;
        _chkGuardEnabled.Location = new Point(LabelX, 206);
        _policyCard.Controls.Add(_chkGuardEnabled);
        _policyCard.Controls.Add(MakeLabel("允许的开机时段", 250));
        ConfigureHourBox(_numGuardStart);
        _numGuardStart.Location = new Point(130, 246);
        _policyCard.Controls.Add(_numGuardStart);
        _policyCard.Controls.Add(MakeLabel("至", 250, 212));
        ConfigureHourBox(_numGuardEnd);
        _numGuardEnd.Location = new Point(244, 246);
        _policyCard.Controls.Add(_numGuardEnd);
        _policyCard.Controls.Add(MakeLabel("时", 250, 326));
        _chkNotifyIpChange.Text = "开机时公网 IP 与上次不同也视为可疑";
        _chkNotifyIpChange.SurroundColor = Theme.Surface;
        _chkNotifyIpChange.Location = new Point(LabelX, 292);
        _policyCard.Controls.Add(_chkNotifyIpChange);

        _policyCard.Controls.Add(new Label
        {
            Text = "判定为异常的通知会在主题前加「【异常】」并附上原因。公网 IP 查询需要联网，查询失败时只按时段判定，不会因此漏发或延迟通知。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(LabelX, 330),
            Size = new Size(FormWidth - 2 * PagePadding - 40, 44),
            BackColor = Color.Transparent
        });

        _policyCard.Controls.Add(new Label
        {
            Text = "提示：可在托盘图标右键菜单中随时「暂停通知」，暂停期间邮件与 IM 一律不发。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(LabelX, 386),
            Size = new Size(FormWidth - 2 * PagePadding - 40, 22),
            BackColor = Color.Transparent
        });
    }

    /// <summary>
    /// Whole hours 0–23. Assigning a NumericUpDown Value outside Minimum–Maximum throws, so every
    /// load clamps first.
    /// </summary>
    private static void ConfigureHourBox(NumericUpDown box)
    {
        box.Minimum = 0;
        box.Maximum = 23;
        box.Font = Theme.Body;
        box.BackColor = Theme.SurfaceMuted;
        box.ForeColor = Theme.TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Size = new Size(70, 26);
    }

    /// <summary>卡片内分组分隔线（1 像素边框色，与外层卡片一致的浅边）。</summary>
    private static Control MakeDivider(int y) => new Panel
    {
        Location = new Point(LabelX, y),
        Size = new Size(FormWidth - 2 * PagePadding - 2 * LabelX, 1),
        BackColor = Theme.Border
    };

    /// <summary>
    /// The computer name and OS description are read once, when the card is built, and are not
    /// refreshed while the dialog stays open.
    /// </summary>
    private void BuildAboutCard()
    {
        _aboutCard.Location = new Point(PagePadding, 130);
        _aboutCard.Size = new Size(FormWidth - 2 * PagePadding, 436);
        _aboutCard.SurroundColor = Theme.Canvas;
        _aboutCard.FillColor = Theme.Surface;
        _aboutCard.BorderColor = Theme.Border;
        _aboutCard.CornerRadius = 10;

        _aboutCard.Controls.Add(new Label
        {
            Text = "本机信息",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(LabelX, 12),
            BackColor = Color.Transparent
        });
        _aboutCard.Controls.Add(new Label
        {
            Text = "机器码由本机硬件指纹生成，用于授权绑定；联系客服时请提供这串编号。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(LabelX, 42),
            Size = new Size(FormWidth - 2 * PagePadding - 40, 20),
            BackColor = Color.Transparent
        });

        _aboutCard.Controls.Add(MakeLabel("计算机名", 92));
        _aboutCard.Controls.Add(new Label
        {
            Text = Environment.MachineName,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(FieldX, 92),
            BackColor = Color.Transparent
        });
        _aboutCard.Controls.Add(MakeLabel("操作系统", 128));
        _aboutCard.Controls.Add(new Label
        {
            Text = OsInfo.GetDescription(),
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(FieldX, 128),
            BackColor = Color.Transparent
        });

        _aboutCard.Controls.Add(MakeLabel("机器码", 164));
        // An empty code shows the fallback text, and CopyMachineCode then does nothing.
        _lblMachineCode.Text = string.IsNullOrEmpty(_machineCode) ? "（未取到机器码）" : _machineCode;
        _lblMachineCode.Font = MonoCode;
        _lblMachineCode.ForeColor = Theme.Accent;
        _lblMachineCode.AutoSize = true;
        _lblMachineCode.Location = new Point(FieldX, 164);
        _lblMachineCode.BackColor = Color.Transparent;
        _aboutCard.Controls.Add(_lblMachineCode);

        _btnCopyMachine.Text = "复制机器码";
        _btnCopyMachine.Variant = ButtonVariant.Secondary;
        _btnCopyMachine.Size = new Size(112, 34);
        _btnCopyMachine.SurroundColor = Theme.Surface;
        _btnCopyMachine.Location = new Point(FieldX, 200);
        _btnCopyMachine.Click += (_, _) => CopyMachineCode();
        _aboutCard.Controls.Add(_btnCopyMachine);

        _aboutCard.Controls.Add(new Label
        {
            Text = "机器码由 CPU、主板、磁盘、网卡等硬件信息计算得出：更换硬件或重装系统后会变化，卸载重装本软件不会改变。若因机器码变动导致授权失效，请联系客服办理换机。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(LabelX, 262),
            Size = new Size(FormWidth - 2 * PagePadding - 40, 44),
            BackColor = Color.Transparent
        });
    }

    private void CopyMachineCode()
    {
        // Does nothing for an empty code, so the fallback text is never copied.
        if (string.IsNullOrEmpty(_machineCode)) return;
        // Clipboard.SetText can throw ExternalException when the clipboard cannot be opened. That
        // case shows a red status instead of propagating.
        try
        {
            Clipboard.SetText(_machineCode);
            SetStatus("机器码已复制到剪贴板。", Theme.Green);
        }
        catch (ExternalException ex)
        {
            SetStatus("复制失败，请手动选中机器码复制：" + ex.Message, Theme.Red);
        }
    }

    /// <summary>
    /// Placed outside the tab cards, at y 578 below them, so it stays visible on every tab. Only
    /// Save reads its checkboxes.
    /// </summary>
    private void BuildStartupCard(bool autoStart, bool silentStart)
    {
        _startupCard.Location = new Point(PagePadding, 578);
        _startupCard.Size = new Size(FormWidth - 2 * PagePadding, 132);
        _startupCard.SurroundColor = Theme.Canvas;
        _startupCard.FillColor = Theme.Surface;
        _startupCard.BorderColor = Theme.Border;
        _startupCard.CornerRadius = 10;

        _startupCard.Controls.Add(new Label
        {
            Text = "启动方式",
            Font = Theme.SmallBold,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(LabelX, 12),
            BackColor = Color.Transparent
        });
        _chkAutoStart.Text = "随 Windows 启动自动运行本程序";
        _chkAutoStart.Checked = autoStart;
        _chkAutoStart.SurroundColor = Theme.Surface;
        // The first checkbox reuses RowGap as its y (40), and the second sits 30 pixels lower at
        // 70.
        _chkAutoStart.Location = new Point(LabelX, RowGap);
        _chkSilentStart.Text = "静默启动（后台运行，开机免登录也会发送通知）";
        _chkSilentStart.Checked = silentStart;
        _chkSilentStart.SurroundColor = Theme.Surface;
        _chkSilentStart.Location = new Point(LabelX, 70);
        _startupCard.Controls.Add(new Label
        {
            Text = "勾选「静默启动」后，除启动即隐藏到托盘外还会登记一个开机计划任务：即使无人登录桌面，开机后也会自动发送通知。登记或取消需要管理员授权，会弹出一次 UAC。",
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            Location = new Point(LabelX, 96),
            Size = new Size(FormWidth - 2 * PagePadding - 40, 30),
            BackColor = Color.Transparent
        });
        _startupCard.Controls.Add(_chkAutoStart);
        _startupCard.Controls.Add(_chkSilentStart);
    }

    /// <summary>
    /// Defaults to the left caption column; callers pass x for captions placed later in a row.
    /// </summary>
    private static Label MakeLabel(string text, int y, int x = LabelX) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(x, y),
        ForeColor = Theme.TextSecondary,
        BackColor = Color.Transparent
    };

    // ---- 数据装载 / 收集 ---------------------------------------------------

    private void LoadAllIntoControls()
    {
        // Two separate guarded blocks are used because the flag is not re-entrant.
        // OnImChannelSelected sets and clears _loading itself, so the channel step runs between
        // the guarded blocks rather than inside one.
        _loading = true;
        try
        {
            _txtHost.Value = _mailDraft.Host;
            _txtSender.Value = _mailDraft.Sender;
            _txtSenderName.Value = _mailDraft.SenderName;
            _txtUser.Value = _mailDraft.User;
            // The saved secret is never shown. An empty box at collect time means keep the stored
            // cipher.
            _txtPassword.Value = string.Empty;
            _txtRecipients.Value = MailConfig.JoinRecipients(_mailDraft.Recipients);
            // A stored port outside 1–65535 is clamped before assignment, e.g. 0 becomes 1 and
            // 70000 becomes 65535.
            _numPort.Value = Math.Clamp(_mailDraft.Port, 1, 65535);
            // An unknown security value makes IndexOf return -1, which Max turns into item 0
            // (SSL/TLS).
            _cboSecurity.SelectedIndex = Math.Max(0, Array.IndexOf(SecurityOrder, _mailDraft.Security));
            _chkAutoSend.Checked = _mailDraft.Enabled;
            _chkShutdownNotify.Checked = _mailDraft.ShutdownNotify;

            _chkImEnabled.Checked = _imDraft.Enabled;
            _chkImShutdown.Checked = _imDraft.ShutdownNotify;
        }
        finally
        {
            _loading = false;
        }

        // _editingChannel is cleared before the list is rebuilt, so the flush inside
        // OnImChannelSelected cannot write old editor text into a channel from the reloaded draft.
        int restoreChannel = _editingChannel;
        _editingChannel = -1;
        // Markers come from the draft here, since the editor holds nothing to compare against yet.
        _imList.SetItems(_imDraft.Channels.Select(c =>
            (c.Enabled ? "● " : "○ ") + ImChannelLabels.ToLabel(c.Channel)));
        // A negative remembered index selects the first channel; otherwise the index is clamped
        // into 0 to Count − 1.
        _imList.SelectedIndex = restoreChannel < 0 ? 0 : Math.Clamp(restoreChannel, 0, _imDraft.Channels.Count - 1);
        // Called directly so the editor shows the selected channel. If the selection change
        // already ran it, this second pass flushes identical values and reloads them.
        OnImChannelSelected();

        // The policy boxes are filled under the guard again, with hours clamped to the 0–23 range
        // of the boxes.
        _loading = true;
        try
        {
            _chkQuietEnabled.Checked = _policyDraft.QuietHoursEnabled;
            _numQuietStart.Value = Math.Clamp(_policyDraft.QuietStartHour, 0, 23);
            _numQuietEnd.Value = Math.Clamp(_policyDraft.QuietEndHour, 0, 23);
            _chkAbnormalOnly.Checked = _policyDraft.AbnormalOnly;
            _chkGuardEnabled.Checked = _policyDraft.GuardEnabled;
            _numGuardStart.Value = Math.Clamp(_policyDraft.AllowedStartHour, 0, 23);
            _numGuardEnd.Value = Math.Clamp(_policyDraft.AllowedEndHour, 0, 23);
            _chkNotifyIpChange.Checked = _policyDraft.NotifyOnIpChange;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>从邮件页控件收集配置；授权码留空则沿用当前保存的加密值。</summary>
    private MailConfig CollectMail()
    {
        // Builds a fresh object on every call, so Save, export and test sending each get their own
        // copy. SelectedIndex -1 is clamped to item 0, and recipients are parsed from the
        // comma-separated text.
        var config = new MailConfig
        {
            Enabled = _chkAutoSend.Checked,
            ShutdownNotify = _chkShutdownNotify.Checked,
            Host = _txtHost.Value,
            Port = (int)_numPort.Value,
            Security = SecurityOrder[Math.Clamp(_cboSecurity.SelectedIndex, 0, SecurityOrder.Length - 1)],
            Sender = _txtSender.Value,
            SenderName = _txtSenderName.Value,
            User = _txtUser.Value,
            Recipients = MailConfig.ParseRecipients(_txtRecipients.Value)
        };

        // Typing any text replaces the secret. Leaving the box blank copies the draft's cipher,
        // which after an import is the imported cipher.
        if (_txtPassword.Value.Length > 0)
            config.Password = _txtPassword.Value;              // 重新输入授权码
        else
            config.PasswordCipher = _mailDraft.PasswordCipher;     // 留空：沿用原有的加密值

        return config;
    }

    private ImConfig CollectIm()
    {
        // Flushes first so the channel open in the editor is included with its latest edits.
        FlushChannelEditor();
        // Channels are cloned so the returned object shares no channel instances with _imDraft,
        // which the user can keep editing.
        var config = new ImConfig
        {
            Enabled = _chkImEnabled.Checked,
            ShutdownNotify = _chkImShutdown.Checked,
            Channels = _imDraft.Channels.Select(c => c.Clone()).ToList()
        };
        config.Normalize();
        return config;
    }

    private NotifyPolicy CollectPolicy()
    {
        // Hours are taken straight from the 0–23 boxes. An end earlier than the start, such as 23
        // to 7, is not rejected here.
        var policy = new NotifyPolicy
        {
            QuietHoursEnabled = _chkQuietEnabled.Checked,
            QuietStartHour = (int)_numQuietStart.Value,
            QuietEndHour = (int)_numQuietEnd.Value,
            AbnormalOnly = _chkAbnormalOnly.Checked,
            GuardEnabled = _chkGuardEnabled.Checked,
            AllowedStartHour = (int)_numGuardStart.Value,
            AllowedEndHour = (int)_numGuardEnd.Value,
            NotifyOnIpChange = _chkNotifyIpChange.Checked
        };
        // The policy and IM objects are normalized here, while the mail object is normalized by
        // each caller after CollectMail.
        policy.Normalize();
        return policy;
    }

    /// <summary>
    /// Returns the message for the first failed check, in the order host, sender, recipients, or
    /// null when all three are present.
    /// </summary>
    private static string? Validate(MailConfig config)
    {
        if (config.Host.Length == 0) return "请填写 SMTP 服务器地址。";
        if (config.Sender.Length == 0) return "请填写发件人邮箱。";
        if (config.Recipients.Count == 0) return "请至少填写一个收件人邮箱。";
        return null;
    }

    /// <summary>当渠道通知已启用或开启关机通知时，对应渠道为必选通道。</summary>
    private static string? ValidateForSave(MailConfig mail, ImConfig im)
    {
        // Mail settings are only required when a mail notice is switched on; with both mail boxes
        // unchecked, an empty host still saves.
        if ((mail.Enabled || mail.ShutdownNotify) && Validate(mail) is { } mailError)
            return mailError;
        // IM is checked only when an IM box is on, and then im.IsReady must hold.
        if ((im.Enabled || im.ShutdownNotify) && !im.IsReady)
            return "已启用 IM 通知，请至少启用并填写一个通道的推送地址。";
        return null;
    }

    /// <summary>
    /// Save collects all three groups before validating, so the check sees exactly what would be
    /// returned.
    /// </summary>
    private void Save()
    {
        var mail = CollectMail();
        mail.Normalize();
        var im = CollectIm();
        var policy = CollectPolicy();

        // On failure the dialog stays open and no result property changes.
        string? error = ValidateForSave(mail, im);
        if (error != null)
        {
            ShowError(error);
            return;
        }

        // Results are assigned only after validation passes, so callers never see a rejected
        // configuration.
        Result = mail;
        ImResult = im;
        NotifyResult = policy;
        AutoStartEnabled = _chkAutoStart.Checked;
        SilentStartEnabled = _chkSilentStart.Checked;
        // OK is set before Close so ShowDialog returns OK to the caller.
        DialogResult = DialogResult.OK;
        Close();
    }

    // ---- 导入 / 导出 ---------------------------------------------------

    private void ExportConfig()
    {
        // Exports the current control values, including unsaved edits, rather than the last saved
        // settings.
        var mail = CollectMail();
        mail.Normalize();
        var im = CollectIm();
        var policy = CollectPolicy();

        var choice = MessageBox.Show(this,
            "是否一并导出邮件授权码？\r\n\r\n"
            + "授权码使用 Windows 凭据加密，只有在本机导入才能解密；换一台电脑导入仍需重新填写。"
            + "因此除非打算重装本机系统后恢复，建议选择「否」。",
            "导出配置", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes exports with secrets and No without them; Cancel stops before any file dialog opens.
        if (choice == DialogResult.Cancel) return;

        // The suggested file name carries an eight-digit year-month-day stamp of the current local
        // date.
        using var dialog = new SaveFileDialog
        {
            Title = "导出通知配置",
            Filter = "通知配置 (*.json)|*.json|所有文件 (*.*)|*.*",
            FileName = $"开机通知配置-{DateTime.Now:yyyyMMdd}.json",
            OverwritePrompt = true
        };
        // Cancelling the file dialog leaves nothing written and no status change.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            string json = ConfigBundle.Export(mail, im, policy, includeSecret: choice == DialogResult.Yes);
            File.WriteAllText(dialog.FileName, json);
            SetStatus("配置已导出到 " + dialog.FileName, Theme.Green);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught and reported; other exceptions propagate.
            ShowError("导出失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Import changes only the drafts and controls. Nothing is kept unless the user then presses
    /// Save, and Cancel discards the import.
    /// </summary>
    private void ImportConfig()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "导入通知配置",
            Filter = "通知配置 (*.json)|*.json|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        // CheckFileExists makes the dialog reject names of files that do not exist, but read
        // failures are still handled below.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        string json;
        try
        {
            json = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("读取文件失败：" + ex.Message);
            return;
        }

        // Parsing, validation and the message texts come from ConfigBundle.Import.
        var result = ConfigBundle.Import(json);
        // A missing part counts as failure even if Ok is set, so ReplaceDrafts always receives all
        // three objects.
        if (!result.Ok || result.Mail == null || result.Im == null || result.Notify == null)
        {
            ShowError(result.Message);
            return;
        }

        // 用导入内容替换三组草稿，立即重载界面——核对无误后仍需点「保存」才会真正生效
        ReplaceDrafts(result.Mail, result.Im, result.Notify);

        // Warnings get a message box on top of the status line; a clean import updates the status
        // line only.
        if (result.Warnings.Count > 0)
        {
            MessageBox.Show(this, result.Message + "\r\n\r\n" + string.Join("\r\n", result.Warnings)
                + "\r\n\r\n核对无误后点「保存」生效。",
                "导入配置", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // Uses the neutral colour, because the settings are loaded but not yet saved.
        SetStatus(result.Message + "核对无误后点「保存」生效。", Theme.TextSecondary);
    }

    /// <summary>用一份已校验的配置整体替换三组草稿并重载界面。</summary>
    private void ReplaceDrafts(MailConfig mail, ImConfig im, NotifyPolicy policy)
    {
        // The draft fields are readonly, so imported values are copied into the existing objects
        // rather than swapping references.
        CopyInto(_mailDraft, mail);
        _imDraft.Enabled = im.Enabled;
        _imDraft.ShutdownNotify = im.ShutdownNotify;
        // Cloned channels keep the draft independent of the import result object.
        _imDraft.Channels = im.Channels.Select(c => c.Clone()).ToList();
        _imDraft.Normalize();
        CopyInto(_policyDraft, policy);

        // Reset before reloading so LoadAllIntoControls flushes nothing stale and starts on the
        // first channel.
        _editingChannel = -1;
        LoadAllIntoControls();
    }

    /// <summary>
    /// Copies the stored cipher, not a plain password, so an imported secret reaches Save through
    /// CollectMail's blank-password path.
    /// </summary>
    private static void CopyInto(MailConfig target, MailConfig source)
    {
        target.Enabled = source.Enabled;
        target.ShutdownNotify = source.ShutdownNotify;
        target.Host = source.Host;
        target.Port = source.Port;
        target.Security = source.Security;
        target.Sender = source.Sender;
        target.SenderName = source.SenderName;
        target.User = source.User;
        target.PasswordCipher = source.PasswordCipher;
        // The spread builds a new list, so the draft does not share the source's recipient list.
        target.Recipients = [.. source.Recipients];
    }

    /// <summary>
    /// Hours are copied raw. Clamping to 0–23 happens only when LoadAllIntoControls fills the
    /// boxes.
    /// </summary>
    private static void CopyInto(NotifyPolicy target, NotifyPolicy source)
    {
        target.QuietHoursEnabled = source.QuietHoursEnabled;
        target.QuietStartHour = source.QuietStartHour;
        target.QuietEndHour = source.QuietEndHour;
        target.AbnormalOnly = source.AbnormalOnly;
        target.GuardEnabled = source.GuardEnabled;
        target.AllowedStartHour = source.AllowedStartHour;
        target.AllowedEndHour = source.AllowedEndHour;
        target.NotifyOnIpChange = source.NotifyOnIpChange;
    }

    // ---- 发送测试 ------------------------------------------------------

    private async void SendTest()
    {
        var mail = CollectMail();          // 使用当前输入（含未保存的改动）
        mail.Normalize();
        var im = CollectIm();

        // Mail is tested only when a mail box is checked and IsReady holds; the test ignores the
        // last saved settings.
        bool mailReady = (mail.Enabled || mail.ShutdownNotify) && mail.IsReady;
        // IM channels are included only when an IM box is checked. For example, with an active
        // channel but both IM boxes unchecked, and mail ready, only mail is sent.
        var channels = (im.Enabled || im.ShutdownNotify)
            ? im.ActiveChannels
            : [];
        if (!mailReady && channels.Count == 0)
        {
            ShowError("当前没有可用通道：请启用并填写邮件配置，或至少启用并填写一个 IM 通道。");
            return;
        }

        // The report is built from the sessions passed to the constructor at the current local
        // time, and the subject gets a test marker.
        var (subject, body, html) = MailReportBuilder.Build(_sessions, DateTime.Now);
        subject = "【测试】" + subject;

        // Locks navigation and the footer buttons before the await, so a second send, save or
        // import cannot start meanwhile.
        SetBusy(true);
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.Text = "正在发送测试通知…";

        // Runs the dispatcher on the thread pool with a 30-second timeout, and execution resumes
        // on the UI thread. Mail is passed as null when it is not ready, so only the listed
        // channels are tried.
        var results = await Task.Run(() => NotifyDispatcher.Send(mailReady ? mail : null, channels,
            subject, body, html, TimeSpan.FromSeconds(30)));
        // The window can still be closed from its title bar during the await, so this returns
        // before touching controls of a disposed form.
        if (IsDisposed) return;

        // Results are split by Success. For example, mail succeeding and one IM channel failing
        // gives a red partial message that names both.
        var successNames = results.Where(r => r.Success).Select(r => r.Channel).ToList();
        var failures = results.Where(r => !r.Success)
            .Select(r => r.Channel + "：" + r.Error).ToList();

        // Green only when nothing failed; any failure turns the status red, whether or not
        // something succeeded.
        if (failures.Count == 0)
            SetStatus("发送成功：" + string.Join("、", successNames) + "。", Theme.Green);
        else if (successNames.Count > 0)
            SetStatus("部分成功（" + string.Join("、", successNames) + "）；失败：" + string.Join("；", failures), Theme.Red);
        else
            SetStatus("发送失败：" + string.Join("；", failures), Theme.Red);

        // The history entry records every result, successes and failures alike.
        NotifyDispatcher.RecordHistory("测试通知", results);
        SetBusy(false);
    }

    /// <summary>
    /// Only the segment and footer buttons are disabled. Input fields stay editable, and the send
    /// already works from the values CollectMail captured.
    /// </summary>
    private void SetBusy(bool busy)
    {
        // The wait cursor applies to the whole form while busy.
        UseWaitCursor = busy;
        _segment.Enabled = !busy;
        _btnSend.Enabled = !busy;
        _btnImport.Enabled = !busy;
        _btnExport.Enabled = !busy;
        _btnCancel.Enabled = !busy;
        _btnSave.Enabled = !busy;
    }

    private void SetStatus(string message, Color color)
    {
        _lblStatus.ForeColor = color;
        _lblStatus.Text = message;
    }

    /// <summary>
    /// Shows the message twice: it stays in the red status line after the modal warning box is
    /// dismissed.
    /// </summary>
    private void ShowError(string message)
    {
        _lblStatus.ForeColor = Theme.Red;
        _lblStatus.Text = message;
        MessageBox.Show(this, message, "设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>递归枚举所有控件（含分组内部容器内的）。</summary>
    private static IEnumerable<Control> AllControls(Control root)
    {
        // Depth-first pre-order: each child is yielded before its descendants, e.g. a card before
        // the fields inside it.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in AllControls(child))
                yield return nested;
        }
    }

    // ---- 诊断 / 预览 ---------------------------------------------------

    internal void SetToggles(bool autoSend, bool shutdownNotify, bool autoStart, bool silentStart)
    {
        // Sets checkboxes directly with no validation; the values reach the result properties only
        // through Save.
        _chkAutoSend.Checked = autoSend;
        _chkShutdownNotify.Checked = shutdownNotify;
        _chkAutoStart.Checked = autoStart;
        _chkSilentStart.Checked = silentStart;
    }

    internal void SetImToggles(bool enabled, bool shutdownNotify)
    {
        // Only the two IM trigger boxes change; channel enable states stay as they are.
        _chkImEnabled.Checked = enabled;
        _chkImShutdown.Checked = shutdownNotify;
    }

    internal void SetPolicyToggles(bool quiet, bool abnormalOnly, bool guard, bool ipChange)
    {
        // The hour boxes keep their current values; only the four switches change.
        _chkQuietEnabled.Checked = quiet;
        _chkAbnormalOnly.Checked = abnormalOnly;
        _chkGuardEnabled.Checked = guard;
        _chkNotifyIpChange.Checked = ipChange;
    }

    internal void SelectTabForDiagnostics(int index)
    {
        // Clamps to 0–3 and hands the index to the segment control, whose SelectedIndexChanged
        // subscription calls SelectTab.
        _segment.SelectedIndex = Math.Clamp(index, 0, 3);
    }

    internal void SelectImChannelForDiagnostics(ImChannel channel)
    {
        // FindIndex returns -1 when the draft holds no such channel, and then the selection is
        // left alone.
        int index = _imDraft.Channels.FindIndex(c => c.Channel == channel);
        if (index >= 0)
            _imList.SelectedIndex = index;
    }

    /// <summary>把当前窗体渲染为 PNG 图片。</summary>
    internal void RenderPreview(string png)
    {
        // Invalidates the form and all children, forces the paint, then pumps pending messages so
        // the capture matches what is on screen.
        Invalidate(true);
        Update();
        Application.DoEvents();
        // Width and Height are the full window size, including the border and title bar, not just
        // the client area. The bitmap is disposed after the PNG is written.
        using var bitmap = new Bitmap(Width, Height);
        this.RenderToBitmap(bitmap, new Rectangle(Point.Empty, new Size(Width, Height)));
        bitmap.Save(png, ImageFormat.Png);
    }
}
