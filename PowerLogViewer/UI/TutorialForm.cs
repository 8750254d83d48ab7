/*
 * Builds a help window that shows a fixed table of tutorial chapters as one scrollable page, with
 * a header, a left navigation list, a content viewport and a footer with a close button. Choosing
 * a navigation item, passing a starting index to the constructor or calling GoToChapter all go
 * through ShowChapter. ShowChapter clamps the index, syncs the navigation highlight, disposes the
 * previous page's controls and rebuilds the heading, intro, numbered steps and optional figure
 * from top to bottom, with each helper returning the next y coordinate. Resizing the viewport
 * calls ShowChapter again only when the width has moved far enough from _lastWidth, which
 * ShowChapter records on every build. Clicking a figure opens an enlarged copy in a modal viewer,
 * and RenderPreview saves the whole window as a PNG file.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// 使用教程 / 帮助中心：左侧章节导航 + 右侧正文 + 章节配图。
/// 只展示程序自带能力的介绍与操作步骤，不含营销用语。
/// </summary>
internal sealed class TutorialForm : Form
{
    /// <summary>
    /// ShowChapter subtracts the horizontal inset twice (left and right) from the viewport width.
    /// PadTop is used as the top margin, the bottom margin and the minimum height of a step row.
    /// </summary>
    private const int PadX = 28;
    private const int PadTop = 22;

    /// <summary>设置窗口（邮件通知与开机自启）章节的索引。</summary>
    internal const int SettingsChapterIndex = 6;

    /// <summary>授权码获取的章节索引。</summary>
    internal const int AuthCodeChapterIndex = 7;

    /// <summary>IM 通知章节的索引。</summary>
    internal const int ImChapterIndex = 8;

    /// <summary>
    /// Array order sets the navigation order and the index constants above. Each entry holds the
    /// navigation label, title, intro, steps, an image key passed to TutorialAssets.Load, and a
    /// caption. The eighth entry has an empty key, so it shows no figure and its caption is never
    /// used.
    /// </summary>
    private static readonly Chapter[] Chapters =
    [
        new("① 界面总览", "界面总览",
            "打开软件后看到的主界面自上而下分为五块：品牌栏、工具栏、统计卡片、内容区与状态栏。先认一认每块是做什么的，后面的章节会逐个展开。",
            ["品牌栏：左侧是软件名称与数据来源说明；右侧依次是本机信息、订阅到期时间，最右边的「使用教程」链接可随时回到本页。",
             "工具栏：左侧选择统计的时间范围，右侧是「建议 / 设置 / 续费 / 导出 CSV / 刷新」这些操作按钮。",
             "统计卡片：一眼看清当前区间内的开机次数、异常关机次数、平均运行时长等关键指标。",
             "内容区：在「开机会话 / 运行趋势 / 事件明细」三个视图之间切换，查看具体记录。",
             "状态栏：显示本次扫描的范围、加载进度，以及最近一次操作的结果。"],
            "overview", "主界面全貌（当前为开机会话视图）"),

        new("② 时间范围", "选择时间范围",
            "界面上的所有统计都以工具栏左侧的时间范围为准。改完范围后内容区会自动重新统计，不需要手动刷新。",
            ["起止日期：直接点日期框选择开始日期与结束日期，两端的记录都会包含在内。",
             "快捷区间：点开「快捷区间」下拉框，可选「今天 / 近 7 天 / 近 30 天 / 近 90 天 / 全部」，一键套用常用范围。",
             "手动改过日期之后，仍可随时从下拉框切回某个预设区间。",
             "选择的范围会记进配置，下次打开软件自动沿用。"],
            "toolbar", "工具栏左侧：起止日期与快捷区间"),

        new("③ 统计卡片", "看懂统计卡片",
            "卡片上的数字全部基于当前时间范围实时计算，切换范围后随之变化。",
            ["开机次数 / 异常关机次数：分别统计区间内的开机记录，以及异常关机（断电、蓝屏等非正常关机）的次数。",
             "平均运行时长 / 累计运行时长：运行时长已扣除睡眠时间，反映的是真实使用时长，而不是通电时长。",
             "最近一次开机：显示最后一次开机的时间点，以及本次已经运行了多久。",
             "卡片配色会随异常比例变化，异常偏多时转为警示色，方便快速发现问题。"],
            "stats", "统计概览卡片"),

        new("④ 视图与筛选", "切换视图、筛选与搜索",
            "内容区顶部集中了视图切换、类型筛选与关键字搜索；最右侧的「共 N 条」显示当前条件下的记录数量。",
            ["视图切换：在「开机会话 / 运行趋势 / 事件明细」之间切换。逐条核对用开机会话，看规律用运行趋势，查原始证据用事件明细。",
             "类型筛选：只看某一类记录。会话视图里可选「正常关机 / 异常关机 / 运行中」，明细视图里则按「开机 / 关机 / 异常 / 指令 / 电源 / 信息」分类。",
             "关键字搜索：输入时间、关机类型或说明片段，列表即时过滤，无需回车。",
             "共 N 条：右上角显示筛选后的记录条数；要重新扫描系统日志，点工具栏最右侧的「刷新」。"],
            "views", "内容区顶部：视图切换、类型筛选与关键字搜索"),

        new("⑤ 运行趋势", "查看运行趋势",
            "「运行趋势」把区间内的开机与运行情况画成图表，适合观察规律、发现异常。",
            ["柱子的高度表示当天的运行时长，颜色区分正常与异常。",
             "把鼠标停在柱子上，会显示当天的时间、运行时长与关机类型。",
             "某天柱子明显偏矮，说明当天开机时间很短，可以切到「事件明细」进一步排查原因。"],
            "chart", "运行趋势视图"),

        new("⑥ 事件明细", "查看事件明细",
            "「事件明细」列出系统日志里的原始记录，是判断关机原因的直接依据。",
            ["每行包含时间、事件 ID、来源与描述；异常关机的行以红色高亮。",
             "双击任意一行可以展开查看该事件的完整属性。",
             "如果某次关机被标记为「推断」，表示系统没有留下明确的关机事件，软件根据下次开机时间反推得出，仅供参考。"],
            "events", "事件明细视图"),

        new("⑦ 邮件通知", "配置邮件通知与开机自启",
            "点工具栏的「设置」，可以配置开机 / 关机通知邮件，以及开机自启与后台运行方式。设置窗口顶部有「邮件通知 / IM 通知 / 通知策略 / 本机信息」四个标签页，本页先讲邮件。",
            ["填写 SMTP 服务器、端口、发件人邮箱与授权码（注意是邮箱服务商给的授权码，不是登录密码），再添加一个或多个收件人，多个地址用逗号或分号隔开。",
             "加密方式按邮箱服务商选择：端口 465 选「SSL 直连」，587 选「STARTTLS」；选 SSL 时会自动把端口填成 465。",
             "勾选「每次开机后自动发送开机通知」，之后每次开机都会发一封，无人登录的计划任务场景同样生效。",
             "勾选「关机时自动发送关机通知」，关机时也会发一封，并附上本次运行时长与睡眠时长。",
             "勾选「随 Windows 启动自动运行本程序」可让软件开机自启；再配合「静默启动」，开机后自动驻留系统托盘不打扰日常使用，关闭主窗口也只是最小化到托盘。",
             "配置完成后先点左下角的「发送测试」验证，确认能正常收到再依赖它。"],
            "settings", "设置窗口：邮件通知与启动方式"),

        new("⑧ 邮箱授权码", "获取邮箱 SMTP 授权码",
            "「授权码 / 密码」里要填的是邮箱服务商单独签发的 SMTP 授权码，而不是邮箱登录密码。各家邮箱的关键词一致：先在网页端开启 SMTP 服务，再生成授权码。下面以 QQ 邮箱与 163 邮箱为例。",
            ["QQ 邮箱：登录网页版 mail.qq.com，点顶部「设置」→「账号」，向下找到「POP3/IMAP/SMTP/Exchange/CardDAV/CalDAV 服务」一栏。",
             "点开「IMAP/SMTP 服务」，按提示用绑定手机发送一条短信完成验证，页面随即弹出一串 16 位授权码；请立刻复制保存，它只完整显示这一次。",
             "163 邮箱：登录 mail.163.com，点顶部「设置」→「POP3/SMTP/IMAP」，开启「SMTP 服务」并按提示用手机发送短信验证，通过后设置客户端授权密码，该密码就是授权码。",
             "把授权码填进「授权码 / 密码」。SMTP 服务器与端口按服务商填写：QQ 邮箱是 smtp.qq.com:465，163 邮箱是 smtp.163.com:465，加密方式都选「SSL / TLS」。",
             "授权码遗失或想更换时，回到同一页面重新生成即可，旧授权码立即失效；更换后记得同步更新本软件里的授权码。",
             "若「发送测试」提示认证失败，优先检查授权码是否复制完整（不要带空格）、SMTP 服务是否已开启、端口与加密方式是否匹配。"],
            "", ""),

        new("⑨ IM 通知", "配置 IM 通知",
            "除了邮件，还能把开机 / 关机通知推送到 IM 群机器人或微信，手机上收到消息更及时。在「设置」窗口顶部切到「IM 通知」标签页即可配置。",
            ["通道类型：支持钉钉群机器人、企业微信群机器人、飞书群机器人、Server 酱、PushPlus 与自定义 Webhook，按常用平台选择即可。",
             "推送地址：钉钉 / 企业微信 / 飞书在群设置里添加「群机器人」，把它给出的 Webhook 地址粘贴到这里；Server 酱填其推送地址；PushPlus 直接填 token，地址由软件补全。",
             "消息模板：仅「自定义 Webhook」使用，可用 {Subject} 主题、{Body} 正文、{MachineName} 计算机名、{Time} 时间这些占位符，留空则用默认模板。",
             "勾选「每次开机后自动推送开机通知」与「关机时自动推送关机通知」，即可像邮件一样在对应时机推送。",
             "IM 与邮件是两条并列通道，可以同时开启；任意一条配置完整并勾选启用，通知就会发出，互不影响。"],
            "settings-im", "设置窗口：IM 通知标签页"),

        new("⑩ 通知策略与防盗", "设置通知策略与防盗提醒",
            "「通知策略」页决定什么情况下才发通知，对邮件与 IM 同时生效；还能把非预期时段开机、公网 IP 变化这类情况判为可疑，起到防盗提醒的作用。",
            ["在「设置」窗口顶部切到「通知策略」标签页。这一页的规则对邮件与 IM 一并生效，不必分别设置。",
             "免打扰时段：勾选后设定起止时间（例如 23 时至 7 时）。该时段内只推送异常事件，正常的开关机不再打扰；跨午夜可直接写成 23 至 7。",
             "仅异常事件才通知：勾选后，任何时段都只推送异常事件，适合「平时别吵我、出事再喊我」的场景。",
             "启用防盗监控：设定允许的开机时段（例如 7 时至 23 时），在时段之外开机会被判为可疑。",
             "开机时公网 IP 与上次不同也视为可疑：设备被搬到别处联网时会提醒。公网 IP 查询需要联网，查询失败时只按时段判定，不会因此漏发或延迟通知。",
             "被判为异常的通知会在主题前加「【异常】」并附上原因（如「非预期时段开机」「公网 IP 变化」），在邮件、IM 与通知历史里都能一眼分辨。"],
            "settings-policy", "设置窗口：通知策略标签页"),

        new("⑪ 托盘菜单与通知历史", "托盘菜单、通知历史与配置备份",
            "关闭主窗口后软件会驻留系统托盘，右键托盘图标即可快速暂停通知、发送测试、查看历史；配置还能导出备份，换机或重装后一键恢复。",
            ["关闭主窗口（点右上角 × 或按 Alt+F4）时软件不退出，而是最小化到系统托盘继续后台运行，双击托盘图标可随时唤回主界面。",
             "右键托盘图标弹出快捷菜单：「显示主界面 / 暂停通知 / 发送测试通知 / 查看通知历史 / 打开设置 / 使用教程 / 退出」。",
             "暂停通知：临时停止邮件与 IM 推送（例如正在调试设备时），菜单项会变成「恢复通知」，再点一次即可恢复；暂停期间两条通道一律不发。",
             "发送测试通知：不打开设置窗口也能立刻验证各通道是否通畅，结果会写入状态栏与通知历史。",
             "查看通知历史：列出最近每次投递到的通道与结果，成功为绿色、失败为红色并附失败原因；支持刷新、清空与打开数据目录，方便回答「到底发出去没有」。",
             "配置导入 / 导出：在「设置」窗口左下角点「导出」，把邮件、IM 与通知策略保存成一个文件；换机或重装后点「导入」即可恢复。",
             "出于安全，导出默认不包含 SMTP 授权码；导入到其它电脑后需要重新填写授权码，其余配置照常生效。"],
            "notify-history", "通知历史窗口：每次投递的通道与结果"),

        new("⑫ 授权与续费", "免费试用、授权激活与续费",
            "首次使用可以先免费试用 14 天，试用期内功能与正式授权完全一致；试用到期或订阅到期后，都能在软件里完成购买或续费。",
            ["免费试用：未授权时打开软件会看到授权窗口，点右上角的「先免费试用 14 天」，软件会向授权服务器申请一次试用授权，成功后直接进入主界面。",
             "查看剩余天数：品牌栏右侧显示「免费试用剩余 N 天」，剩余 3 天及以内转为琥珀色、到期当天转为红色，当天仍可正常使用。",
             "试用限制：同一台电脑只能领取一次试用，卸载重装也不会重置；试用期内「建议」按钮暂不可用，到期后回落到授权窗口。",
             "激活：在授权窗口扫码支付，支付成功后软件会自动获取授权并解锁主界面；也可以切换到「卡密激活」输入卡密。",
             "查看到期时间：品牌栏右侧显示当前订阅到期时间。临近到期（7 天内）转为琥珀色，已过期转为红色，永久授权则不显示。",
             "续费：点工具栏的「续费」按钮，扫码支付成功后有效期自动顺延，无需重新激活。",
             "到期前 7 天，进入软件时会提醒一次续费，同一天最多提醒一次，不会反复打扰。"],
            "license-trial", "授权窗口：右上角可直接领取 14 天免费试用"),

        new("⑬ 意见反馈", "提交意见反馈",
            "遇到问题，或者有想让软件变得更好的想法，都可以通过「建议」按钮直接反馈给我们。",
            ["点工具栏的「建议」按钮打开反馈窗口。",
             "在「建议内容」里描述问题或想法，写清操作步骤和现象会更容易定位（最多 2000 字）。",
             "可以点「截取当前窗口」自动附上软件截图，也可以点「选择图片…」上传本地图片；仅支持 png / jpg / gif / webp，单张不超过 2MB。",
             "提交后管理员会在后台查看并回复，回复邮件会发送到「设置」里配置的发件人邮箱，请确保该邮箱可以正常收信。",
             "为防止滥用，同一台机器 60 秒内只能提交 1 条，每天最多 20 条。"],
            "feedback", "意见反馈窗口"),
    ];

    /// <summary>
    /// _page is one panel that is reused for every chapter, and only its children are replaced.
    /// _chapter always holds a clamped index. Every ShowChapter call overwrites _lastWidth, so the
    /// initial -1 only lasts until the constructor's first build.
    /// </summary>
    private readonly NavList _nav = new();
    private readonly Panel _content = new();
    private readonly Panel _page = new();
    private int _chapter;
    private int _lastWidth = -1;

    /// <summary>
    /// ShowChapter clamps initialChapter, so -1 opens the first chapter and 99 opens the last.
    /// BuildUi has to run first because ShowChapter reads _nav and adds _page into _content. The
    /// resize handler is attached after the first build, so that build happens exactly once.
    /// </summary>
    public TutorialForm(int initialChapter = 0)
    {
        Text = "使用教程";
        ClientSize = new Size(1160, 780);
        MinimumSize = new Size(960, 640);
        StartPosition = FormStartPosition.CenterParent;

        BackColor = Theme.Canvas;
        ForeColor = Theme.TextPrimary;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;
        ShowInTaskbar = false;

        BuildUi();
        ShowChapter(initialChapter);
        // The dark title bar is applied on Shown, when the window handle exists.
        Shown += (_, _) => Theme.SetImmersiveDarkMode(Handle, true);
        _content.Resize += (_, _) => RelayoutIfNeeded();
    }

    private void BuildUi()
    {
        _content.Dock = DockStyle.Fill;
        _content.BackColor = Theme.Canvas;
        _content.AutoScroll = true;
        _content.Margin = Padding.Empty;

        // The nav column is a fixed 218 px wide and content takes the rest. The rows are a 72 px
        // header, a filling middle row and a 64 px footer. Header and footer span both columns.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Canvas,
            ColumnCount = 2,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 218f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));

        var header = BuildHeader();
        var nav = BuildNav();
        var footer = BuildFooter();

        grid.Controls.Add(header, 0, 0);
        grid.Controls.Add(nav, 0, 1);
        grid.Controls.Add(_content, 1, 1);
        grid.Controls.Add(footer, 0, 2);
        grid.SetColumnSpan(header, 2);
        grid.SetColumnSpan(footer, 2);

        Controls.Add(grid);
    }

    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Margin = Padding.Empty };
        // Redraws a bottom separator line whenever the header panel paints. The nav host below
        // uses the same call.
        header.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);

        header.Controls.Add(new Label
        {
            Text = "使用教程",
            Font = Theme.Title,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(24, 16),
            BackColor = Color.Transparent,
        });
        header.Controls.Add(new Label
        {
            Text = "按章节了解每项功能。点击配图可放大到原始尺寸查看。",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(26, 46),
            BackColor = Color.Transparent,
        });
        return header;
    }

    private Control BuildNav()
    {
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            AutoScroll = true,
            Margin = Padding.Empty,
            Padding = new Padding(0, 8, 0, 8),
        };
        host.Paint += (_, e) => Theme.DrawBottomBorder(e.Graphics, host.ClientRectangle);

        // Nav item i is label i of Chapters, so the list's SelectedIndex can be used directly as a
        // chapter index in ShowChapter.
        _nav.SetItems(Chapters.Select(c => c.Nav));
        _nav.Dock = DockStyle.Top;
        _nav.ItemHeight = 42;
        // Sizes the list to fit every item: with gap g, the height is 16 + 13 × (42 + g). The
        // host's AutoScroll provides scrolling when that is taller than the middle row.
        _nav.Height = 16 + Chapters.Length * (_nav.ItemHeight + _nav.ItemGap);
        // Selecting an item rebuilds the page. ShowChapter only writes SelectedIndex back when it
        // differs, so this round trip does not repeat.
        _nav.SelectedIndexChanged += (_, _) => ShowChapter(_nav.SelectedIndex);
        host.Controls.Add(_nav);
        return host;
    }

    private Control BuildFooter()
    {
        // Starts at the width it fills, so the right-anchored button keeps its 24 px gap on net48.
        var footer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Margin = Padding.Empty, Width = ClientSize.Width };
        var close = new RoundedButton
        {
            Text = "关闭",
            Variant = ButtonVariant.Secondary,
            Size = new Size(96, 34),
            SurroundColor = Theme.Canvas,
            Location = new Point(ClientSize.Width - 24 - 96, 15),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        // Close is the only footer action. Because the form is owned by nothing here, callers
        // decide whether it is shown modally.
        close.Click += (_, _) => Close();
        footer.Controls.Add(close);
        return footer;
    }

    // ---- Layout ----

    /// <summary>保持内容区宽度与视口同步：左右间距保持一致，放大窗口时正文铺满而不留大块空白。</summary>
    private void RelayoutIfNeeded()
    {
        var width = _content.ClientSize.Width;
        // Example: with the last width at 800, a new width of 805 is ignored, while 812 triggers a
        // full rebuild of the current chapter.
        if (Math.Abs(width - _lastWidth) < 12)
            return; // 小幅拖动不必重排，降低闪烁与布局开销

        _lastWidth = width;
        // Layout is not reflowed in place; the chapter is rebuilt at the new width.
        ShowChapter(_chapter);
    }

    private void ShowChapter(int index)
    {
        // Example: index -3 becomes 0, and index 20 becomes 12 (Chapters.Length − 1).
        _chapter = Math.Clamp(index, 0, Chapters.Length - 1);
        var chapter = Chapters[_chapter];
        // Writes the highlight only when it is out of sync, such as a call from the constructor or
        // GoToChapter. A call that came from the list's own change event already matches.
        if (_nav.SelectedIndex != _chapter)
            _nav.SelectedIndex = _chapter;

        // 正文宽度随窗口宽度铺开，同时给下限避免过窄。
        const int minText = 420;
        var viewport = _content.ClientSize;
        // Example: a viewport 900 wide gives 900 − 56 = 844. A viewport 400 wide gives 420, so the
        // page becomes wider than the viewport and _content's AutoScroll adds a horizontal
        // scrollbar.
        var textWidth = Math.Max(minText, viewport.Width - PadX * 2);
        // Records the width actually used, which RelayoutIfNeeded compares against on the next
        // resize.
        _lastWidth = _content.ClientSize.Width;

        // Both panels are suspended so the many removals and additions cause a single layout pass
        // when resumed.
        _content.SuspendLayout();
        _page.SuspendLayout();

        // Controls.Clear removes children without disposing them, so they are copied out first and
        // disposed explicitly. Otherwise every chapter switch or resize would keep the old labels
        // and picture boxes alive.
        var old = _page.Controls.Cast<Control>().ToArray();
        _page.Controls.Clear();
        foreach (var control in old)
            control.Dispose();

        _page.BackColor = Theme.Canvas;
        // Placed relative to the current scroll offset, so scrolling back to the top below puts the
        // heading at the top of the view.
        _page.Location = new Point(PadX + _content.AutoScrollPosition.X, _content.AutoScrollPosition.Y);

        // y is a running offset within _page. Each Add helper places its controls at y and returns
        // the y where the next block starts.
        var y = PadTop;
        y = AddHeading(chapter.Title, y, textWidth);
        y = AddParagraph(chapter.Intro, y, textWidth);

        // Step numbers start at 1 for each chapter and appear zero-padded in AddStep.
        var step = 1;
        foreach (var item in chapter.Steps)
            y = AddStep(step++, item, y, textWidth);

        // An empty image key skips the figure completely, including its caption.
        if (!string.IsNullOrEmpty(chapter.Image))
            y = AddFigure(chapter, y, textWidth);

        // The page height is the last returned y plus PadTop of bottom margin. The page width is
        // textWidth.
        var pageHeight = y + PadTop;
        _page.Size = new Size(textWidth, pageHeight);

        _page.ResumeLayout(true);
        // _page is attached only on the first build and stays attached afterwards.
        if (_page.Parent == null)
            _content.Controls.Add(_page);
        _content.ResumeLayout(true);

        // 内容可能比视口矮，滚回顶部以保证每章都从标题开始显示。
        _content.ScrollControlIntoView(_page);
        _content.AutoScrollPosition = new Point(0, 0);
    }

    /// <summary>
    /// Measures the height of text word-wrapped at the given width, which is raised to at least 60
    /// px. The proposed height of 0 leaves the height unbounded, and 2 px are added as slack so the
    /// last line is not clipped.
    /// </summary>
    private static int MeasureWrapped(string text, Font font, int width)
        => TextRenderer.MeasureText(text, font, new Size(Math.Max(60, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height + 2;

    private int AddHeading(string text, int y, int width)
    {
        var height = MeasureWrapped(text, Theme.Title, width);
        _page.Controls.Add(new Label
        {
            Text = text,
            Font = Theme.Title,
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(width, height),
            Location = new Point(0, y),
            TextAlign = ContentAlignment.TopLeft,
        });
        // Leaves a 12 px gap after the heading. AddParagraph leaves 20 px and AddStep leaves 10
        // px.
        return y + height + 12;
    }

    private int AddParagraph(string text, int y, int width)
    {
        var height = MeasureWrapped(text, Theme.Body, width);
        _page.Controls.Add(new Label
        {
            Text = text,
            Font = Theme.Body,
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(width, height),
            Location = new Point(0, y),
            TextAlign = ContentAlignment.TopLeft,
        });
        return y + height + 20;
    }

    /// <summary>
    /// Each step row is a two-digit number (3 becomes "03") at x 0 with step text starting at x 34.
    /// The text width is at least 200 px, so it can overflow narrow pages.
    /// </summary>
    private int AddStep(int number, string text, int y, int width)
    {
        const int markWidth = 34;
        var textWidth = Math.Max(200, width - markWidth);
        // The row height is at least PadTop (22 px), so a short one-line step still clears the 20
        // px number label drawn at y + 1.
        var height = Math.Max(PadTop, MeasureWrapped(text, Theme.Body, textWidth));

        _page.Controls.Add(new Label
        {
            Text = $"{number:00}",
            Font = Theme.SmallBold,
            ForeColor = Theme.Accent,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(26, 20),
            Location = new Point(0, y + 1),
            TextAlign = ContentAlignment.TopLeft,
        });
        _page.Controls.Add(new Label
        {
            Text = text,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(textWidth, height),
            Location = new Point(markWidth, y),
            TextAlign = ContentAlignment.TopLeft,
        });
        return y + height + 10;
    }

    /// <summary>
    /// If TutorialAssets.Load returns null, nothing is added and y comes back unchanged, so the
    /// chapter simply ends after its steps.
    /// </summary>
    private int AddFigure(Chapter chapter, int y, int width)
    {
        var image = TutorialAssets.Load(chapter.Image);
        if (image == null)
            return y;

        // Images are scaled down to fit but never enlarged. Example: a 1600×1000 image at width
        // 844 becomes 844 × (1000 × 844 / 1600) = 844×527 after integer division. An image 600 px
        // wide stays 600 px.
        var imageWidth = Math.Min(width, image.Width);
        // Math.Max keeps the height at least 1 px for an extremely wide image whose scaled height
        // would round to 0.
        var imageHeight = Math.Max(1, image.Height * imageWidth / image.Width);

        var frame = new RoundedPanel
        {
            Location = new Point(0, y),
            Size = new Size(imageWidth, imageHeight),
            SurroundColor = Theme.Canvas,
            FillColor = Theme.SurfaceMuted,
            BorderColor = Theme.Border,
            CornerRadius = 7,
        };

        // The picture is inset by 1 px on every side of the rounded frame, which leaves room for
        // the frame's border.
        var picture = new PictureBox
        {
            Image = image,
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Theme.SurfaceMuted,
            Cursor = Cursors.Hand,
            Location = new Point(1, 1),
            Size = new Size(imageWidth - 2, imageHeight - 2),
            TabStop = false,
        };
        picture.Click += (_, _) => OpenLargeView(chapter);
        frame.Controls.Add(picture);

        // The caption is wrapped at the image width rather than the page width, so it lines up
        // with the figure.
        var caption = chapter.Caption + "　（点击图片放大）";
        var captionHeight = MeasureWrapped(caption, Theme.Small, imageWidth);
        _page.Controls.Add(new Label
        {
            Text = caption,
            Font = Theme.Small,
            ForeColor = Theme.TextTertiary,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(imageWidth, captionHeight),
            Location = new Point(0, y + imageHeight + 10),
            TextAlign = ContentAlignment.TopLeft,
        });

        _page.Controls.Add(frame);
        // The next y is the figure height, the 10 px gap before the caption, the caption height
        // and an 18 px trailing gap.
        return y + imageHeight + 10 + captionHeight + 18;
    }

    internal static int ChapterCount => Chapters.Length;

    /// <summary>
    /// Counts _page's direct children: heading, intro, two labels per step, plus caption and frame
    /// when a figure loads. Example: five steps with a figure gives 1 + 1 + 10 + 2 = 14.
    /// </summary>
    internal int RenderedControlCount => _page.Controls.Count;
    internal void ShowChapterForDiagnostics(int index) => ShowChapter(index);

    internal void GoToChapter(int index) => ShowChapter(index);

    /// <summary>
    /// Clamps the same way ShowChapter does, so any int returns a title without throwing.
    /// </summary>
    internal static string ChapterTitleAt(int index) => Chapters[Math.Clamp(index, 0, Chapters.Length - 1)].Title;

    /// <summary>
    /// _chapter is always clamped by ShowChapter, so this indexer stays in range.
    /// </summary>
    internal string CurrentChapterTitleForDiagnostics => Chapters[_chapter].Title;

    /// <summary>
    /// Invalidating every child, forcing an immediate paint and draining the message queue lets
    /// pending layout and painting finish before the capture. DrawToBitmap uses the full window
    /// size, non-client area included. png is the output file path, and the bitmap is disposed
    /// after saving.
    /// </summary>
    internal void RenderPreview(string png)
    {
        Invalidate(true);
        Update();
        Application.DoEvents();
        using var bitmap = new Bitmap(Width, Height);
        this.RenderToBitmap(bitmap, new Rectangle(Point.Empty, new Size(Width, Height)));
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// The image is loaded again and wrapped in a new Bitmap, so the viewer gets its own copy
    /// rather than the one shown in the page's picture box. The viewer is modal to this window and
    /// is disposed when it closes.
    /// </summary>
    private void OpenLargeView(Chapter chapter)
    {
        var image = TutorialAssets.Load(chapter.Image);
        if (image == null)
            return;

        using var viewer = new ImageViewerForm(new Bitmap(image), chapter.Caption);
        viewer.ShowDialog(this);
    }

    /// <summary>教程章节：Image 为空时表示该章节没有配图。</summary>
    private sealed record Chapter(string Nav, string Title, string Intro, string[] Steps, string Image, string Caption);
}
