/*
 * The entry point. --uninstall removes the boot task and the auto-start entry. Otherwise the
 * program checks the licence and, when neither a licence nor an active trial lets it through, shows
 * the activation window; cancelling that exits. Past it a diagnostics flag runs the matching
 * SelfTest method and returns its exit code; otherwise the program keeps one running copy (a second
 * launch wakes the first and exits) and the main window runs until exit. The start-up flag marks a
 * launch from the Run key or the boot task.
 */
using PowerLogViewer.Licensing;
using PowerLogViewer.Models;
using PowerLogViewer.Services;
using PowerLogViewer.UI;

namespace PowerLogViewer;

internal static class Program
{
    /// <summary>诊断参数：参数名、用法说明与对应的 SelfTest 入口。</summary>
    private static readonly (string Flag, string Usage, Func<string[], int> Run)[] Diagnostics =
    [
        ("--self-test", "<报告文件> [天数=7]", a => SelfTest.Run(a[1], Number(a, 2, 7))),
        ("--ui-smoke-test", "<截图.png> [等待毫秒=2000] [天数=0]", a => SelfTest.RunUiSmokeTest(a[1], Number(a, 2, 2000), Number(a, 3, 0))),
        ("--property-dump", "<输出文件> [条数=20]", a => SelfTest.RunPropertyDump(a[1], Number(a, 2, 20))),
        ("--unit-tests", "<报告文件>", a => SelfTest.RunUnitTests(a[1])),
        ("--qr-dump", "<输出文件>", a => SelfTest.RunQrDump(a[1])),
        ("--license-ui-test", "<截图.png>", a => SelfTest.RunLicenseUiTest(a[1])),
        ("--mail-ui-test", "<截图.png>", a => SelfTest.RunMailUiTest(a[1])),
        ("--tutorial-shots", "<目录>", a => SelfTest.RunTutorialShots(a[1])),
        ("--tutorial-ui-test", "<目录>", a => SelfTest.RunTutorialUiTest(a[1])),
        ("--feedback-ui-test", "<截图.png>", a => SelfTest.RunFeedbackUiTest(a[1])),
        ("--trial-ui-test", "<目录>", a => SelfTest.RunTrialUiTest(a[1])),
        ("--custom-dev-shots", "<目录>", a => SelfTest.RunCustomDevShots(a[1])),
        ("--mail-html-dump", "<输出.html> [Boot|Shutdown]", a => SelfTest.RunMailHtmlDump(a[1],
            a.Length > 2 && Enum.TryParse<MailKind>(a[2], true, out var kind) ? kind : MailKind.Boot)),
        ("--shutdown-notify-test", "<报告文件>", a => SelfTest.RunShutdownNotifyTest(a[1])),
        ("--license-probe", "<报告文件>", a => SelfTest.RunLicenseProbe(a[1])),
        ("--dialog-test", "<截图.png>", a => SelfTest.RunDialogTest(a[1])),
    ];

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var flag = args.Length > 0 ? args[0] : string.Empty;

        if (flag == "--uninstall") return UninstallCleanup.Run();
        if (!PassLicenseGate()) return 0;

        foreach (var (name, usage, run) in Diagnostics)
        {
            if (flag != name) continue;
            if (args.Length < 2)
            {
                Console.Error.WriteLine($"用法：PowerLogViewer.exe {name} {usage}");
                return 2;
            }
            return run(args);
        }

        using var guard = SingleInstanceGuard.Acquire();
        if (!guard.IsFirstInstance)
        {
            guard.SignalExistingInstance();
            return 0;
        }

        using var form = new MainForm(launchedByAutoStart: flag == AutoStart.Flag);
        guard.ListenForActivation(form.BringToFrontFromSecondLaunch);
        Application.Run(form);
        return 0;
    }

    /// <summary>已付费或试用中直接放行；否则显示激活窗口，取消即退出。</summary>
    internal static bool PassLicenseGate()
    {
        using var gate = new LicenseGate();
        var check = Task.Run(() => gate.CheckAsync(default)).GetAwaiter().GetResult();
        if (TrialState.Decide(check.Valid, () => TrialState.Evaluate(LicenseGate.LoadCredential(), DateTime.Now) is { IsActive: true }))
            return true;

        using var activation = new ActivationForm(gate, check);
        return activation.ShowDialog() == DialogResult.OK;
    }

    private static int Number(string[] args, int index, int fallback) =>
        args.Length > index && int.TryParse(args[index], out var value) ? value : fallback;
}
