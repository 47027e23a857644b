/*
 * Main window for a local mail test tool: it hosts an SMTP server plus POP and IMAP servers that
 * share one MessageStore backed by a PersistentDataStore, and it mirrors that store in a list
 * view. Server events arrive off the UI thread. Each handler persists first and then marshals the
 * UI update through Ui, which keeps the in-memory list, the list view and the store in step. The
 * window can also hide to a tray icon, batch new-mail notifications on a timer, turn a user close
 * into a minimize, and check for updates once after it is shown.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Smtp4DevLite;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Created here, but its events are only subscribed in the constructor, after stored data has
    /// been restored, so messages from earlier runs are loaded before any new delivery can arrive.
    /// </summary>
    private readonly SmtpServer _server = new();
    /// <summary>
    /// Loaded once and passed to OptionsForm. ShowOptions reads its values again after OK, so every
    /// part of the form sees the same live settings object.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly PersistentDataStore _database;
    private readonly MessageStore _messageStore;
    private readonly PopServer _popServer;
    private readonly ImapServer _imapServer;
    /// <summary>
    /// In-memory mirror of the store in arrival order: index 0 is the oldest message, which
    /// AddMessage trims first, and the last entry is the one opened from a notification. It also
    /// holds messages the subject filter hides from _messageList.
    /// </summary>
    private readonly List<ReceivedMessage> _messages = [];
    private readonly List<SmtpSession> _sessions = [];
    private readonly ListView _messageList = CreateListView();
    private readonly ListView _sessionList = CreateListView();
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _listenButton = new() { AutoSize = true };
    private readonly Button _deleteAllButton = new() { Text = UiText.Get("すべて削除"), AutoSize = true };
    private readonly Button _deleteMessageButton = new() { Text = UiText.Get("削除"), AutoSize = true };
    private readonly Button _saveButton = new() { Text = UiText.Get("保存..."), AutoSize = true };
    private readonly Button _inspectButton = new() { Text = UiText.Get("詳細"), AutoSize = true };
    private readonly Button _viewButton = new() { Text = UiText.Get("表示"), AutoSize = true };
    private readonly TextBox _subjectSearchBox = new() { PlaceholderText = UiText.Get("件名を検索") };
    private readonly Button _deleteSessionButton = new() { Text = UiText.Get("削除"), AutoSize = true };
    private readonly Button _viewLogButton = new() { Text = UiText.Get("ログを表示"), AutoSize = true };
    private readonly ContextMenuStrip _messageContextMenu = new();
    /// <summary>
    /// Paths written by OpenSelectedMessage; they are deleted when the form closes.
    /// </summary>
    private readonly List<string> _temporaryMessageFiles = [];
    private readonly NotifyIcon _trayIcon;
    private readonly System.Windows.Forms.Timer _notificationTimer = new();
    private readonly MailNotificationBatcher _notificationBatcher = new(WindowsNotificationService.GetMessageDuration);
    /// <summary>
    /// Cancelled in FormClosed so that a pending update check stops and does not touch the closed
    /// form.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new();
    /// <summary>
    /// Set only by the tray menu's exit item; while it is false, a user close becomes a minimize.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Once set, the startup hide-to-tray step is skipped, so a request from a second launch is not
    /// undone when Shown runs later.
    /// </summary>
    private bool _showRequestedByOtherInstance;

    public MainForm(PersistentDataStore? database = null)
    {
        // With no database argument, a default PersistentDataStore is created; the store and both
        // mailbox servers must be built on it before any of them is used.
        _database = database ?? new PersistentDataStore();
        _messageStore = new MessageStore(_database, _settings.MaxMessagesToKeep);
        _popServer = new PopServer(_messageStore);
        _imapServer = new ImapServer(_messageStore);
        Text = "smtp4devlite";
        ClientSize = new Size(645, 475);
        MinimumSize = new Size(590, 400);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _trayIcon = new NotifyIcon
        {
            Icon = Icon,
            Text = "smtp4devlite",
            ContextMenuStrip = CreateTrayMenu()
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayIcon.BalloonTipClicked += (_, _) => ShowLatestFromNotification();
        _notificationTimer.Tick += (_, _) => FlushMailNotifications();
        // The timer is not added to Controls, so it is disposed explicitly along with the form.
        Disposed += (_, _) => _notificationTimer.Dispose();
        // Notifications are only for a hidden or minimized window, so any batch still pending is
        // dropped once the window is visible again.
        VisibleChanged += (_, _) =>
        {
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                ResetMailNotifications();
            }
        };
        // The activation callback may arrive on another thread, so it is routed through Ui.
        WindowsNotificationService.Activated += () => Ui(ShowLatestFromNotification);

        // WinForms docks the last added control first, so the header (Top) and status bar (Bottom)
        // take the edges and the tabs (Fill) take whatever space remains.
        Controls.Add(CreateMainTabs());
        Controls.Add(CreateHeader());
        Controls.Add(CreateStatusBar());
        ConfigureMessageContextMenu();
        WireEvents();
        // Loads saved messages and sessions before the servers are wired or started, so live
        // events never interleave with the restore.
        RestorePersistentData();
        UpdateMessageButtons();
        UpdateSessionButtons();
        AppTheme.Apply(this);
        AppTheme.Apply(_messageContextMenu);
        AppTheme.Apply(_trayIcon.ContextMenuStrip);

        _server.MessageReceived += (message, session) =>
        {
            // Persist reliably on the SMTP thread; WinForms marshalling below owns UI collections.
            _messageStore.Add(message);
            Ui(() => AddMessage(message));
        };
        // Sessions are written to the database on the server thread before the UI is updated, the
        // same order used for messages.
        _server.SessionStarted += session => { _database.SaveSession(session); Ui(() => AddSession(session)); };
        _server.SessionUpdated += session => { _database.SaveSession(session); Ui(() => RefreshSession(session)); };
        _server.ListenerFailed += ex => Ui(() => ListenerError(ex));
        _server.DiagnosticMessage += LogWindow.Write;
        // A POP or IMAP client deleted messages from the shared store; the store is rescanned to
        // drop them from the window.
        _popServer.MessagesDeleted += () => Ui(SyncMailboxDeletions);
        _popServer.ListenerFailed += ex => Ui(() => PopListenerError(ex));
        _imapServer.MessagesDeleted += () => Ui(SyncMailboxDeletions);
        // AddMessage adds the message only if the store holds it.
        _imapServer.MessageAppended += message => Ui(() => AddMessage(message));
        _imapServer.ListenerFailed += ex => Ui(() => ImapListenerError(ex));
        // Startup work runs in Shown so the window handle exists for BeginInvoke and message
        // boxes; the update check is awaited last so it cannot delay listening.
        Shown += async (_, _) =>
        {
            ApplyStartupRegistration();
            UpdateTrayIcon();
            if (_settings.StartListeningOnLaunch)
                StartListening();
            else
                UpdateListeningUi();
            // A startup hide needs three things: the startup-minimize setting, tray mode on, and
            // no show request from another instance.
            if (_settings.MinimizeToTrayOnStartup && _settings.MinimizeToTray && !_showRequestedByOtherInstance)
            {
                // Give the first window a chance to initialise before leaving it in the tray.
                BeginInvoke(HideToTray);
            }
            await CheckForUpdatesAsync();
        };
        // Every resize either clears pending notifications (visible and not minimized), hides to
        // the tray (minimized with tray mode on), or just updates the tray icon.
        Resize += (_, _) =>
        {
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                ResetMailNotifications();
            }

            if (WindowState == FormWindowState.Minimized && _settings.MinimizeToTray)
            {
                HideToTray();
            }
            else
            {
                UpdateTrayIcon();
            }
        };
        // A user close is turned into a minimize, which can hide the window to the tray through
        // the Resize handler. Only the tray Exit item (which sets _allowExit), a non-user close,
        // such as shutdown, or a close with neither tray nor notifications on (so no tray icon
        // would show) really closes the form.
        FormClosing += (_, e) =>
        {
            if (_allowExit || e.CloseReason != CloseReason.UserClosing
                || !_settings.MinimizeToTray && !_settings.ShowBalloonNotification)
                return;
            // With notifications on but tray mode off, the window stays minimized on the taskbar,
            // and UpdateTrayIcon shows the icon because the window is minimized.
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
        };
        FormClosed += (_, _) =>
        {
            ResetMailNotifications();
            // The update token is cancelled before the servers stop and resources are freed;
            // temporary message files are deleted last, after the servers are down.
            _updateCancellation.Cancel();
            _updateCancellation.Dispose();
            _server.Stop();
            _popServer.Stop();
            _imapServer.Stop();
            _trayIcon.Dispose();
            _messageContextMenu.Dispose();
            DeleteTemporaryMessageFiles();
        };
    }

    /// <summary>
    /// Optional update check. It never runs for store builds or when the setting is off, and it
    /// gives up after 20 seconds or when the form closes, through a linked token. Every exception
    /// is swallowed.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (BuildConfiguration.IsMicrosoftStore || !_settings.CheckForUpdatesOnStartup)
            return;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_updateCancellation.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var client = UpdateService.CreateClient();
            var service = new UpdateService(client);
            var current = typeof(MainForm).Assembly.GetName().Version;
            var release = await service.CheckAsync(_settings.CheckForUpdatesOnStartup, current, timeout.Token);
            // The conditions are checked again after the await, because the form may have closed
            // or the setting may have been turned off while the request was running.
            if (release is null || IsDisposed || _updateCancellation.IsCancellationRequested || !_settings.CheckForUpdatesOnStartup)
                return;
            RestoreFromTray();
            // The default button is the second (No), so pressing Enter declines the upgrade.
            var result = MessageBox.Show(this,
                UiText.Format($"新しいバージョン {release.Version.ToString(3)} が利用できます（現在: {current!.ToString(3)}）。\r\nアップグレードしますか？\r\n\r\nインストーラーをダウンロードして起動します。導入時にアプリは終了します。"), UiText.Get("アップグレード"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes || IsDisposed)
                return;
            using var download = new UpdateDownloadForm(service, release);
            download.ShowDialog(this);
        }
        catch (Exception)
        {
            // Bootstrap and update checks must never prevent local SMTP operation.
        }
    }

    /// <summary>
    /// Fixed-position header: a 48-pixel logo with the title and a contact line to its right.
    /// </summary>
    private Control CreateHeader()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 67,
            BackColor = Color.White,
            Padding = new Padding(8, 7, 8, 5)
        };
        var logo = new PictureBox
        {
            Location = new Point(8, 8),
            Size = new Size(48, 48),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadLogo()
        };
        var title = new Label
        {
            Text = "smtp4devlite",
            Location = new Point(61, 9),
            AutoSize = true,
            Font = new Font("Segoe UI", 12.5F, FontStyle.Bold)
        };
        var address = new Label
        {
            Text = "info@devtools.example",
            Location = new Point(62, 35),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F)
        };
        panel.Controls.AddRange([logo, title, address]);
        return panel;
    }

    /// <summary>
    /// Two tabs: messages (received time, subject, recipients) and sessions (time, client,
    /// encryption, message count). The column order must match the sub-item order used by
    /// CreateMessageListItem, AddSession and RefreshSession.
    /// </summary>
    private Control CreateMainTabs()
    {
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var messagesTab = new TabPage(UiText.Get("メッセージ")) { Padding = new Padding(6) };
        _messageList.Columns.Add(UiText.Get("受信日時"), 155);
        _messageList.Columns.Add(UiText.Get("件名"), 240);
        _messageList.Columns.Add(UiText.Get("宛先"), 190);
        messagesTab.Controls.Add(_messageList);
        messagesTab.Controls.Add(CreateMessageButtonRow());

        var sessionsTab = new TabPage(UiText.Get("セッション")) { Padding = new Padding(6) };
        _sessionList.Columns.Add(UiText.Get("日時"), 155);
        _sessionList.Columns.Add(UiText.Get("クライアント"), 290);
        _sessionList.Columns.Add(UiText.Get("暗号化"), 70);
        _sessionList.Columns.Add(UiText.Get("メール数"), 80);
        sessionsTab.Controls.Add(_sessionList);
        sessionsTab.Controls.Add(CreateButtonRow([_deleteSessionButton, _viewLogButton]));

        tabs.TabPages.Add(messagesTab);
        tabs.TabPages.Add(sessionsTab);
        return tabs;
    }

    /// <summary>
    /// Status row: symbol, status text, start/stop button and settings button. Only the second
    /// column is percentage-sized, so the status text takes the spare width and is cut with an
    /// ellipsis.
    /// </summary>
    private Control CreateStatusBar()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 49,
            Padding = new Padding(7, 8, 7, 7),
            BackColor = SystemColors.Control
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var indicator = new Label
        {
            Text = "▶",
            ForeColor = Color.FromArgb(24, 145, 92),
            AutoSize = true,
            Font = new Font("Segoe UI Symbol", 15F),
            Margin = new Padding(0, 1, 3, 0)
        };
        _status.Margin = new Padding(0, 0, 12, 0);
        _listenButton.Margin = new Padding(0, 2, 10, 0);
        var settings = new Button
        {
            Text = UiText.Get("設定"),
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0)
        };
        // One button for all three servers: if any of them listens, all are stopped; otherwise all
        // are started.
        _listenButton.Click += (_, _) =>
        {
            if (IsAnyServerListening) StopListening();
            else StartListening();
        };
        settings.Click += (_, _) => ShowOptions();
        layout.Controls.Add(indicator, 0, 0);
        layout.Controls.Add(_status, 1, 0);
        layout.Controls.Add(_listenButton, 2, 0);
        layout.Controls.Add(settings, 3, 0);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// The right-to-left flow puts the first added control at the right, so the list is added in
    /// reverse to keep the given left-to-right order. For example, [delete, view log] shows delete
    /// to the left of view log, both aligned right.
    /// </summary>
    private static Panel CreateButtonRow(IEnumerable<Button> buttons)
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 43 };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 6, 0, 0)
        };
        foreach (var button in buttons.Reverse()) flow.Controls.Add(button);
        panel.Controls.Add(flow);
        return panel;
    }

    /// <summary>
    /// The search field fills the left column, and the auto-sized action buttons sit in the right
    /// column.
    /// </summary>
    private Control CreateMessageButtonRow()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 43 };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var searchBox = new Panel
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Margin = new Padding(0, 7, 8, 6),
            Padding = new Padding(3, 4, 3, 2)
        };
        var searchIcon = new Panel { Dock = DockStyle.Left, Width = 25, Cursor = Cursors.IBeam };
        // Draws a magnifier: a 10×10 circle at (6,3) and a handle from (14,12) to (19,17), in the
        // panel's current text colour.
        searchIcon.Paint += (_, args) =>
        {
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(searchIcon.ForeColor, 1.5F);
            args.Graphics.DrawEllipse(pen, 6, 3, 10, 10);
            args.Graphics.DrawLine(pen, 14, 12, 19, 17);
        };
        _subjectSearchBox.Dock = DockStyle.Fill;
        _subjectSearchBox.BorderStyle = BorderStyle.None;
        _subjectSearchBox.Margin = Padding.Empty;
        searchIcon.Click += (_, _) => _subjectSearchBox.Focus();
        // The text box (Fill) is added before the icon (Left), so the icon docks first and the
        // text box fills the rest.
        searchBox.Controls.Add(_subjectSearchBox);
        searchBox.Controls.Add(searchIcon);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 6, 0, 0),
            Margin = Padding.Empty
        };
        foreach (var button in new[] { _deleteAllButton, _deleteMessageButton, _saveButton, _inspectButton, _viewButton })
            buttons.Controls.Add(button);
        layout.Controls.Add(searchBox, 0, 0);
        layout.Controls.Add(buttons, 1, 0);
        panel.Controls.Add(layout);
        return panel;
    }

    private void WireEvents()
    {
        _messageList.SelectedIndexChanged += (_, _) => UpdateMessageButtons();
        _messageList.DoubleClick += (_, _) => HandleMessageDoubleClick();
        // Each keystroke rebuilds the visible list from _messages; nothing is removed from the
        // store.
        _subjectSearchBox.TextChanged += (_, _) => RefreshMessageList();
        _sessionList.SelectedIndexChanged += (_, _) => UpdateSessionButtons();
        _sessionList.DoubleClick += (_, _) => ShowSessionLog();
        // Clears the persistent store, the mirror and the list view together, so nothing from
        // before is restored on the next start.
        _deleteAllButton.Click += (_, _) => { _messageStore.Clear(); _messages.Clear(); _messageList.Items.Clear(); UpdateMessageButtons(); };
        _deleteMessageButton.Click += (_, _) => DeleteSelectedMessage();
        _saveButton.Click += (_, _) => SaveSelectedMessage();
        _inspectButton.Click += (_, _) => ShowMessage(true);
        _viewButton.Click += (_, _) => ShowMessage(false);
        _deleteSessionButton.Click += (_, _) => DeleteSelectedSession();
        _viewLogButton.Click += (_, _) => ShowSessionLog();
    }

    private void ConfigureMessageContextMenu()
    {
        var view = new ToolStripMenuItem(UiText.Get("メールを表示する"));
        var inspect = new ToolStripMenuItem(UiText.Get("メールの詳細を開く"));
        var open = new ToolStripMenuItem(UiText.Get("メールを開く"));
        view.Click += (_, _) => ShowMessage(false);
        inspect.Click += (_, _) => ShowMessage(true);
        open.Click += (_, _) => OpenSelectedMessage();
        _messageContextMenu.Items.AddRange([view, inspect, open]);
        // The menu is cancelled whenever no row is selected.
        _messageContextMenu.Opening += (_, args) => args.Cancel = SelectedMessage() is null;
        _messageList.ContextMenuStrip = _messageContextMenu;
        // A right click selects the row under the pointer, so the menu commands act on that row. A
        // click on empty space clears the selection, and the Opening handler then cancels the
        // menu.
        _messageList.MouseDown += (_, args) =>
        {
            if (args.Button != MouseButtons.Right)
                return;
            var item = _messageList.GetItemAt(args.X, args.Y);
            if (item is null)
            {
                _messageList.SelectedItems.Clear();
                return;
            }
            item.Selected = true;
            item.Focused = true;
        };
    }

    private void HandleMessageDoubleClick()
    {
        // The open-as-file setting takes precedence; only when it is off does the inspector
        // setting choose between the viewer and the inspector.
        if (_settings.DoubleClickOpensMessageFile)
            OpenSelectedMessage();
        else
            ShowMessage(_settings.DoubleClickOpensInspector);
    }

    private bool IsAnyServerListening => _server.IsListening || _popServer.IsListening || _imapServer.IsListening;

    /// <summary>
    /// An SMTP start failure is reported but does not stop POP and IMAP from being attempted; each
    /// server reports its own failure.
    /// </summary>
    private void StartListening()
    {
        try
        {
            _server.Start(_settings);
            UpdateListeningUi();
        }
        catch (Exception ex)
        {
            ListenerError(ex);
        }
        StartPopListening();
        StartImapListening();
    }

    private void StopListening()
    {
        _server.Stop();
        _popServer.Stop();
        _imapServer.Stop();
        UpdateListeningUi();
    }

    /// <summary>
    /// Builds a status line from the three servers. For example, SMTP listening on 25, POP disabled
    /// and IMAP stopped gives the SMTP listening text, then "POP: OFF", then the IMAP stopped text,
    /// separated by "／". The error-simulation marker takes colour precedence over the listening
    /// colour.
    /// </summary>
    private void UpdateListeningUi()
    {
        var smtp = _server.IsListening ? UiText.Format($"SMTP: {_settings.Port} で待受中") : UiText.Get("SMTP: 停止中");
        var pop = !_settings.PopEnabled ? "POP: OFF" : _popServer.IsListening ? UiText.Format($"POP: {_settings.PopPort} で待受中") : UiText.Get("POP: 停止中");
        var imap = !_settings.ImapEnabled ? "IMAP: OFF" : _imapServer.IsListening ? UiText.Format($"IMAP: {_settings.ImapPort} で待受中") : UiText.Get("IMAP: 停止中");
        var simulation = _settings.EnableSmtpErrorSimulation && _server.IsListening ? UiText.Get(" ／ エラー試験: ON") : string.Empty;
        _status.Text = $"{smtp} ／ {pop} ／ {imap}{simulation}";
        _status.ForeColor = simulation.Length > 0 ? AppTheme.Error : IsAnyServerListening ? AppTheme.Success : AppTheme.Foreground;
        _listenButton.Text = IsAnyServerListening ? UiText.Get("待受を停止") : UiText.Get("待受を開始");
    }

    private void StartPopListening()
    {
        try { _popServer.Start(_settings); UpdateListeningUi(); }
        catch (Exception ex) { PopListenerError(ex); }
    }

    private void StartImapListening()
    {
        try { _imapServer.Start(_settings); UpdateListeningUi(); }
        catch (Exception ex) { ImapListenerError(ex); }
    }

    private void PopListenerError(Exception ex)
    {
        UpdateListeningUi();
        MessageBox.Show(this, UiText.Format($"POP {_settings.PopBindAddress}:{_settings.PopPort} の待受に失敗しました。\n\n{ex.Message}"), UiText.Get("POPサーバー"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void ImapListenerError(Exception ex)
    {
        UpdateListeningUi();
        MessageBox.Show(this, UiText.Format($"IMAP {_settings.ImapBindAddress}:{_settings.ImapPort} の待受に失敗しました。\n\n{ex.Message}"), UiText.Get("IMAPサーバー"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// The store is the reference: every message whose UniqueId is no longer in a store snapshot is
    /// removed from both the mirror and the list. Nothing is added here. The items are copied with
    /// ToArray because the collection is changed during the loop.
    /// </summary>
    private void SyncMailboxDeletions()
    {
        var ids = _messageStore.Snapshot().Select(m => m.UniqueId).ToHashSet();
        _messages.RemoveAll(m => !ids.Contains(m.UniqueId));
        foreach (var item in _messageList.Items.Cast<ListViewItem>().ToArray())
        {
            if (!ids.Contains(((ReceivedMessage)item.Tag).UniqueId)) _messageList.Items.Remove(item);
        }
        UpdateMessageButtons();
    }

    /// <summary>
    /// Rebuilds the visible rows from _messages through the filter. EndUpdate is in finally so that
    /// drawing resumes even if a row fails to build.
    /// </summary>
    private void RefreshMessageList()
    {
        _messageList.BeginUpdate();
        try
        {
            _messageList.Items.Clear();
            foreach (var message in _messages.Where(MessageMatchesSearch))
                _messageList.Items.Add(CreateMessageListItem(message));
        }
        finally { _messageList.EndUpdate(); }
        UpdateMessageButtons();
    }

    /// <summary>
    /// Blank or whitespace-only text matches every message; otherwise the trimmed text is searched
    /// case-insensitively in the subject. For example, " invoice " matches "INVOICE 42".
    /// </summary>
    private bool MessageMatchesSearch(ReceivedMessage message)
    {
        return string.IsNullOrWhiteSpace(_subjectSearchBox.Text) ||
            message.Subject.Contains(_subjectSearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);
    }

    private static ListViewItem CreateMessageListItem(ReceivedMessage message)
    {
        // The Tag holds the message itself; later lookups compare Tags by reference.
        var item = new ListViewItem(message.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss")) { Tag = message };
        item.SubItems.Add(message.Subject);
        item.SubItems.Add(message.ToDisplay);
        return item;
    }

    private void ListenerError(Exception ex)
    {
        UpdateListeningUi();
        MessageBox.Show(this,
            UiText.Format($"{_settings.BindAddress}:{_settings.Port} で待ち受けを開始できませんでした。\n\n{ex.Message}\n\n設定画面で別のポートを選択するか、必要な権限で実行してください。"),
            "smtp4devlite", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Listening state is taken before the dialog opens. After OK, the new retention limit is
    /// applied and the list is synced to whatever the store dropped, and servers that were
    /// listening are restarted so new ports and addresses take effect.
    /// </summary>
    private void ShowOptions()
    {
        var wasListening = IsAnyServerListening;
        using var dialog = new OptionsForm(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _messageStore.SetMaximum(_settings.MaxMessagesToKeep);
        SyncMailboxDeletions();
        if (!_settings.ShowBalloonNotification)
        {
            ResetMailNotifications();
        }
        ApplyStartupRegistration();
        UpdateTrayIcon();
        if (wasListening)
        {
            StopListening(); StartListening();
        }
        else
        {
            UpdateListeningUi();
        }
    }

    /// <summary>
    /// Called on the UI thread after the message was stored; it adds the message to the mirror and,
    /// if it matches the filter, to the list, then applies retention and the new-mail reactions.
    /// </summary>
    private void AddMessage(ReceivedMessage message)
    {
        // Skip messages the store no longer holds, e.g. after retention or a mailbox deletion.
        if (!_messageStore.Snapshot().Any(stored => stored.UniqueId == message.UniqueId))
        {
            return;
        }
        _messages.Add(message);
        var item = CreateMessageListItem(message);
        if (MessageMatchesSearch(message))
            _messageList.Items.Add(item);
        // Keeps at least one message even when the limit is 0 or negative. With a limit of 3 and a
        // fourth arrival, index 0 is removed from the store, the list and the mirror. The list
        // item is found through _messages[0] before RemoveAt, so that order matters.
        while (_messages.Count > Math.Max(1, _settings.MaxMessagesToKeep))
        {
            _messageStore.Remove([_messages[0].UniqueId]);
            var oldItem = _messageList.Items.Cast<ListViewItem>().FirstOrDefault(existing => existing.Tag == _messages[0]);
            if (oldItem is not null) _messageList.Items.Remove(oldItem);
            _messages.RemoveAt(0);
        }
        // The item has no ListView when the filter hid it, so scrolling is skipped in that case.
        if (_settings.ScrollToNewMessage && item.ListView is not null)
            item.EnsureVisible();
        UpdateMessageButtons();
        if (_settings.BringMainWindowToFront && Visible && WindowState != FormWindowState.Minimized)
        {
            BringMainWindowToFront();
        }
        // Queued on every arrival; QueueMailNotification itself drops the message while the window
        // is visible.
        QueueMailNotification(message);
        // With both automatic options on, the viewer and then the inspector open one after the
        // other as modal dialogs.
        if (_settings.AutomaticallyViewMessage)
        {
            ShowMessage(message, false);
        }
        if (_settings.AutomaticallyInspectMessage)
        {
            ShowMessage(message, true);
        }
    }

    /// <summary>
    /// Adding to the batcher may return a batch that is due at once; the timer is then rescheduled
    /// for anything still pending. When notifications do not apply, the pending batch is discarded
    /// rather than kept.
    /// </summary>
    private void QueueMailNotification(ReceivedMessage message)
    {
        if (!CanNotifyNewMail)
        {
            ResetMailNotifications();
            return;
        }
        var batch = _notificationBatcher.Add(message.Subject, message.From);
        if (batch is not null)
        {
            ShowMailNotification(batch);
        }
        ScheduleMailNotification();
    }

    private bool CanNotifyNewMail => _settings.ShowBalloonNotification &&
        (WindowState == FormWindowState.Minimized || !Visible);

    /// <summary>
    /// Timer tick: the same visibility check as on arrival, then whatever the batcher has collected
    /// is shown.
    /// </summary>
    private void FlushMailNotifications()
    {
        if (!CanNotifyNewMail)
        {
            ResetMailNotifications();
            return;
        }
        var batch = _notificationBatcher.Flush();
        if (batch is not null)
        {
            ShowMailNotification(batch);
        }
        ScheduleMailNotification();
    }

    /// <summary>
    /// The Windows notification is tried first; the tray balloon is only a fallback. The icon is
    /// made visible so the balloon has somewhere to appear.
    /// </summary>
    private void ShowMailNotification(MailNotificationBatch batch)
    {
        if (WindowsNotificationService.TryShowNewMessage(batch.Subject, batch.From, batch.Count))
        {
            return;
        }
        _trayIcon.Visible = true;
        _trayIcon.BalloonTipTitle = WindowsNotificationService.GetTitle(batch.Count);
        var details = WindowsNotificationService.GetDetails(batch.Subject, batch.From, batch.Count);
        // The balloon text is cut to at most 255 characters.
        _trayIcon.BalloonTipText = details[..Math.Min(details.Length, 255)];
        // The clamp keeps the timeout positive and inside int range: a zero duration becomes 1 ms,
        // and a very long one becomes int.MaxValue.
        _trayIcon.ShowBalloonTip((int)Math.Clamp(_notificationBatcher.Duration.TotalMilliseconds, 1, int.MaxValue));
    }

    /// <summary>
    /// The timer restarts only when the batcher reports a next delay; a null delay leaves it
    /// stopped.
    /// </summary>
    private void ScheduleMailNotification()
    {
        _notificationTimer.Stop();
        if (_notificationBatcher.NextTickMilliseconds is int delay)
        {
            _notificationTimer.Interval = delay;
            _notificationTimer.Start();
        }
    }

    private void ResetMailNotifications()
    {
        _notificationTimer.Stop();
        _notificationBatcher.Reset();
    }

    /// <summary>
    /// New sessions start with a message count of "0"; RefreshSession updates the encryption and
    /// count columns (sub-items 2 and 3) as the session progresses.
    /// </summary>
    private void AddSession(SmtpSession session)
    {
        _sessions.Add(session);
        var item = new ListViewItem(session.StartedAt.ToString("yyyy-MM-dd HH:mm:ss")) { Tag = session };
        item.SubItems.Add(session.Client);
        item.SubItems.Add(session.Secure ? UiText.Get("はい") : UiText.Get("いいえ"));
        item.SubItems.Add("0");
        _sessionList.Items.Add(item);
    }

    private void RefreshSession(SmtpSession session)
    {
        // Finds the row by reference to the session object that AddSession or
        // RestorePersistentData stored in its Tag.
        var item = _sessionList.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == session);
        if (item is not null)
        {
            item.SubItems[2].Text = session.Secure ? UiText.Get("はい") : UiText.Get("いいえ");
            item.SubItems[3].Text = session.MessageCount.ToString();
        }
    }

    private void DeleteSelectedMessage()
    {
        if (_messageList.SelectedItems.Count == 0) return;
        // MultiSelect is off, so the first selected item is the only one.
        var item = _messageList.SelectedItems[0];
        _messageStore.Remove([((ReceivedMessage)item.Tag).UniqueId]);
        _messages.Remove((ReceivedMessage)item.Tag);
        _messageList.Items.Remove(item);
        UpdateMessageButtons();
    }

    private void SaveSelectedMessage()
    {
        var message = SelectedMessage();
        if (message is null) return;
        // The suggested file name is the subject with invalid characters replaced, plus ".eml".
        using var dialog = new SaveFileDialog { Filter = UiText.Get("メールメッセージ (*.eml)|*.eml|すべてのファイル (*.*)|*.*"), FileName = MakeSafeFileName(message.Subject) + ".eml" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only IO and permission errors are reported; any other exception is not caught here.
        try { File.WriteAllText(dialog.FileName, message.RawMessage); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, UiText.Format($"メールを保存できませんでした。\n\n{ex.Message}"), "smtp4devlite", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSelectedMessage()
    {
        var message = SelectedMessage();
        if (message is null) return;
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "smtp4devlite");
            Directory.CreateDirectory(directory);
            var safeName = MakeSafeFileName(message.Subject);
            // The name is cut to 80 characters and a 32-digit GUID is added, so repeated opens of
            // the same subject never collide.
            if (safeName.Length > 80) safeName = safeName[..80];
            var path = Path.Combine(directory, $"{safeName}-{Guid.NewGuid():N}.eml");
            // The raw message is written as UTF-8 without a byte-order mark, then opened through
            // its shell file association.
            File.WriteAllText(path, message.RawMessage, new UTF8Encoding(false));
            _temporaryMessageFiles.Add(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, UiText.Format($"メールを開けませんでした。\n\n{ex.Message}"), UiText.Get("メールを開く"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void DeleteTemporaryMessageFiles()
    {
        foreach (var path in _temporaryMessageFiles)
        {
            // A file that cannot be deleted is left behind and no error is shown.
            try { File.Delete(path); }
            catch { /* Another process may still be using the file. */ }
        }
    }

    private void ShowMessage(bool inspect)
    {
        var message = SelectedMessage();
        if (message is null) return;
        using var dialog = new MessageDetailsForm(message, inspect);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Used for automatic and notification-triggered display, where the message is given directly
    /// rather than read from the list selection.
    /// </summary>
    private void ShowMessage(ReceivedMessage message, bool inspect)
    {
        using var dialog = new MessageDetailsForm(message, inspect);
        dialog.ShowDialog(this);
    }

    private void DeleteSelectedSession()
    {
        if (_sessionList.SelectedItems.Count == 0) return;
        var item = _sessionList.SelectedItems[0];
        var session = (SmtpSession)item.Tag;
        // The session is removed from the database first, then from the in-memory list and the
        // view.
        _database.DeleteSession(session.UniqueId);
        _sessions.Remove(session);
        _sessionList.Items.Remove(item);
        UpdateSessionButtons();
    }

    /// <summary>
    /// Messages pass through RefreshMessageList, so the current filter applies. Sessions are
    /// rebuilt like AddSession, but with their saved message counts instead of "0".
    /// </summary>
    private void RestorePersistentData()
    {
        foreach (var message in _messageStore.Snapshot())
            _messages.Add(message);
        RefreshMessageList();
        foreach (var session in _database.LoadSessions())
        {
            _sessions.Add(session);
            var item = new ListViewItem(session.StartedAt.ToString("yyyy-MM-dd HH:mm:ss")) { Tag = session };
            item.SubItems.Add(session.Client);
            item.SubItems.Add(session.Secure ? UiText.Get("はい") : UiText.Get("いいえ"));
            item.SubItems.Add(session.MessageCount.ToString());
            _sessionList.Items.Add(item);
        }
    }

    private void ShowSessionLog()
    {
        if (_sessionList.SelectedItems.Count == 0) return;
        var session = (SmtpSession)_sessionList.SelectedItems[0].Tag;
        using var dialog = new Form { Text = UiText.Format($"セッションログ - {session.Client}"), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(700, 460), MinimumSize = new Size(480, 300), ShowIcon = false };
        // The read-only session log joins the log lines with the platform newline.
        var text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 9.5F), Text = string.Join(Environment.NewLine, session.Log) };
        dialog.Controls.Add(text);
        AppTheme.Apply(dialog);
        dialog.ShowDialog(this);
    }

    private ReceivedMessage? SelectedMessage() => _messageList.SelectedItems.Count == 0 ? null : (ReceivedMessage)_messageList.SelectedItems[0].Tag;

    private void UpdateMessageButtons()
    {
        var selected = _messageList.SelectedItems.Count > 0;
        // Delete-all depends on the mirror, so it stays enabled even when the filter hides every
        // row.
        _deleteAllButton.Enabled = _messages.Count > 0;
        _deleteMessageButton.Enabled = _saveButton.Enabled = _inspectButton.Enabled = _viewButton.Enabled = selected;
    }

    private void UpdateSessionButtons()
    {
        var selected = _sessionList.SelectedItems.Count > 0;
        _deleteSessionButton.Enabled = _viewLogButton.Enabled = selected;
    }

    /// <summary>
    /// Runs the action on the UI thread. Calls from other threads are posted asynchronously with
    /// BeginInvoke, so the calling server thread does not wait; calls after disposal are dropped.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(action); return; }
        action();
    }

    private static ListView CreateListView() => new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        GridLines = true,
        HideSelection = false,
        MultiSelect = false
    };

    private static Image LoadLogo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws unless exactly one embedded resource name ends with the logo file name.
        var resourceName = assembly.GetManifestResourceNames().Single(n => n.EndsWith("smtp4devlite.png", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var source = new Bitmap(stream);
        // GDI+ needs the stream of a stream-loaded bitmap kept open, so a copy is returned; the
        // stream and the first bitmap can then be disposed.
        return new Bitmap(source);
    }

    private ContextMenuStrip CreateTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.Get("smtp4devlite を開く"), null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        // The flag is set before Close so that FormClosing lets this close through.
        menu.Items.Add(UiText.Get("終了"), null, (_, _) => { _allowExit = true; Close(); });
        return menu;
    }

    private void HideToTray()
    {
        // The icon is shown before hiding, so a hidden window is never left without a way back.
        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        ResetMailNotifications();
        Show();
        // Show and Normal come before Activate, so a minimized or hidden window comes back and
        // takes focus.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    internal void ShowFromOtherInstance()
    {
        // The flag is set before restoring so a startup hide still pending from Shown is skipped.
        _showRequestedByOtherInstance = true;
        RestoreFromTray();
        UpdateTrayIcon();
        BringMainWindowToFront();
    }

    private void BringMainWindowToFront()
    {
        // Turning TopMost on briefly pushes the window above others; the previous value is then
        // restored.
        var wasTopMost = TopMost;
        TopMost = true;
        BringToFront();
        Activate();
        TopMost = wasTopMost;
    }

    private void UpdateTrayIcon()
    {
        // The icon shows when the window is hidden in tray mode, or minimized with notifications
        // on. With tray mode off, a hidden window is restored so it cannot stay out of reach.
        _trayIcon.Visible = (_settings.MinimizeToTray && !Visible) ||
            (_settings.ShowBalloonNotification && WindowState == FormWindowState.Minimized);
        if (!_settings.MinimizeToTray && !Visible)
            RestoreFromTray();
    }

    private void ShowLatestFromNotification()
    {
        // Opens the newest message in the mirror, in the viewer or inspector as set, even if the
        // filter hides it.
        if (_messages.Count == 0) return;
        RestoreFromTray();
        ShowMessage(_messages[^1], _settings.InspectFromNotification);
    }

    private void ApplyStartupRegistration()
    {
        try
        {
            // Per-user Run key. The quoted path keeps a path with spaces intact. DeleteValue with
            // false does not throw when the value is missing, and a key that cannot be opened is
            // skipped.
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (_settings.StartAutomaticallyAfterLogin)
                run?.SetValue("smtp4devlite", "\"" + Application.ExecutablePath + "\"");
            else
                run?.DeleteValue("smtp4devlite", false);
        }
        catch { /* Startup policy may prevent per-user Run registration. */ }
    }

    /// <summary>
    /// Each invalid file-name character becomes "_" (for example "Re: report" becomes "Re_
    /// report"). A blank result falls back to a fixed localised name.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(value) ? UiText.Get("メール") : value;
    }
}
