/*
 * Runs the desktop window that talks to a background service over an admin pipe: it collects the
 * Windows password, shows pairing QR codes, lists paired phones, manages the license and update
 * cards, and keeps a tray icon. At startup, GET_STATUS decides whether the first-run wizard or the
 * main view appears, and RefreshStatusAsync repaints every status panel from that same reply. Four
 * DispatcherTimers hold shared state: QR countdown, new-device polling in wizard step 2, toast
 * hiding, and auto-activation polling after the purchase page opens. Closing the window only hides
 * it to the tray; the tray Exit item sets _reallyExiting first so shutdown can proceed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AirTouch.App.Localization;
using AirTouch.Shared;
using WinForms = System.Windows.Forms;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingGraphicsUnit = System.Drawing.GraphicsUnit;
using DrawingSystemIcons = System.Drawing.SystemIcons;

namespace AirTouch.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shorthand for a localized string lookup by key; Tf does the same with format arguments, so
    /// every user-facing text follows the current language.
    /// </summary>
    private static string T(string key) => LocalizationManager.Get(key);
    private static string Tf(string key, params object[] args) => LocalizationManager.Format(key, args);

    /// <summary>
    /// The tray icon and its three menu items are kept as fields so ApplyDynamicLocalizedTexts can
    /// retranslate them after a language switch.
    /// </summary>
    private readonly WinForms.NotifyIcon _trayIcon;
    private readonly WinForms.ToolStripMenuItem _trayItemOpen;
    private readonly WinForms.ToolStripMenuItem _trayItemAdd;
    private readonly WinForms.ToolStripMenuItem _trayItemExit;

    /// <summary>
    /// Counts down the pairing QR lifetime one second at a time, using _qrRemainingSec.
    /// </summary>
    private readonly DispatcherTimer _qrTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Polls the service every two seconds while wizard step 2 is shown, so a phone that pairs
    /// moves the wizard to step 3.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Hides the toast banner 2.6 seconds after the latest ShowToast call.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.6) };

    /// <summary>
    /// Current wizard page, 1 to 3; ApplyDynamicLocalizedTexts reads it to relabel the primary
    /// button after a language change.
    /// </summary>
    private int _wizardStep = 1;

    /// <summary>
    /// Last pairing URIs built for the wizard and for the add-device modal; empty until a QR
    /// request succeeds, which the copy handlers check before touching the clipboard.
    /// </summary>
    private string _latestWizardUri = string.Empty;
    private string _latestModalUri = string.Empty;

    /// <summary>
    /// Remaining 5-second polls after the purchase page opens; 120 ticks give about ten minutes of
    /// checking for a Pro activation.
    /// </summary>
    private int _autoActivateTicksRemaining;
    private readonly DispatcherTimer _autoActivateTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set only by the tray Exit item; while false, OnClosing cancels the close and hides the
    /// window to the tray.
    /// </summary>
    private bool _reallyExiting;

    private int _qrRemainingSec;
    /// <summary>
    /// Device count from the last status render or poll; PollForNewDeviceAsync compares against it
    /// to spot a newly paired phone.
    /// </summary>
    private int _knownDeviceCount;
    private bool _pwdVisible;
    /// <summary>
    /// Tracks the last status result; it picks between the refresh and repair actions on the
    /// service button.
    /// </summary>
    private bool _isServiceOnline;
    /// <summary>
    /// Re-entry guard for RepairAndStartServiceAsync; it also keeps UpdateServiceActionButton from
    /// overwriting the "starting" label mid-repair.
    /// </summary>
    private bool _isRepairingService;
    /// <summary>
    /// True while the language list is being rebuilt, so the selection events raised by that
    /// rebuild are ignored.
    /// </summary>
    private bool _isUpdatingLanguageSelector;

    // Pro purchase and release download URLs; the service may override them.
    private string _proWebUrl = AirTouchConstants.ProWebUrl;
    /// <summary>
    /// Replaced by a non-empty update_url from the entitlement data when an update is offered.
    /// </summary>
    private string _updateDownloadUrl = "https://vendor.example";

    // 完整激活码（UI 只显示脱敏版，但将码保存在内存供用户复制到其他电脑启用）
    private string _activeLicenseKey = "";

    /// <summary>
    /// Builds the tray, language selector and timer handlers; the first status query waits for
    /// Loaded, so the view choice runs after the XAML tree exists.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        var user = Environment.UserName;
        var domain = Environment.UserDomainName;
        // The avatar shows the first letter of the user name, uppercased, for example "alice"
        // gives "A"; an empty name falls back to "U".
        AvatarText.Text = string.IsNullOrEmpty(user) ? "U" : user[..1].ToUpperInvariant();
        AccountDisplayName.Text = domain + @"\" + user;

        // ── System tray ──
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = T("Str_TrayTooltip"),
            Icon = LoadAppTrayIcon(),
            Visible = true
        };
        // The menu font is sized in pixels from the window DPI, because WinForms menus do not
        // follow WPF scaling by themselves.
        var trayMenu = new WinForms.ContextMenuStrip
        {
            ShowImageMargin = false,
            Padding = new WinForms.Padding(4, 4, 4, 4),
            Font = CreateScaledTrayMenuFont()
        };
        // The font is rebuilt on each opening so a DPI change since the last opening takes effect;
        // the replaced font is disposed to release its GDI handle.
        trayMenu.Opening += (_, _) =>
        {
            var old = trayMenu.Font;
            trayMenu.Font = CreateScaledTrayMenuFont();
            old?.Dispose();
        };
        _trayItemOpen = new WinForms.ToolStripMenuItem(T("Str_TrayOpen"), null, (_, _) => ShowFromTray())
        {
            Padding = new WinForms.Padding(8, 5, 16, 5)
        };
        // Add Phone restores the window, switches to the main view even from the wizard, and then
        // opens the pairing modal over it.
        _trayItemAdd = new WinForms.ToolStripMenuItem(T("Str_TrayAddPhone"), null, (_, _) =>
        {
            ShowFromTray();
            EnterMainView();
            OpenAddDeviceModalAsync();
        })
        {
            Padding = new WinForms.Padding(8, 5, 16, 5)
        };
        // Exit raises _reallyExiting before Shutdown so OnClosing does not cancel the close and
        // hide the window again; the icon is hidden and disposed so it does not linger in the
        // notification area.
        _trayItemExit = new WinForms.ToolStripMenuItem(T("Str_TrayExit"), null, (_, _) =>
        {
            _reallyExiting = true;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Application.Current.Shutdown();
        })
        {
            Padding = new WinForms.Padding(8, 5, 16, 5)
        };
        trayMenu.Items.Add(_trayItemOpen);
        trayMenu.Items.Add(_trayItemAdd);
        trayMenu.Items.Add(new WinForms.ToolStripSeparator());
        trayMenu.Items.Add(_trayItemExit);
        _trayIcon.ContextMenuStrip = trayMenu;
        // Double-clicking the tray icon restores the window, the same as the Open menu item.
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // ── 多语言支持初始化 ──
        PopulateLanguageSelector();
        // Translatable texts set in code are applied once here, and again after each language
        // change through OnLanguageChanged.
        ApplyDynamicLocalizedTexts();
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        // Each tick removes one second and shows minutes and seconds; for example 125 becomes 124,
        // shown with 2 and 4. At zero the label switches to the expired text and the timer stops
        // itself.
        _qrTimer.Tick += (_, _) =>
        {
            if (_qrRemainingSec > 0)
            {
                _qrRemainingSec--;
                WizardQrTimer.Text = Tf("Str_QrExpires", _qrRemainingSec / 60, _qrRemainingSec % 60);
            }
            else
            {
                WizardQrTimer.Text = T("Str_QrExpired");
                _qrTimer.Stop();
            }
        };
        // PollForNewDeviceAsync catches its own errors, so an awaited failure cannot escape this
        // async tick handler.
        _pollTimer.Tick += async (_, _) => await PollForNewDeviceAsync();
        _toastTimer.Tick += (_, _) =>
        {
            ToastBanner.Visibility = Visibility.Collapsed;
            _toastTimer.Stop();
        };
        // Each tick uses one unit of _autoActivateTicksRemaining until the budget runs out or Pro
        // is detected.
        _autoActivateTimer.Tick += async (_, _) => await PollAutoActivationAsync();

        Loaded += async (_, _) => await InitializeViewAsync();
        // Each activation of the window re-queries the service, so status set while the window was
        // hidden or unfocused is refreshed.
        Activated += (_, _) => RefreshStatusAsync();
    }

    // ═══════════════════ 多语言支持 ═══════════════════

    private void PopulateLanguageSelector()
    {
        // Clearing the items and setting SelectedIndex both raise SelectionChanged; the flag makes
        // OnLanguageSelectionChanged skip them so a rebuild cannot re-apply a language.
        _isUpdatingLanguageSelector = true;
        LanguageComboBox.Items.Clear();

        // Defaults to the first entry when no option code matches the saved preference, compared
        // without regard to case.
        var selectedIndex = 0;
        for (int i = 0; i < LocalizationManager.SupportedLanguages.Count; i++)
        {
            var option = LocalizationManager.SupportedLanguages[i];
            // The "auto" option is shown with a translated label, since its text depends on the
            // current language; other options keep their own display names.
            string displayName = option.Code == "auto" ? T("Str_LanguageSystem") : option.DisplayName;

            LanguageComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = displayName,
                Tag = option.Code
            });

            if (string.Equals(option.Code, LocalizationManager.SelectedPreference, StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = i;
            }
        }

        LanguageComboBox.SelectedIndex = selectedIndex;
        _isUpdatingLanguageSelector = false;
    }

    /// <summary>
    /// Only user-driven changes reach ApplyLanguage; the item's Tag holds the language code set in
    /// PopulateLanguageSelector.
    /// </summary>
    private void OnLanguageSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isUpdatingLanguageSelector) return;
        if (LanguageComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string code)
        {
            LocalizationManager.ApplyLanguage(code, true);
        }
    }

    /// <summary>
    /// Invoke runs the refresh on the UI thread, because the LanguageChanged event may be raised
    /// from another thread.
    /// </summary>
    private void OnLanguageChanged()
    {
        // 确保在 UI 线程执行刷新
        Dispatcher.Invoke(() =>
        {
            PopulateLanguageSelector();
            ApplyDynamicLocalizedTexts();
            // 刷新状态区副标题、按钮等动态翻译
            RefreshStatusAsync();
        });
    }

    /// <summary>
    /// Sets the texts that are assembled in code rather than bound in XAML, including the
    /// right-to-left layout switch and the step-dependent wizard button.
    /// </summary>
    private void ApplyDynamicLocalizedTexts()
    {
        // 全局布局方向支持（阿拉伯语等）
        FlowDirection = LocalizationManager.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Wizard 第一步
        AccountDisplayMeta.Text = T("Str_Wiz1AccountMeta") + Environment.MachineName;

        // Tray
        _trayIcon.Text = T("Str_TrayTooltip");
        _trayItemOpen.Text = T("Str_TrayOpen");
        _trayItemAdd.Text = T("Str_TrayAddPhone");
        _trayItemExit.Text = T("Str_TrayExit");

        // 眼睛切换按钮
        PwdEyeBtn.Content = _pwdVisible ? T("Str_PwdEyeHide") : T("Str_PwdEyeShow");

        // 向导标签
        WizardStepLabel.Text = string.Format(T("Str_WizStepLabel"), _wizardStep);

        // 主按钮与底部提示
        BtnWizardPrimary.Content = _wizardStep switch
        {
            1 => T("Str_BtnVerifyContinue"),
            2 => T("Str_WizFooterWaiting"),
            3 => T("Str_BtnEnterMain"),
            _ => T("Str_BtnContinue")
        };

        // 主按钮与向导的翻译同步
        UpdateServiceActionButton();
    }

    /// <summary>
    /// RefreshStatusAsync returns true only when the service replied and already holds a saved
    /// credential; anything else starts the wizard at step 1.
    /// </summary>
    private async Task InitializeViewAsync()
    {
        var ready = await RefreshStatusAsync();
        if (!ready)
        {
            EnterWizardStep(1);
        }
        else
        {
            EnterMainView();
        }
    }

    /// <summary>
    /// Shows one wizard page and hides the main view and pairing modal; step bars up to the current
    /// step use the accent brush. Step 2 starts QR generation and device polling, and every other
    /// step stops both timers.
    /// </summary>
    private void EnterWizardStep(int step)
    {
        _wizardStep = step;
        MainRoot.Visibility = Visibility.Collapsed;
        WizardRoot.Visibility = Visibility.Visible;
        PairModal.Visibility = Visibility.Collapsed;

        WizardStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        var accent = (Brush)FindResource("AccentBrush");
        // A black brush at alpha 26 of 255, about 10 percent opacity, marks step bars not reached
        // yet.
        var hair = new SolidColorBrush(System.Windows.Media.Color.FromArgb(26, 0, 0, 0));
        StepBar1.Background = accent;
        StepBar2.Background = step >= 2 ? accent : hair;
        StepBar3.Background = step >= 3 ? accent : hair;

        WizardStepLabel.Text = Tf("Str_WizStepLabel", step);
        BtnWizardBack.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        BtnWizardSkipToMain.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        BtnWizardPrimary.Content = step switch
        {
            1 => T("Str_BtnVerifyContinue"),
            2 => T("Str_WizFooterWaiting"),
            _ => T("Str_BtnEnterMain")
        };

        if (step == 1)
        {
            // Focus is deferred to Input priority so the password box gets it after the visibility
            // changes above are processed.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (_pwdVisible) WizardPwdVisibleBox.Focus();
                else WizardPwdBox.Focus();
            });
        }

        if (step == 2)
        {
            // Started without awaiting, so device polling begins while the QR is still being
            // requested.
            GenerateWizardQrAsync();
            _pollTimer.Start();
        }
        else
        {
            _pollTimer.Stop();
            _qrTimer.Stop();
        }
    }

    /// <summary>
    /// Both wizard timers stop here, so leaving step 2 for the main view ends polling and the
    /// countdown.
    /// </summary>
    private void EnterMainView()
    {
        _pollTimer.Stop();
        _qrTimer.Stop();
        WizardRoot.Visibility = Visibility.Collapsed;
        MainRoot.Visibility = Visibility.Visible;
        RefreshStatusAsync();
    }

    /// <summary>
    /// The plain TextBox and the PasswordBox swap visibility, and the text is copied across on each
    /// switch so both keep the same password.
    /// </summary>
    private void OnTogglePwdVisibility(object sender, RoutedEventArgs e)
    {
        _pwdVisible = !_pwdVisible;
        if (_pwdVisible)
        {
            WizardPwdVisibleBox.Text = WizardPwdBox.Password;
            WizardPwdVisibleBox.Visibility = Visibility.Visible;
            WizardPwdBox.Visibility = Visibility.Collapsed;
            PwdEyeBtn.Content = T("Str_PwdEyeHide");
        }
        else
        {
            WizardPwdBox.Password = WizardPwdVisibleBox.Text;
            WizardPwdBox.Visibility = Visibility.Visible;
            WizardPwdVisibleBox.Visibility = Visibility.Collapsed;
            PwdEyeBtn.Content = T("Str_PwdEyeShow");
        }
    }

    /// <summary>
    /// Enter in either password box counts as a primary button press; marking it handled stops the
    /// key from going further.
    /// </summary>
    private void OnWizardPwdKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            OnWizardPrimaryClick(sender, e);
        }
    }

    /// <summary>
    /// Step 1 checks the password against the local Windows account before sending it to the
    /// service with SAVE_CREDENTIAL; any other step just opens the main view.
    /// </summary>
    private async void OnWizardPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (_wizardStep == 1)
        {
            var pwd = _pwdVisible ? WizardPwdVisibleBox.Text : WizardPwdBox.Password;
            if (string.IsNullOrEmpty(pwd))
            {
                WizardPwdError.Text = T("Str_ErrPwdEmpty");
                WizardPwdError.Visibility = Visibility.Visible;
                return;
            }
            var domain = Environment.UserDomainName;
            var user = Environment.UserName;
            // A rejected password never reaches the service; the validator's error text is shown
            // in the message.
            if (!WindowsAccountValidator.VerifyPassword(domain, user, pwd, out var err))
            {
                WizardPwdError.Text = Tf("Str_ErrPwdInvalid", err);
                WizardPwdError.Visibility = Visibility.Visible;
                return;
            }

            WizardPwdError.Visibility = Visibility.Collapsed;
            BtnWizardRepairSvc.Visibility = Visibility.Collapsed;
            try
            {
                var response = await AdminPipeClient.SendAsync("SAVE_CREDENTIAL", new { domain, username = user, password = pwd });
                // Both boxes are cleared once the service answers, whether it accepted or refused,
                // so the password does not stay in the UI.
                WizardPwdBox.Clear();
                WizardPwdVisibleBox.Clear();
                if (!response.Ok)
                {
                    ShowToast(Tf("Str_ErrSaveFailed", response.Error));
                    return;
                }
                ShowToast(T("Str_ToastCredSaved"));
                EnterWizardStep(2);
            }
            catch (Exception ex)
            {
                WizardPwdError.Text = Tf("Str_ErrSvcConnect", ex.Message);
                WizardPwdError.Visibility = Visibility.Visible;
                BtnWizardRepairSvc.Visibility = Visibility.Visible;
            }
        }
        else
        {
            EnterMainView();
        }
    }

    private void OnWizardBackClick(object sender, RoutedEventArgs e) => EnterWizardStep(1);
    private void OnEnterMainClick(object sender, RoutedEventArgs e) => EnterMainView();
    private async void OnRefreshWizardQr(object sender, RoutedEventArgs e) => await GenerateWizardQrAsync();
    private void OnCopyWizardUri(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_latestWizardUri))
        {
            ShowToast(T("Str_ToastQrNotReady"));
            return;
        }
        CopyTextSafely(_latestWizardUri, T("Str_ToastLinkCopied"));
    }

    /// <summary>
    /// Fills the wizard QR, verify code, LAN and Bluetooth hints, then restarts the 180-second
    /// countdown; when the request fails nothing changes and the old QR stays up.
    /// </summary>
    private async Task GenerateWizardQrAsync()
    {
        var payload = await RequestQrFromServiceAsync();
        if (payload is null) return;
        _latestWizardUri = payload.Value.uri;
        WizardQrImage.Source = QrRenderer.RenderToBitmapImage(payload.Value.uri, 8);
        WizardVerifyCode.Text = FormatVerifyCode(payload.Value.verifyCode);
        WizardLanHint.Text = Tf("Str_LanHint", payload.Value.lanEndpoint);
        WizardBtHint.Text = string.IsNullOrWhiteSpace(payload.Value.btMac)
            ? T("Str_BtHintOff")
            : Tf("Str_BtHintOn", payload.Value.btMac);
        _qrRemainingSec = 180;
        // Shows 3:00 at once, since the timer's first tick only fires a second later.
        WizardQrTimer.Text = Tf("Str_QrExpires", 3, 0);
        _qrTimer.Start();
    }

    /// <summary>
    /// Detects a new pairing by comparing the device array length with _knownDeviceCount; for
    /// example, known 1 and a reply with 2 devices shows devs[1]'s name on step 3. Errors and
    /// failed replies are ignored so the next tick tries again.
    /// </summary>
    private async Task PollForNewDeviceAsync()
    {
        try
        {
            var response = await AdminPipeClient.SendAsync("GET_STATUS");
            if (!response.Ok || response.Data is null) return;
            // The reply data is serialized with the protocol options and parsed again, so the
            // snake_case properties can be read through JsonElement.
            using var json = JsonDocument.Parse(JsonSerializer.Serialize(response.Data, ProtocolJson.Options));
            if (json.RootElement.TryGetProperty("devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
            {
                var count = devs.GetArrayLength();
                if (count > _knownDeviceCount)
                {
                    // Updating the count first stops the same device from triggering step 3 on the
                    // next tick.
                    _knownDeviceCount = count;
                    var last = devs[count - 1];
                    var name = last.GetProperty("device_name").GetString() ?? T("Str_DefaultPhoneName");
                    WizardSuccessDesc.Text = Tf("Str_Wiz3DescDevice", name);
                    EnterWizardStep(3);
                }
            }
        }
        catch
        {
            // swallow
        }
    }

    /// <summary>
    /// Checked events can fire during InitializeComponent before all tab panels are assigned, so
    /// the handler waits until they exist.
    /// </summary>
    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        if (TabDevices is null || TabSettings is null || TabSecurity is null) return;
        TabDevices.Visibility = NavDevices.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TabSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TabSecurity.Visibility = NavSecurity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnOpenAddDeviceModal(object sender, RoutedEventArgs e) => await OpenAddDeviceModalAsync();
    private async void OnRefreshModalQr(object sender, RoutedEventArgs e) => await LoadModalQrAsync();
    /// <summary>
    /// Closing the modal refreshes status so a device paired from it appears in the device list.
    /// </summary>
    private void OnCloseAddDeviceModal(object sender, RoutedEventArgs e)
    {
        PairModal.Visibility = Visibility.Collapsed;
        RefreshStatusAsync();
    }

    private void OnCopyModalUri(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_latestModalUri))
        {
            ShowToast(T("Str_ToastQrNotReady"));
            return;
        }
        CopyTextSafely(_latestModalUri, T("Str_ToastLinkCopied"));
    }

    /// <summary>
    /// The modal is shown first, then filled when the QR request finishes.
    /// </summary>
    private async Task OpenAddDeviceModalAsync()
    {
        PairModal.Visibility = Visibility.Visible;
        await LoadModalQrAsync();
    }

    /// <summary>
    /// Same request as the wizard QR, but writes to the modal's controls and has no expiry
    /// countdown.
    /// </summary>
    private async Task LoadModalQrAsync()
    {
        var payload = await RequestQrFromServiceAsync();
        if (payload is null) return;
        _latestModalUri = payload.Value.uri;
        ModalQrImage.Source = QrRenderer.RenderToBitmapImage(payload.Value.uri, 8);
        ModalQrCode.Text = Tf("Str_ModalCode", FormatVerifyCode(payload.Value.verifyCode));
        ModalQrLan.Text = Tf("Str_LanHint", payload.Value.lanEndpoint);
        ModalQrBt.Text = string.IsNullOrWhiteSpace(payload.Value.btMac)
            ? T("Str_BtHintOff")
            : Tf("Str_BtHintOn", payload.Value.btMac);
    }

    private void OnUpdatePasswordClick(object sender, RoutedEventArgs e) => EnterWizardStep(1);

    /// <summary>
    /// The same button refreshes status while the service is online and repairs it while it is
    /// offline.
    /// </summary>
    private async void OnServiceActionClick(object sender, RoutedEventArgs e)
    {
        if (_isServiceOnline)
        {
            await RefreshStatusAsync();
            ShowToast(T("Str_ToastStatusRefreshed"));
            return;
        }

        await RepairAndStartServiceAsync();
    }

    private async void OnRepairServiceClick(object sender, RoutedEventArgs e)
    {
        await RepairAndStartServiceAsync();
    }

    /// <summary>
    /// Runs install-service.cmd from the app folder when it exists, otherwise starts the service
    /// with sc through cmd; both run elevated. The flag and the disabled buttons block a second run
    /// until this one finishes.
    /// </summary>
    private async Task RepairAndStartServiceAsync()
    {
        if (_isRepairingService) return;
        _isRepairingService = true;
        BtnSvcAction.IsEnabled = false;
        BtnSvcAction.Content = T("Str_ServiceStarting");
        BtnWizardRepairSvc.IsEnabled = false;
        BtnWizardRepairSvc.Content = T("Str_ServiceStarting");

        try
        {
            var installer = Path.Combine(AppContext.BaseDirectory, "install-service.cmd");
            // The "runas" verb only works with UseShellExecute set, which is why both start infos
            // enable it.
            var startInfo = !File.Exists(installer)
                ? new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c sc start AirTouchService",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                }
                : new ProcessStartInfo
                {
                    FileName = installer,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

            // Process.Start may return null, so the wait is skipped in that case.
            using var proc = Process.Start(startInfo);
            if (proc is not null)
            {
                await proc.WaitForExitAsync();
            }

            // A short pause gives the started service time to open its pipe before the status
            // query.
            await Task.Delay(800);
            await RefreshStatusAsync();

            if (_isServiceOnline)
            {
                WizardPwdError.Visibility = Visibility.Collapsed;
                BtnWizardRepairSvc.Visibility = Visibility.Collapsed;
                ShowToast(T("Str_ToastSvcStartedSuccess"));
            }
            else
            {
                ShowToast(T("Str_ToastSvcStartRequested"));
            }
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt
            ShowToast(T("Str_ToastUacCancelled"));
        }
        catch (Exception ex)
        {
            // Any other start or wait failure reports its message in a toast.
            ShowToast(Tf("Str_ToastSvcStartFailed", ex.Message));
        }
        finally
        {
            _isRepairingService = false;
            BtnSvcAction.IsEnabled = true;
            BtnWizardRepairSvc.IsEnabled = true;
            BtnWizardRepairSvc.Content = T("Str_BtnRepairAndStart");
            // Runs after the flag is cleared; otherwise UpdateServiceActionButton would return
            // early and leave the "starting" label.
            UpdateServiceActionButton();
        }
    }

    /// <summary>
    /// Skipped during a repair, so RefreshStatusAsync inside the repair cannot replace the
    /// "starting" label.
    /// </summary>
    private void UpdateServiceActionButton()
    {
        if (_isRepairingService) return;

        if (_isServiceOnline)
        {
            BtnSvcAction.Content = T("Str_BtnRefreshStatus");
            BtnSvcAction.Style = (Style)FindResource("FluentButton");
        }
        else
        {
            BtnSvcAction.Content = T("Str_BtnRepairAndStart");
            BtnSvcAction.Style = (Style)FindResource("FluentPrimaryButton");
        }
    }

    private async void OnResetAllClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var response = await AdminPipeClient.SendAsync("RESET_ALL");
            if (response.Ok)
            {
                _knownDeviceCount = 0;
                ShowToast(T("Str_ToastResetDone"));
                EnterWizardStep(1);
            }
            else
            {
                ShowToast(Tf("Str_ToastResetFailed", response.Error));
            }
        }
        catch (Exception ex)
        {
            ShowToast(Tf("Str_ToastResetFailed", ex.Message));
        }
    }

    /// <summary>
    /// Queries GET_STATUS and repaints the service, LAN, Bluetooth, settings, credential, license
    /// and device areas. host, port, has_credential and cp_connected are read with GetProperty, so
    /// a reply missing any of them throws and ends in the offline state. The result is
    /// has_credential, which InitializeViewAsync uses to pick wizard or main view.
    /// </summary>
    private async Task<bool> RefreshStatusAsync()
    {
        try
        {
            var response = await AdminPipeClient.SendAsync("GET_STATUS");
            if (!response.Ok || response.Data is null)
            {
                SetOfflineStatus();
                return false;
            }

            using var json = JsonDocument.Parse(JsonSerializer.Serialize(response.Data, ProtocolJson.Options));
            var root = json.RootElement;
            var host = root.GetProperty("host").GetString() ?? Environment.MachineName;
            var port = root.GetProperty("port").GetInt32();
            var hasCredential = root.GetProperty("has_credential").GetBoolean();
            var cpConnected = root.GetProperty("cp_connected").GetBoolean();
            // Only the first listed IP is used; with no IPs the value falls back to the loopback
            // address, which the LAN section treats as no LAN.
            var firstLanIp = root.TryGetProperty("ips", out var ipsEl) && ipsEl.GetArrayLength() > 0
                ? ipsEl[0].GetString() ?? "127.0.0.1"
                : "127.0.0.1";
            var btAvailable = root.TryGetProperty("bt_available", out var btAvailEl) && btAvailEl.GetBoolean();
            var btMac = root.TryGetProperty("bt_mac", out var macEl) && macEl.ValueKind == JsonValueKind.String
                ? macEl.GetString()
                : null;
            // A channel of 0, either missing or reported, makes the Bluetooth text omit the
            // channel number.
            var btChannel = root.TryGetProperty("bt_channel", out var chEl) ? chEl.GetInt32() : 0;
            var autoLockCount = root.TryGetProperty("auto_lock_active_count", out var alEl) ? alEl.GetInt32() : 0;

            var okBrush = (Brush)FindResource("SuccessBrush");
            var secondaryBrush = (Brush)FindResource("TextSecondary");
            var disabledBrush = (Brush)FindResource("TextDisabled");

            // The service is marked online before the rest is painted, so the action button shows
            // the refresh state.
            _isServiceOnline = true;
            UpdateServiceActionButton();
            SvcStatusDot.Fill = okBrush;
            var cpText = cpConnected ? T("Str_CpConnected") : T("Str_CpStandby");
            var autoLockText = autoLockCount > 0 ? T("Str_AutoLockGuard") : string.Empty;
            LocalSvcDetailText.Text = Tf("Str_SvcRunningDetail", host, cpText, autoLockText);

            // ── 本机局域网 ──
            var lanActive = firstLanIp != "127.0.0.1";
            LanStatusDot.Fill = lanActive ? okBrush : disabledBrush;
            LocalLanText.Text = lanActive
                ? Tf("Str_LanActiveDetail", firstLanIp, port)
                : Tf("Str_LanInactiveDetail", port);
            LocalLanBadge.Text = lanActive ? T("Str_BadgeListening") : T("Str_BadgeNoLan");
            LocalLanBadge.Foreground = lanActive ? okBrush : secondaryBrush;

            // ── 蓝牙 ──
            BtStatusDot.Fill = btAvailable ? okBrush : disabledBrush;
            // Bluetooth counts as ready only when it is available and a MAC address was reported.
            if (btAvailable && !string.IsNullOrWhiteSpace(btMac))
            {
                LocalBtText.Text = btChannel > 0
                    ? Tf("Str_BtReadyChannel", btMac, btChannel)
                    : Tf("Str_BtReadyListening", btMac);
                LocalBtBadge.Text = T("Str_BadgeReady");
                LocalBtBadge.Foreground = okBrush;
            }
            else
            {
                LocalBtText.Text = T("Str_BtUnavailableDetail");
                LocalBtBadge.Text = T("Str_BadgeOff");
                LocalBtBadge.Foreground = secondaryBrush;
            }

            // ── 系统设置 ──
            SettingsPortText.Text = port.ToString();
            SettingsBtStatus.Text = btAvailable ? T("Str_BadgeReady") : T("Str_BadgeOff");
            SettingsBtStatus.Foreground = btAvailable ? okBrush : secondaryBrush;
            SettingsBtDesc.Text = btAvailable && !string.IsNullOrWhiteSpace(btMac)
                ? Tf("Str_SettingsBtDescOn", btMac)
                : T("Str_SettingsBtDescOff");

            // ── 安全凭据 ──
            SecCredTitle.Text = hasCredential ? Tf("Str_CredSavedTitle", Environment.UserName) : T("Str_CredMissingTitle");
            SecCpStatus.Text = cpConnected ? T("Str_CpStatusConnected") : T("Str_CpStatusStandby");

            // ── 商业化授权与强化功能区块 ──
            RenderEntitlementSection(root);

            // ── 设备列表 ──
            RenderDeviceCards(root);

            // Returning the credential flag rather than true keeps an online service with no saved
            // password in the wizard.
            return hasCredential;
        }
        catch
        {
            SetOfflineStatus();
            return false;
        }
    }
    /// <summary>
    /// Copies the full key held in memory; the UI only ever shows the masked form.
    /// </summary>
    private void OnCopyLicenseKeyClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_activeLicenseKey))
        {
            ShowToast("当前未找到可复制的激活码");
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(_activeLicenseKey);
            ShowToast("已复制完整激活码，可直接粘贴到其他电脑的 AirTouch 设置页启用");
        }
        catch
        {
            ShowToast("复制失败，请稍后重试");
        }
    }

    /// <summary>
    /// Returns without changing anything when the status has no entitlement object, so the panels
    /// and the stored key keep their previous values. Otherwise it switches between the activated
    /// and free panels and shows or hides the update card.
    /// </summary>
    private void RenderEntitlementSection(JsonElement root)
    {
        if (!root.TryGetProperty("entitlement", out var e) || e.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // 保存完整激活码供复制
        _activeLicenseKey = root.TryGetProperty("active_license_key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String
            ? keyEl.GetString() ?? ""
            : "";

        var isPro = e.TryGetProperty("is_pro", out var isProEl) && isProEl.GetBoolean();
        if (e.TryGetProperty("pro_url", out var proUrlEl))
        {
            var candidate = proUrlEl.GetString();
            // An empty or missing pro_url keeps the previous purchase address.
            if (!string.IsNullOrEmpty(candidate)) _proWebUrl = candidate;
        }

        if (isPro)
        {
            // Pro is already active, so polling for automatic activation stops.
            _autoActivateTimer.Stop();
            LicenseUnactivatedPanel.Visibility = Visibility.Collapsed;
            LicenseActivatedPanel.Visibility = Visibility.Visible;

            // 复制按钮显隐
            BtnCopyLicenseKey.Visibility = string.IsNullOrWhiteSpace(_activeLicenseKey) ? Visibility.Collapsed : Visibility.Visible;

            var masked = e.TryGetProperty("license_key_masked", out var mkEl) ? mkEl.GetString() ?? "" : "";
            // A missing plan_type counts as lifetime; the later switch also uses the lifetime text
            // when a monthly or annual plan has no expiry.
            var planType = e.TryGetProperty("plan_type", out var ptEl) ? ptEl.GetString() ?? "lifetime" : "lifetime";
            var expiresAt = e.TryGetProperty("expires_at", out var eaEl) && eaEl.ValueKind == JsonValueKind.String ? eaEl.GetString() : null;
            var boundCount = e.TryGetProperty("bound_count", out var bcEl) ? bcEl.GetInt32() : 1;
            var maxDevices = e.TryGetProperty("max_devices", out var mdEl) ? mdEl.GetInt32() : 3;

            // Only the first ten characters of the expiry are shown, for example a 25-character
            // timestamp cut to its first 10, and a shorter string is kept whole.
            var planName = planType switch
            {
                "monthly" when !string.IsNullOrWhiteSpace(expiresAt) =>
                    "月付有效至 " + expiresAt[..Math.Min(10, expiresAt.Length)],
                "annual" when !string.IsNullOrWhiteSpace(expiresAt) =>
                    "年付有效至 " + expiresAt[..Math.Min(10, expiresAt.Length)],
                _ => "永久买断离线有效"
            };

            // 详细授权状态
            LicenseActivatedDetailText.Text = string.IsNullOrEmpty(masked)
                ? $"{planName} · 已绑定 {boundCount}/{maxDevices} 台电脑，手机端已自动同步"
                : $"{planName} · {masked} · 已绑定 {boundCount}/{maxDevices} 台电脑（可复制激活码给其他电脑使用）";
        }
        else
        {
            LicenseActivatedPanel.Visibility = Visibility.Collapsed;
            LicenseUnactivatedPanel.Visibility = Visibility.Visible;

            // Missing free-tier fields default to a limit of 20, remaining equal to the limit, and
            // 2 paired PCs; a negative limit drops the quota sentence and shows only the upgrade
            // text.
            var limit = e.TryGetProperty("daily_unlock_limit", out var lmEl) ? lmEl.GetInt32() : 20;
            var remaining = e.TryGetProperty("daily_unlock_remaining", out var remEl) ? remEl.GetInt32() : limit;
            var maxPairedPcs = e.TryGetProperty("max_paired_pcs", out var mppEl) ? mppEl.GetInt32() : 2;
            LicenseQuotaSummaryText.Text = limit >= 0
                ? $"当前免费版支持 {maxPairedPcs} 台电脑、每日 {limit} 次局域网解锁/锁屏/休眠（今日剩余 {remaining} 次）；升级 Pro 可解锁无限次数、蓝牙离线直连、离开自动锁屏与多台电脑，付款后本机自动生效。"
                : "升级 Pro 可解锁无限次数、蓝牙离线直连、离开自动锁屏与多台电脑，付款后本机自动生效。";
        }

        // The update card is shown only when the service flags an update.
        var updateAvailable = e.TryGetProperty("update_available", out var updEl) && updEl.GetBoolean();
        if (updateAvailable)
        {
            var latest = e.TryGetProperty("latest_version", out var verEl) ? verEl.GetString() ?? "" : "";
            var notes = e.TryGetProperty("release_notes", out var notesEl) ? notesEl.GetString() ?? "" : "";
            if (e.TryGetProperty("update_url", out var dlUrlEl))
            {
                var candidate = dlUrlEl.GetString();
                if (!string.IsNullOrEmpty(candidate)) _updateDownloadUrl = candidate;
            }

            UpdateVersionTitle.Text = "发现新版本 v" + latest;
            UpdateNotesText.Text = string.IsNullOrWhiteSpace(notes) ? "前往官网获取最新版本安装包。" : notes;
            UpdateAvailableCard.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateAvailableCard.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Toggles the key entry row and puts focus in the box when it opens.
    /// </summary>
    private void OnToggleActivateInputClick(object sender, RoutedEventArgs e)
    {
        LicenseInputRow.Visibility = LicenseInputRow.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (LicenseInputRow.Visibility == Visibility.Visible)
        {
            LicenseKeyTextBox.Focus();
        }
    }

    /// <summary>
    /// After opening the purchase page it polls up to 120 times, once every 5 seconds, so a payment
    /// made in the browser activates without a restart.
    /// </summary>
    private void OnOpenProWebsiteClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_proWebUrl);
        _autoActivateTicksRemaining = 120;
        _autoActivateTimer.Start();
    }

    /// <summary>
    /// Stops once the tick budget runs out; each other tick asks the service to refresh with
    /// REFRESH_BOOTSTRAP, and on is_pro stops the timer and repaints the status. Errors are ignored
    /// so polling continues.
    /// </summary>
    private async Task PollAutoActivationAsync()
    {
        if (_autoActivateTicksRemaining <= 0)
        {
            _autoActivateTimer.Stop();
            return;
        }
        _autoActivateTicksRemaining--;
        try
        {
            var resp = await AdminPipeClient.SendAsync("REFRESH_BOOTSTRAP");
            if (!resp.Ok || resp.Data is null) return;
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(resp.Data, ProtocolJson.Options));
            if (doc.RootElement.TryGetProperty("is_pro", out var isProEl) && isProEl.GetBoolean())
            {
                _autoActivateTimer.Stop();
                ShowToast("AirTouch Pro 已自动激活生效！");
                await RefreshStatusAsync();
            }
        }
        catch { }
    }

    private void OnOpenUpdateUrlClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_updateDownloadUrl);
    }

    /// <summary>
    /// Shell execution hands the URL to the default browser; a launch failure becomes a toast
    /// instead of an exception.
    /// </summary>
    private void OpenExternalUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowToast("无法打开浏览器：" + ex.Message);
        }
    }

    /// <summary>
    /// Sends the trimmed key with ACTIVATE_LICENSE; the button is disabled during the request and
    /// restored in finally whatever the result.
    /// </summary>
    private async void OnActivateLicenseClick(object sender, RoutedEventArgs e)
    {
        var raw = LicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            ShowToast("请先输入激活码");
            return;
        }

        BtnActivateLicense.IsEnabled = false;
        BtnActivateLicense.Content = "验证中...";

        try
        {
            var response = await AdminPipeClient.SendAsync("ACTIVATE_LICENSE", new { license_key = raw });
            if (response.Ok)
            {
                LicenseKeyTextBox.Clear();
                LicenseInputRow.Visibility = Visibility.Collapsed;
                ShowToast("激活成功，完整效率功能已启用");
                // The status is re-queried so the entitlement section switches to the activated
                // panel.
                await RefreshStatusAsync();
            }
            else
            {
                ShowToast(response.Error ?? "激活失败");
            }
        }
        catch (Exception ex)
        {
            ShowToast("激活请求失败：" + ex.Message);
        }
        finally
        {
            BtnActivateLicense.IsEnabled = true;
            BtnActivateLicense.Content = "验证并启用";
        }
    }

    /// <summary>
    /// Asks for confirmation first; after DEACTIVATE_LICENSE the status is refreshed whether or not
    /// the service accepted.
    /// </summary>
    private async void OnDeactivateLicenseClick(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            "解绑后当前电脑将恢复每日体验模式，并释放 1 个激活名额用于其他电脑。确定解绑吗？",
            "AirTouch",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;

        BtnDeactivateLicense.IsEnabled = false;
        try
        {
            var response = await AdminPipeClient.SendAsync("DEACTIVATE_LICENSE");
            ShowToast(response.Ok ? "已解绑此电脑，名额已释放" : (response.Error ?? "解绑失败"));
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            ShowToast("解绑失败：" + ex.Message);
        }
        finally
        {
            BtnDeactivateLicense.IsEnabled = true;
        }
    }

    /// <summary>
    /// Marks the service offline and resets only the service, LAN and Bluetooth rows; the settings,
    /// credential, license and device areas keep their last values.
    /// </summary>
    private void SetOfflineStatus()
    {
        _isServiceOnline = false;
        UpdateServiceActionButton();
        var dangerBrush = (Brush)FindResource("DangerBrush");
        var disabledBrush = (Brush)FindResource("TextDisabled");
        var secondaryBrush = (Brush)FindResource("TextSecondary");

        SvcStatusDot.Fill = dangerBrush;
        LocalSvcDetailText.Text = Tf("Str_SvcOfflineDetail", Environment.MachineName);

        LanStatusDot.Fill = disabledBrush;
        LocalLanText.Text = T("Str_LanOffline");
        LocalLanBadge.Text = T("Str_BadgeOffline");
        LocalLanBadge.Foreground = secondaryBrush;

        BtStatusDot.Fill = disabledBrush;
        LocalBtText.Text = T("Str_BtUnknown");
        LocalBtBadge.Text = T("Str_BadgeOffline");
        LocalBtBadge.Foreground = secondaryBrush;
    }

    /// <summary>
    /// Rebuilds the device list from the status reply and resets _knownDeviceCount to match, so
    /// wizard polling compares against the latest list. An absent or empty array shows one
    /// placeholder card.
    /// </summary>
    private void RenderDeviceCards(JsonElement root)
    {
        DeviceCardsPanel.Children.Clear();
        if (!root.TryGetProperty("devices", out var devs) || devs.ValueKind != JsonValueKind.Array || devs.GetArrayLength() == 0)
        {
            _knownDeviceCount = 0;
            DeviceCardsPanel.Children.Add(CreateEmptyDeviceCard());
            return;
        }
        _knownDeviceCount = devs.GetArrayLength();
        foreach (var dev in devs.EnumerateArray())
        {
            // device_id, device_name, os_info and key_fingerprint are read with GetProperty, so a
            // device missing any of them throws and RefreshStatusAsync falls into its offline
            // path.
            var id = dev.GetProperty("device_id").GetString() ?? string.Empty;
            var name = dev.GetProperty("device_name").GetString() ?? T("Str_DefaultPhoneName");
            var os = dev.GetProperty("os_info").GetString() ?? "Android";
            var fingerprint = dev.GetProperty("key_fingerprint").GetString() ?? string.Empty;

            var card = new Border
            {
                Background = (Brush)FindResource("CardBg"),
                BorderBrush = (Brush)FindResource("BorderHairline"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 15, 18, 15),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var meta = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            meta.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimary"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            meta.Children.Add(new TextBlock
            {
                Text = Tf("Str_KeyFingerprint", os, fingerprint),
                FontSize = 13,
                Foreground = (Brush)FindResource("TextSecondary"),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(meta, 0);

            var rm = new Button
            {
                Content = T("Str_BtnUnbind"),
                Style = (Style)FindResource("FluentDangerButton"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(rm, 1);
            // The handler captures this card's id and name; the list is refreshed after the
            // request whether it succeeded or failed.
            rm.Click += async (_, _) =>
            {
                try
                {
                    var resp = await AdminPipeClient.SendAsync("REMOVE_DEVICE", new { device_id = id });
                    ShowToast(resp.Ok ? Tf("Str_ToastUnbindOk", name) : T("Str_ToastUnbindFail"));
                }
                catch { ShowToast(T("Str_ToastUnbindFail")); }
                await RefreshStatusAsync();
            };

            grid.Children.Add(meta);
            grid.Children.Add(rm);
            card.Child = grid;
            DeviceCardsPanel.Children.Add(card);
        }
    }

    private Border CreateEmptyDeviceCard()
    {
        var card = new Border
        {
            Background = (Brush)FindResource("CardBg"),
            BorderBrush = (Brush)FindResource("BorderHairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 15, 18, 15)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = T("Str_EmptyDevicesTitle"),
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("TextPrimary")
        });
        stack.Children.Add(new TextBlock
        {
            Text = T("Str_EmptyDevicesDesc"),
            FontSize = 13,
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Requests CREATE_PAIR_QR and builds the pairing URI together with the verify code, LAN
    /// endpoint and optional Bluetooth MAC. On failure it shows a toast and returns null, and
    /// callers then leave their QR unchanged. Missing fields fall back to fixed defaults:
    /// DefaultPort for the port and loopback for the IP.
    /// </summary>
    private async Task<(string uri, string verifyCode, string lanEndpoint, string? btMac)?> RequestQrFromServiceAsync()
    {
        try
        {
            var response = await AdminPipeClient.SendAsync("CREATE_PAIR_QR");
            if (!response.Ok || response.Data is null)
            {
                ShowToast(Tf("Str_ToastQrFailed", response.Error));
                return null;
            }
            var payloadJson = JsonSerializer.Serialize(response.Data, ProtocolJson.Options);
            using var json = JsonDocument.Parse(payloadJson);
            var verify = json.RootElement.TryGetProperty("verify_code", out var vc) ? vc.GetString() ?? "000000" : "000000";
            var port = json.RootElement.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : AirTouchConstants.DefaultPort;
            var ip = json.RootElement.TryGetProperty("ips", out var ips) && ips.GetArrayLength() > 0
                ? ips[0].GetString() ?? "127.0.0.1"
                : "127.0.0.1";
            string? btMac = json.RootElement.TryGetProperty("bt_mac", out var macEl) && macEl.ValueKind == JsonValueKind.String
                ? macEl.GetString()
                : null;

            // The whole payload JSON goes into the URI as base64url without padding; for example,
            // 5 bytes encode to 8 characters ending in one '=', which is trimmed to 7.
            var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadJson))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var lanEndpoint = $"{ip}:{port}";
            return ($"airtouch://pair?v=1&d={b64}", verify, lanEndpoint, btMac);
        }
        catch (Exception ex)
        {
            ShowToast(Tf("Str_ErrSvcConnect", ex.Message));
            return null;
        }
    }

    /// <summary>
    /// The clipboard can be held open by another process, so WPF is tried up to 5 times with a 25
    /// ms pause, and then WinForms with its own 5 retries 30 ms apart. A toast reports success, or
    /// that the clipboard stayed busy.
    /// </summary>
    private void CopyTextSafely(string text, string successMessage)
    {
        const int maxAttempts = 5;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(text, true);
                ShowToast(successMessage);
                return;
            }
            catch
            {
                // This sleep blocks the UI thread, at most five times 25 ms.
                Thread.Sleep(25);
            }
        }

        try
        {
            WinForms.Clipboard.SetDataObject(text, true, 5, 30);
            ShowToast(successMessage);
        }
        catch
        {
            ShowToast(T("Str_ToastClipboardBusy"));
        }
    }

    /// <summary>
    /// Splits only six-character codes into two groups, for example "123456" becomes "123 456"; any
    /// other length is returned unchanged.
    /// </summary>
    private static string FormatVerifyCode(string raw)
    {
        if (raw.Length != 6) return raw;
        return raw[..3] + " " + raw[3..];
    }

    /// <summary>
    /// Stopping and restarting the timer gives each new message the full 2.6 seconds, even when it
    /// replaces a toast still on screen.
    /// </summary>
    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastBanner.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Scales a 14-pixel base by the window's vertical DPI factor and clamps it to 13 to 32 pixels;
    /// for example 1.5 gives 21, and 2.5 would give 35 but is capped at 32. A factor of 0.5 or
    /// below, or a failed DPI query, keeps the scale at 1.0.
    /// </summary>
    private DrawingFont CreateScaledTrayMenuFont()
    {
        var scale = 1.0;
        try
        {
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            if (dpi.DpiScaleY > 0.5) scale = dpi.DpiScaleY;
        }
        catch
        {
        }

        var size = (float)Math.Clamp(14.0 * scale, 13.0, 32.0);
        return new DrawingFont("Segoe UI", size, DrawingFontStyle.Regular, DrawingGraphicsUnit.Pixel);
    }

    /// <summary>
    /// Loads the icon from the application's packed resources, and uses the system shield icon when
    /// the resource is missing or fails to load.
    /// </summary>
    private static System.Drawing.Icon LoadAppTrayIcon()
    {
        try
        {
            var resInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/airtouch.ico", UriKind.Absolute));
            if (resInfo?.Stream is Stream stream)
            {
                using (stream)
                {
                    return new System.Drawing.Icon(stream);
                }
            }
        }
        catch
        {
            // fall through
        }
        return DrawingSystemIcons.Shield;
    }

    /// <summary>
    /// Restores from the tray, clears a minimized state, and brings the window to the front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Unless Exit was chosen, the close is cancelled, the window hides, and a balloon tip shows
    /// that the app keeps running in the tray. On a real exit the handler is removed from
    /// LocalizationManager's static event so it no longer refers to this window.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_reallyExiting)
        {
            e.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(2000, T("Str_TrayMinimizedTitle"), T("Str_TrayMinimizedBody"), WinForms.ToolTipIcon.Info);
        }
        else
        {
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
            base.OnClosing(e);
        }
    }

}
