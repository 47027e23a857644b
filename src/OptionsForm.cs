namespace Smtp4DevLite;

/// <summary>
/// The settings dialog: one control for every setting that the program reads. OK copies the values
/// into the settings it was given and saves them; Cancel changes nothing.
/// </summary>
internal sealed class OptionsForm : Form
{
    private readonly AppSettings _settings;
    /// <summary>
    /// One closure per control, run in the order the controls were added and only from Accept;
    /// Cancel never runs them, so the settings stay untouched.
    /// </summary>
    private readonly List<Action> _apply = [];

    public OptionsForm(AppSettings settings)
    {
        _settings = settings;
        var s = settings;
        Text = UiText.Get("設定");
        ShowIcon = false;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 540);
        MinimumSize = new Size(480, 400);
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var general = AddPage(tabs, UiText.Get("全般"));
        Check(general, UiText.Get("起動時に更新を確認する"), s.CheckForUpdatesOnStartup, v => s.CheckForUpdatesOnStartup = v);
        Check(general, UiText.Get("閉じる・最小化でタスクトレイに格納する"), s.MinimizeToTray, v => s.MinimizeToTray = v);
        Check(general, UiText.Get("起動時にタスクトレイに格納する"), s.MinimizeToTrayOnStartup, v => s.MinimizeToTrayOnStartup = v);
        Check(general, UiText.Get("ログイン後に自動的に起動する"), s.StartAutomaticallyAfterLogin, v => s.StartAutomaticallyAfterLogin = v);
        // With a minimum of 1, a stored value below 1 shows as 1 and is written back as 1 on OK.
        Number(general, UiText.Get("保持するメッセージ数"), s.MaxMessagesToKeep, 1, int.MaxValue, v => s.MaxMessagesToKeep = (int)v);
        Check(general, UiText.Get("新着メールを通知する"), s.ShowBalloonNotification, v => s.ShowBalloonNotification = v);
        Check(general, UiText.Get("通知のクリックで詳細を開く"), s.InspectFromNotification, v => s.InspectFromNotification = v);
        Check(general, UiText.Get("新着メールでウィンドウを前面に表示する"), s.BringMainWindowToFront, v => s.BringMainWindowToFront = v);
        Check(general, UiText.Get("新着メールまでスクロールする"), s.ScrollToNewMessage, v => s.ScrollToNewMessage = v);
        Check(general, UiText.Get("新着メールを自動的に表示する"), s.AutomaticallyViewMessage, v => s.AutomaticallyViewMessage = v);
        Check(general, UiText.Get("新着メールの詳細を自動的に開く"), s.AutomaticallyInspectMessage, v => s.AutomaticallyInspectMessage = v);
        Check(general, UiText.Get("ダブルクリックで詳細を開く"), s.DoubleClickOpensInspector, v => s.DoubleClickOpensInspector = v);
        Check(general, UiText.Get("ダブルクリックでメールファイルを開く"), s.DoubleClickOpensMessageFile, v => s.DoubleClickOpensMessageFile = v);
        // The bool? cast makes null, false and true three separate choices for DarkMode.
        Choice(general, UiText.Get("テーマ"), [(UiText.Get("システムに従う"), null), (UiText.Get("ライト"), false), (UiText.Get("ダーク"), (bool?)true)],
            s.DarkMode, v => s.DarkMode = v);
        // A stored language outside these three leaves the box unselected and is kept on OK; see
        // Choice.
        Choice(general, UiText.Get("言語"), [(UiText.Get("システムに従う"), UiLanguage.Default), ("日本語", UiLanguage.Japanese), ("English", UiLanguage.English)],
            s.Language, v => s.Language = v);

        var smtp = AddPage(tabs, "SMTP");
        TextField(smtp, UiText.Get("ドメイン名"), s.DomainName, v => s.DomainName = v.Trim());
        TextField(smtp, UiText.Get("待受アドレス"), s.BindAddress, v => s.BindAddress = v.Trim());
        Number(smtp, UiText.Get("ポート"), s.Port, 1, 65535, v => s.Port = (int)v);
        Check(smtp, UiText.Get("起動時に待受を開始する"), s.StartListeningOnLaunch, v => s.StartListeningOnLaunch = v);
        Check(smtp, UiText.Get("8BITMIMEを有効にする"), s.Enable8BitMime, v => s.Enable8BitMime = v);
        Check(smtp, UiText.Get("SMTPUTF8を有効にする"), s.EnableSmtpUtf8, v => s.EnableSmtpUtf8 = v);
        Check(smtp, UiText.Get("SIZE拡張を有効にする"), s.EnableSizeExtension, v => s.EnableSizeExtension = v);
        // The minimum of 0 keeps the "no limit" value reachable.
        Number(smtp, UiText.Get("最大メッセージサイズ（バイト、0は無制限）"), s.MaxMessageSizeBytes, 0, long.MaxValue, v => s.MaxMessageSizeBytes = (long)v);
        Number(smtp, UiText.Get("受信タイムアウト（ミリ秒）"), s.ReceiveTimeoutMs, 1, int.MaxValue, v => s.ReceiveTimeoutMs = (int)v);

        var security = AddPage(tabs, UiText.Get("認証とTLS"));
        Check(security, UiText.Get("認証を有効にする"), s.EnableAuthentication, v => s.EnableAuthentication = v);
        Check(security, UiText.Get("暗黙のSSL/TLSを使う"), s.ImplicitSsl, v => s.ImplicitSsl = v);
        Check(security, UiText.Get("STARTTLSを有効にする"), s.EnableStartTls, v => s.EnableStartTls = v);
        Check(security, UiText.Get("認証を必須にする"), s.RequireAuthentication, v => s.RequireAuthentication = v);
        Check(security, UiText.Get("暗号化を必須にする"), s.RequireSecureConnection, v => s.RequireSecureConnection = v);
        Check(security, UiText.Get("平文の認証は暗号化した接続でのみ許可する"), s.ClearTextAuthenticationOnlyOverSecureConnection,
            v => s.ClearTextAuthenticationOnlyOverSecureConnection = v);
        // The box is returned so Browse can fill it. The chosen path is stored only on OK, like a
        // typed one.
        var certificate = TextField(security, UiText.Get("証明書ファイル（空欄は自己署名）"), s.CertificatePath, v => s.CertificatePath = v.Trim());
        var browse = new Button { Text = UiText.Get("参照..."), AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = UiText.Get("PKCS#12 証明書 (*.pfx)|*.pfx|すべてのファイル (*.*)|*.*"), FileName = certificate.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                certificate.Text = dialog.FileName;
        };
        // The empty label fills the label column, which puts Browse in the second column under the
        // path box.
        security.Controls.Add(new Label());
        security.Controls.Add(browse);
        // Not trimmed, unlike the names and addresses, so leading or trailing spaces stay part of
        // the password.
        TextField(security, UiText.Get("証明書のパスワード"), s.CertificatePassword, v => s.CertificatePassword = v, masked: true);
        Check(security, UiText.Get("OAuth認証 (XOAUTH2 / OAUTHBEARER) を有効にする"), s.EnableOAuthAuthentication, v => s.EnableOAuthAuthentication = v);
        Check(security, UiText.Get("任意のOAuthトークンを受け付ける"), s.AcceptAnyOAuthToken, v => s.AcceptAnyOAuthToken = v);
        TextField(security, UiText.Get("OAuthユーザー名"), s.OAuthUserName, v => s.OAuthUserName = v.Trim());
        // Always starts empty, so the stored token is never shown. On OK the setter receives
        // whatever was typed, including "".
        TextField(security, UiText.Get("OAuthトークン（空欄は変更なし）"), "", s.SetOAuthAccessToken, masked: true);
        Check(security, UiText.Get("OAuthは暗号化した接続でのみ許可する"), s.OAuthRequiresSecureConnection, v => s.OAuthRequiresSecureConnection = v);
        Check(security, UiText.Get("OAuth認証を必須にする"), s.RequireOAuthAuthentication, v => s.RequireOAuthAuthentication = v);

        var simulation = AddPage(tabs, UiText.Get("エラー試験"));
        Check(simulation, UiText.Get("SMTPエラーシミュレーションを有効にする"), s.EnableSmtpErrorSimulation, v => s.EnableSmtpErrorSimulation = v);
        Choice(simulation, UiText.Get("段階"), EnumItems<SmtpSimulationStage>(), s.SmtpSimulationStage, v => s.SmtpSimulationStage = v);
        Choice(simulation, UiText.Get("発生のしかた"), EnumItems<SmtpSimulationMode>(), s.SmtpSimulationMode, v => s.SmtpSimulationMode = v);
        Number(simulation, UiText.Get("確率（%）"), s.SmtpSimulationProbabilityPercent, 1, 100, v => s.SmtpSimulationProbabilityPercent = (int)v);
        // Limits the simulated reply to the 4xx and 5xx failure classes.
        Number(simulation, UiText.Get("応答コード"), s.SmtpSimulationResponseCode, 400, 599, v => s.SmtpSimulationResponseCode = (int)v);
        TextField(simulation, UiText.Get("応答メッセージ"), s.SmtpSimulationResponseMessage, v => s.SmtpSimulationResponseMessage = v);
        // Up to 300000 ms, which is five minutes.
        Number(simulation, UiText.Get("遅延（ミリ秒）"), s.SmtpSimulationDelayMs, 0, 300000, v => s.SmtpSimulationDelayMs = (int)v);
        Check(simulation, UiText.Get("応答せずに接続を切断する"), s.SmtpSimulationDisconnect, v => s.SmtpSimulationDisconnect = v);
        TextField(simulation, UiText.Get("差出人に含む文字列"), s.SmtpSimulationSenderContains, v => s.SmtpSimulationSenderContains = v);
        TextField(simulation, UiText.Get("宛先に含む文字列"), s.SmtpSimulationRecipientContains, v => s.SmtpSimulationRecipientContains = v);
        TextField(simulation, UiText.Get("件名に含む文字列"), s.SmtpSimulationSubjectContains, v => s.SmtpSimulationSubjectContains = v);

        var pop = AddPage(tabs, "POP3");
        Check(pop, UiText.Get("POP3を有効にする"), s.PopEnabled, v => s.PopEnabled = v);
        TextField(pop, UiText.Get("待受アドレス"), s.PopBindAddress, v => s.PopBindAddress = v.Trim());
        Number(pop, UiText.Get("ポート"), s.PopPort, 1, 65535, v => s.PopPort = (int)v);
        Check(pop, UiText.Get("暗黙のSSL/TLSを使う"), s.PopImplicitTls, v => s.PopImplicitTls = v);
        Check(pop, UiText.Get("STLSを有効にする"), s.PopStartTls, v => s.PopStartTls = v);
        Check(pop, UiText.Get("暗号化を必須にする"), s.PopRequireTls, v => s.PopRequireTls = v);
        Check(pop, UiText.Get("任意の認証情報を受け付ける"), s.PopAcceptAnyCredentials, v => s.PopAcceptAnyCredentials = v);
        TextField(pop, UiText.Get("ユーザー名"), s.PopUserName, v => s.PopUserName = v);
        TextField(pop, UiText.Get("パスワード（空欄は変更なし）"), "", s.SetPopPassword, masked: true);

        var imap = AddPage(tabs, "IMAP");
        Check(imap, UiText.Get("IMAPを有効にする"), s.ImapEnabled, v => s.ImapEnabled = v);
        TextField(imap, UiText.Get("待受アドレス"), s.ImapBindAddress, v => s.ImapBindAddress = v.Trim());
        Number(imap, UiText.Get("ポート"), s.ImapPort, 1, 65535, v => s.ImapPort = (int)v);
        Check(imap, UiText.Get("暗黙のSSL/TLSを使う"), s.ImapImplicitTls, v => s.ImapImplicitTls = v);
        Check(imap, UiText.Get("STARTTLSを有効にする"), s.ImapStartTls, v => s.ImapStartTls = v);
        Check(imap, UiText.Get("暗号化を必須にする"), s.ImapRequireTls, v => s.ImapRequireTls = v);
        Check(imap, UiText.Get("任意の認証情報を受け付ける"), s.ImapAcceptAnyCredentials, v => s.ImapAcceptAnyCredentials = v);
        TextField(imap, UiText.Get("ユーザー名"), s.ImapUserName, v => s.ImapUserName = v);
        TextField(imap, UiText.Get("パスワード（空欄は変更なし）"), "", s.SetImapPassword, masked: true);

        // OK carries no DialogResult, so a click runs Accept, which closes the dialog only after
        // saving. Cancel carries one and closes without running _apply.
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = UiText.Get("キャンセル"), AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        // With RightToLeft flow, Cancel (added first) sits rightmost and OK sits to its left.
        buttons.Controls.AddRange([cancel, ok]);
        AcceptButton = ok;
        CancelButton = cancel;
        // Docking is laid out from the last-added control backwards. Adding the Fill tabs before
        // the Bottom buttons lets the tabs take only the space above the buttons.
        Controls.Add(tabs);
        Controls.Add(buttons);
        AppTheme.Apply(this);
    }

    /// <summary>
    /// If Save throws, the settings are already changed in memory and the dialog stays open.
    /// </summary>
    private void Accept()
    {
        foreach (var apply in _apply)
            apply();
        _settings.Save();
        DialogResult = DialogResult.OK;
    }

    private static TableLayoutPanel AddPage(TabControl tabs, string title)
    {
        // The table auto-sizes to its rows inside a scrolling page, so long pages scroll. Column 0
        // fits the labels and column 1 takes the rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var page = new TabPage(title) { AutoScroll = true };
        page.Controls.Add(layout);
        tabs.TabPages.Add(page);
        return layout;
    }

    private static void AddRow(TableLayoutPanel page, string label, Control control)
    {
        // Tests and screen readers find each control by this name.
        control.AccessibleName = label;
        page.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        page.Controls.Add(control);
    }

    private void Check(TableLayoutPanel page, string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
        page.Controls.Add(box);
        // Spanning both columns keeps the check box text out of the narrow label column and starts
        // the next row at column 0.
        page.SetColumnSpan(box, 2);
        _apply.Add(() => set(box.Checked));
    }

    private void Number(TableLayoutPanel page, string label, decimal value, decimal minimum, decimal maximum, Action<decimal> set)
    {
        // Initializers run in order, so Minimum and Maximum are set before Value. The clamp is
        // needed because NumericUpDown throws on an out-of-range Value; a stored port of 0 shows
        // as 1.
        var box = new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = Math.Max(minimum, Math.Min(maximum, value)), Width = 140 };
        AddRow(page, label, box);
        _apply.Add(() => set(box.Value));
    }

    private TextBox TextField(TableLayoutPanel page, string label, string value, Action<string> set, bool masked = false)
    {
        var box = new TextBox { Text = value, Dock = DockStyle.Fill, UseSystemPasswordChar = masked };
        AddRow(page, label, box);
        _apply.Add(() => set(box.Text));
        return box;
    }

    /// <summary>A value that is none of the items (a language this dialog does not offer) stays as it is.</summary>
    private void Choice<T>(TableLayoutPanel page, string label, (string Text, T Value)[] items, T value, Action<T> set)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        box.Items.AddRange(items.Select(item => (object)item.Text).ToArray());
        // FindIndex returns -1 when no item matches, which leaves the box unselected.
        box.SelectedIndex = Array.FindIndex(items, item => EqualityComparer<T>.Default.Equals(item.Value, value));
        AddRow(page, label, box);
        _apply.Add(() =>
        {
            if (box.SelectedIndex >= 0)
                set(items[box.SelectedIndex].Value);
        });
    }

    /// <summary>
    /// The text is the enum name, for example DataEnd, in enum value order and untranslated.
    /// </summary>
    private static (string Text, T Value)[] EnumItems<T>() where T : struct, Enum =>
        Enum.GetValues(typeof(T)).Cast<T>().Select(value => (value.ToString(), value)).ToArray();
}
