/*
 * Builds the Pro licensing screen around a LicenseManager passed in: offer text, a trial button,
 * purchase and order-lookup links, a license key box, and activate, refresh and deactivate
 * buttons. Each button is created through Add, so Update and Work can switch them all together.
 * Update derives button states and the status text from the manager's properties. Work wraps each
 * asynchronous license call: it locks the controls, runs the call, then calls Update and turns
 * LicenseException codes into messages. Failures when opening links or starting the trial show a
 * generic network message.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SnapTray.Licensing;

namespace SnapTray.UI;

internal sealed class ProWindow : Window
{
    private readonly LicenseManager license;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 12), Foreground = Theme.Muted };
    private readonly PasswordBox key = new() { MinHeight = 36,
        Padding = new Thickness(9), Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Holds every button made by Add, including the two recovery buttons that have no field, so
    /// Work can disable all of them during a call.
    /// </summary>
    private readonly List<Button> buttons = [];
    private readonly Button trial;
    private readonly Button buy;
    private readonly Button activate;
    private readonly Button refresh;
    private readonly Button deactivate;

    public ProWindow(LicenseManager license)
    {
        this.license = license;
        Title = "Valdenia Pro";
        Width = 620; Height = 640; MinWidth = 420; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        StackPanel panel = new() { Margin = new Thickness(24) };
        Content = new ScrollViewer { Background = Theme.Surface, Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        if (license.Configuration.Mode == "test")
        {
            Title += " [TEST]";
            panel.Children.Add(Theme.Text("测试模式：购买不会真实扣款，测试授权不能用于正式版。",
                14, true));
        }
        panel.Children.Add(Theme.Text("把截图整理成可分享的材料", 22, true));
        panel.Children.Add(Theme.Text("高级 PDF、网格拼图、图片外观、OCR 对照与搜索，以及 Windows 表格功能。", 14, false));
        panel.Children.Add(status);
        AutomationProperties.SetAutomationId(status, "ProStatus");
        WrapPanel offer = new();
        panel.Children.Add(offer);
        trial = Add(offer, "开启 14 天免费试用", () =>
        {
            // StartTrial is synchronous; true closes the window, false only refreshes the state,
            // and any exception shows the generic error without calling Update.
            try { if (license.StartTrial()) Close(); else Update(); }
            catch { ShowError(); }
        }, "StartProTrial", true);
        buy = Add(offer, "购买 Pro · US$19", () => Open(license.Configuration.PurchasePageUrl(L.Language)),
            "BuyPro");
        panel.Children.Add(Theme.Text(string.Format(
            L.T("无需账号或绑卡。一次付款，两端共用 {0} 个安装位置；已购 Pro 功能长期使用，含兼容与修复更新，不自动续费。"),
            ProductContract.Current.Offer.ActivationLimit), 13, false));
        panel.Children.Add(Theme.Text("同一台电脑的 Windows 和 Chrome 分别占一个位置；不同浏览器配置也分别计数。",
            12, false));
        TextBlock keyHeading = Theme.Text("已有许可证？粘贴后激活", 16, true);
        keyHeading.Margin = new Thickness(0, 24, 0, 0);
        panel.Children.Add(keyHeading);
        AutomationProperties.SetAutomationId(key, "ProLicenseKey");
        AutomationProperties.SetName(key, L.T("许可证"));
        panel.Children.Add(key);
        WrapPanel activation = new();
        panel.Children.Add(activation);
        activate = Add(activation, "激活本机", async () => await Work(async () =>
        {
            // The key is cleared only after activation succeeds; if it throws, the pasted key
            // stays in the box for a retry.
            await license.ActivateAsync(key.Password);
            key.Clear();
        }), "ActivatePro", true);
        refresh = Add(activation, "刷新授权", async () => await Work(
            () => license.RefreshAsync(true)), "RefreshPro");
        deactivate = Add(activation, "解除本机激活", async () =>
        {
            // Cancel leaves the license and the status text unchanged.
            if (MessageBox.Show(this, L.T("解除后可在另一台电脑激活，截图和文件会保留。"),
                "Valdenia Pro", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                await Work(() => license.DeactivateAsync());
        }, "DeactivatePro");
        WrapPanel recovery = new() { Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(recovery);
        Add(recovery, "查找购买邮件", () => Open(license.Configuration.CustomerPortalUrl),
            "RecoverPro");
        Add(recovery, "返回截图箱", Close, "ClosePro");
        panel.Children.Add(Theme.Text(
            "购买后从邮件复制许可证。找不到时，可用付款邮箱查找订单；不需要创建 Valdenia 账号。", 13, false));
        Update();
    }

    private Button Add(Panel parent, string text, Action action, string id, bool primary = false)
    {
        Button button = Theme.Button(text, action, id, primary);
        parent.Children.Add(button);
        buttons.Add(button);
        return button;
    }

    private void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler; a failure shows the
            // generic error.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true });
        }
        catch { ShowError(); }
    }

    private void Update()
    {
        // Every button is enabled first and only the five named ones are narrowed, so the two
        // recovery buttons are always enabled after Update. Trial needs no trial started, no
        // revocation and no grant; buy and activate need a ready configuration; buy is hidden once
        // a grant exists and Pro is usable.
        foreach (Button button in buttons) button.IsEnabled = true;
        trial.IsEnabled = !license.TrialStarted && !license.Revoked && license.Grant == null;
        buy.IsEnabled = activate.IsEnabled = license.Configuration.Ready;
        buy.Visibility = license.CanUsePro && license.Grant != null
            ? Visibility.Collapsed : Visibility.Visible;
        refresh.IsEnabled = deactivate.IsEnabled = license.Grant != null
            && license.Configuration.Ready;
        // The branches run in priority order: revoked, grant, active trial (CanUsePro without a
        // grant), then trial started or not. If TrialEnds is null, the trial line ends after its
        // label.
        if (license.Revoked) status.Text = L.T("此许可证已停用，基础功能和已有文件仍可使用。");
        else if (license.Grant != null) status.Text = L.T("Pro 已激活") + "\n" +
            L.T("已购 Pro 功能长期可用。");
        else if (license.CanUsePro) status.Text = L.T("Pro 试用中，结束时间") + " " +
            license.TrialEnds?.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        else status.Text = license.TrialStarted
            ? L.T("试用已结束或当前时间不正确，基础功能和已有文件仍可使用。")
            : L.T("点击开启试用后才开始计时。");
        // An unreadable store replaces any earlier status, and the not-ready note is appended
        // after that.
        if (license.StorageUnreadable) status.Text = L.T("无法读取本机授权记录，请重新激活；已有文件不受影响。");
        if (!license.Configuration.Ready) status.Text += "\n\n" +
            L.T("此候选版本尚未接入收款，可先体验试用流程。");
    }

    private void ShowError() =>
        status.Text = L.T("操作未完成，请检查网络后重试。已有授权不会因断网丢失。");

    private async Task Work(Func<Task> action)
    {
        // Disabling all buttons and the key box while a call runs keeps a second license call from
        // starting.
        foreach (Button button in buttons) button.IsEnabled = false;
        key.IsEnabled = false;
        status.Text = L.T("正在处理，请稍候…");
        try
        {
            await action();
            Update();
        }
        catch (LicenseException error)
        {
            // Update runs before the message is set; otherwise it would overwrite the text. Codes
            // not listed fall back to the generic network message.
            Update();
            status.Text = L.T(error.Code switch
            {
                "payment_pending" => "付款记录尚未到达，请确认购买邮件后稍后重试。",
                "activation_pending" => "正在确认上次激活结果，请稍后重试或联系订单中的支持方式。",
                "device_limit" => "安装位置已满，请先解除一个旧位置的激活。",
                "license_inactive" => "此许可证已停用，基础功能和已有文件仍可使用。",
                "invalid_key" => "请粘贴购买邮件中的完整许可证。",
                _ => "操作未完成，请检查网络后重试。已有授权不会因断网丢失。",
            });
        }
        catch { Update(); ShowError(); }
        finally { key.IsEnabled = true; }
    }
}
