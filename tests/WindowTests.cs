/*
 * Drives MainForm end to end on a real WinForms UI thread. Each test saves settings under the
 * temporary HOME, opens the form and sends mail over SMTP from a background thread. It then pumps
 * the message loop until the window reflects the change. Helpers find controls by type and text in
 * the control tree, read private fields by reflection, and inspect modal dialogs from a timer that
 * fires inside the dialog's own loop. The tests share one collection with parallelization off,
 * because they use the same settings file, Application.OpenForms and UiText.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace Smtp4DevLite.Tests;

[CollectionDefinition("Window", DisableParallelization = true)]
public class WindowCollection;

/// <summary>MainForm driven as a user would, on its own UI thread under the display that xvfb-run gives.</summary>
[Collection("Window")]
public class WindowTests
{
    /// <summary>
    /// One link, one remote image and one inline data: image; the HTML check tab must list these
    /// three in this order.
    /// </summary>
    private const string Html = "<p><a href=\"https://example.com/x\">x</a><img src=\"https://example.com/i.png\"><img src=\"data:image/png;base64,iVBORw==\"></p>";

    internal static void OnUiThread(Action action)
    {
        // WinForms controls need an STA thread, so the action runs on a new one and the caller
        // joins it. An exception is rethrown through ExceptionDispatchInfo, which keeps its
        // original stack trace.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception exception) { failure = exception; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static void Pump(Func<bool> condition)
    {
        // Processes pending window messages every 10 ms until the condition holds, so the form's
        // handlers get to run. After 10 seconds it throws TimeoutException.
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Application.DoEvents();
            Thread.Sleep(10);
            if (watch.ElapsedMilliseconds > 10000)
                throw new TimeoutException();
        }
    }

    /// <summary>
    /// Walks depth-first and lists each child before its own descendants. The root itself is not
    /// included.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Returns the first match in that order and throws InvalidOperationException if none matches.
    /// With no predicate, the first control of type T is taken.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);

    private static Button Button(Control root, string text) => Find<Button>(root, button => button.Text == text);

    /// <summary>Runs open, which shows a modal dialog, and inspects that dialog from within its loop before closing it.</summary>
    internal static void WithDialog(Action open, Action<Form> inspect)
    {
        // open does not return while the modal dialog runs, so inspection happens from a 50 ms
        // timer whose ticks the dialog's message loop dispatches. The timer stops at the first
        // modal form it sees, runs inspect and closes the dialog, which lets open return. A
        // failure in inspect is kept and rethrown afterwards. seen fails the test if no dialog
        // ever appeared.
        Exception? failure = null;
        var seen = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal) is not { } dialog)
                return;
            timer.Stop();
            seen = true;
            try { inspect(dialog); }
            catch (Exception exception) { failure = exception; }
            dialog.Close();
        };
        timer.Start();
        open();
        Assert.True(seen);
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private static AppSettings SaveSettings(Action<AppSettings>? change = null)
    {
        // Writes the settings file under the temporary HOME before the form opens, with startup
        // update checks and bringing to front turned off. MainForm receives no settings object, so
        // this file is how a test configures it.
        var settings = new AppSettings
        {
            BindAddress = "127.0.0.1", Port = TestEnvironment.FreePort(), CheckForUpdatesOnStartup = false,
            BringMainWindowToFront = false
        };
        change?.Invoke(settings);
        settings.Save();
        return settings;
    }

    private static MainForm Open(out MessageStore store)
    {
        var form = new MainForm(new PersistentDataStore(TestEnvironment.DatabasePath()));
        // Reads the private _messageStore field by reflection so tests can compare the list with
        // Snapshot. The name must match the field in MainForm.
        store = (MessageStore)typeof(MainForm).GetField("_messageStore", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        form.Show();
        return form;
    }

    private static NotifyIcon Tray(MainForm form) =>
        (NotifyIcon)typeof(MainForm).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static void Exit(MainForm form)
    {
        // Exits through the tray menu's Exit item rather than Close, because Close's effect
        // depends on the tray settings. The form must be disposed afterwards.
        Tray(form).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Exit").PerformClick();
        Assert.True(form.IsDisposed);
    }

    private static void SendMail(AppSettings settings, string subject, string contentType = "text/html", string body = Html)
    {
        // Connects on the UI thread so a refused connection fails there. The SMTP dialogue runs on
        // a background thread so the UI thread stays free to pump messages while the form reacts.
        var client = new LineClient(settings.Port);
        new Thread(() =>
        {
            using (client)
            {
                client.ReadReply();
                client.Command("HELO test");
                client.Command("MAIL FROM:<alice@example.com>");
                client.Command("RCPT TO:<bob@example.com>");
                client.Command("DATA");
                client.Send($"Subject: {subject}\r\nFrom: alice@example.com\r\nTo: bob@example.com\r\nContent-Type: {contentType}\r\n\r\n{body}\r\n.");
                client.ReadReply();
                client.Command("QUIT");
            }
        }).Start();
    }

    [Fact]
    public void ReceivedMailIsListedWithinTheRetentionLimitSearchedAndDeleted()
    {
        // With MaxMessagesToKeep set to 2, sending old, alpha and beta leaves only alpha and beta
        // in both the list and the store.
        var settings = SaveSettings(change => change.MaxMessagesToKeep = 2);
        OnUiThread(() =>
        {
            var form = Open(out var store);
            var status = Find<Label>(form, label => label.Text.StartsWith("SMTP: "));
            // Mail is sent only once the status says listening on the saved port.
            Pump(() => status.Text.StartsWith($"SMTP: listening on {settings.Port}"));
            var messages = (TabPage)Find<TabControl>(form).TabPages[0];
            var list = Find<ListView>(messages);
            foreach (var subject in new[] { "old", "alpha", "beta" })
            {
                SendMail(settings, subject);
                // Each send waits for its own subject to appear, which keeps the arrival order
                // fixed.
                Pump(() => list.Items.Cast<ListViewItem>().Any(item => item.SubItems[1].Text == subject));
            }
            Assert.Equal(["alpha", "beta"], list.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
            Assert.Equal(["alpha", "beta"], store.Snapshot().Select(message => message.Subject));

            var search = Find<TextBox>(messages);
            Assert.Equal("Search subjects", search.PlaceholderText);
            // " BET " matching only "beta" shows the search trims spaces and ignores case.
            search.Text = " BET ";
            Assert.Equal("beta", Assert.Single(list.Items.Cast<ListViewItem>()).SubItems[1].Text);
            search.Text = "";
            // Clearing the search brings back both rows. The first row, alpha, is selected and
            // deleted.
            list.Items[0].Selected = true;
            Button(messages, "Delete").PerformClick();
            Assert.Equal("beta", Assert.Single(store.Snapshot()).Subject);
            Button(messages, "Delete all").PerformClick();
            Assert.Empty(store.Snapshot());
            Assert.Empty(list.Items);

            Button(form, "Stop listening").PerformClick();
            // The parts are joined by a full-width slash, and POP and IMAP show OFF because
            // neither is enabled.
            Assert.Equal("SMTP: stopped ／ POP: OFF ／ IMAP: OFF", status.Text);
            Exit(form);
        });
    }

    [Fact]
    public void ViewerInspectorAndSessionLogShowTheMessage()
    {
        var settings = SaveSettings();
        OnUiThread(() =>
        {
            var form = Open(out _);
            var tabs = Find<TabControl>(form);
            var list = Find<ListView>(tabs.TabPages[0]);
            // Plain and HTML alternatives give both the TEXT and HTML tabs content and give the
            // MIME tree two children.
            SendMail(settings, "multi", "multipart/alternative; boundary=b",
                $"--b\r\nContent-Type: text/plain\r\n\r\nplain text\r\n--b\r\nContent-Type: text/html\r\n\r\n{Html}\r\n--b--");
            Pump(() => list.Items.Count == 1);
            list.Items[0].Selected = true;

            WithDialog(() => Button(tabs.TabPages[0], "View").PerformClick(), viewer =>
            {
                var pages = Find<TabControl>(viewer);
                Assert.Equal(["TEXT", "HTML", "MIME parts", "HTML check"], pages.TabPages.Cast<TabPage>().Select(page => page.Text));
                Assert.Equal("HTML", pages.SelectedTab.Text);
                var rendered = Find<TextBox>(Find<HtmlMessageView>(viewer));
                // The HTML view's text box may be filled later, so the test pumps until it holds
                // the HTML part exactly.
                Pump(() => rendered.Text == Html);
                Assert.Equal("plain text", Find<RichTextBox>(pages.TabPages[0]).Text.Trim());
                // The first tree node is the multipart container, and its second child is the HTML
                // part, numbered 1.2.
                Assert.Equal("1.2  text/html", Find<TreeView>(viewer).Nodes[0].Nodes[1].Text);
                pages.SelectedIndex = 3;
                var check = Find<ListView>(pages.TabPages[3]).Items.Cast<ListViewItem>()
                    .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToList();
                // Each row reads kind|address|note. The link has an empty note, the remote image
                // is marked Remote, and the data: image counts as part of the message.
                Assert.Equal(["Link|https://example.com/x|", "Image|https://example.com/i.png|Remote",
                    "Image|data:image/png;base64,iVBORw==|In the message (cid:/data:)"], check);
            });

            WithDialog(() => Button(tabs.TabPages[0], "Inspect").PerformClick(), inspector =>
            {
                var pages = Find<TabControl>(inspector);
                Assert.Equal(["Headers", "Raw message"], pages.TabPages.Cast<TabPage>().Select(page => page.Text));
                var headers = Find<RichTextBox>(pages.TabPages[0]).Text;
                Assert.Contains("Envelope sender: alice@example.com", headers);
                Assert.Contains("Subject: multi", headers);
                Assert.StartsWith("Subject: multi", Find<RichTextBox>(pages.TabPages[1]).Text);
            });

            tabs.SelectedIndex = 1;
            var sessions = Find<ListView>(tabs.TabPages[1]);
            // The fourth column counts the session's messages and must reach 1. The third reads No
            // for this connection without TLS.
            Pump(() => sessions.Items.Count == 1 && sessions.Items[0].SubItems[3].Text == "1");
            Assert.Equal("No", sessions.Items[0].SubItems[2].Text);
            sessions.Items[0].Selected = true;
            WithDialog(() => Button(tabs.TabPages[1], "View log").PerformClick(), log =>
            {
                Assert.StartsWith("Session log - 127.0.0.1:", log.Text);
                Assert.Contains("MAIL FROM:<alice@example.com>", Find<RichTextBox>(log).Text);
            });
            Button(tabs.TabPages[1], "Delete").PerformClick();
            Assert.Empty(sessions.Items);
            Exit(form);
        });
    }

    [Fact]
    public void WindowStartedInTheTrayNotifiesThroughTheBalloonAndRestores()
    {
        // The window hides itself at startup, so the test pumps until it is invisible and the tray
        // icon is shown.
        var settings = SaveSettings(change => change.MinimizeToTrayOnStartup = true);
        OnUiThread(() =>
        {
            var form = Open(out var store);
            var tray = Tray(form);
            Pump(() => !form.Visible);
            Assert.True(tray.Visible);
            SendMail(settings, "while away");
            Pump(() => store.Snapshot().Length == 1 && tray.BalloonTipTitle.Length > 0);
            Assert.Equal("New mail received", tray.BalloonTipTitle);
            Assert.Equal("while away\nFrom: alice@example.com", tray.BalloonTipText);
            // The first tray menu item brings the window back, visible and in the normal state.
            tray.ContextMenuStrip.Items[0].PerformClick();
            Assert.True(form.Visible);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            Exit(form);
        });
    }

    [Fact]
    public void NewMailAndDoubleClickOpenTheInspectorWhenSet()
    {
        // The chained assignment turns on both AutomaticallyInspectMessage and
        // DoubleClickOpensInspector.
        var settings = SaveSettings(change => change.AutomaticallyInspectMessage = change.DoubleClickOpensInspector = true);
        OnUiThread(() =>
        {
            var form = Open(out _);
            var list = Find<ListView>(form);
            Pump(() => Find<Label>(form, label => label.Text.StartsWith("SMTP: ")).Text.Contains("listening"));
            // The mail is sent inside open, so the inspector that new mail brings up is the dialog
            // found. Pumping ends once the row is listed and no MessageDetailsForm is still open,
            // that is, after the timer has closed it.
            WithDialog(() =>
            {
                SendMail(settings, "automatic");
                Pump(() => list.Items.Count == 1 && !Application.OpenForms.OfType<MessageDetailsForm>().Any());
            }, dialog => Assert.Equal("Inspect - automatic", dialog.Text));
            list.Items[0].Selected = true;
            // OnDoubleClick is protected, so it is invoked by reflection to raise the list's
            // DoubleClick as a user's double-click would.
            var doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            WithDialog(() => doubleClick.Invoke(list, [EventArgs.Empty]), dialog => Assert.Equal("Inspect - automatic", dialog.Text));
            Exit(form);
        });
    }

    [Fact]
    public void StartRestoresStoredDataRegistersAtLoginAndFollowsLanguageAndTheme()
    {
        // Login registration is on and listening at launch is off. With neither the tray nor
        // balloons enabled, closing the window quits.
        var settings = SaveSettings(change =>
        {
            change.StartListeningOnLaunch = false;
            change.StartAutomaticallyAfterLogin = true;
            change.MinimizeToTray = change.ShowBalloonNotification = false;
        });
        var databasePath = TestEnvironment.DatabasePath();
        var database = new PersistentDataStore(databasePath);
        // A message and a session are stored before the form opens, so the asserts below show they
        // are loaded at start.
        database.SaveMessage(MailParser.Create("a@example.com", ["b@example.com"], "Subject: kept\r\n\r\nx\r\n"), 10);
        database.SaveSession(new SmtpSession { Client = "127.0.0.1:1000", MessageCount = 1 });
        // Makes sure the Run key exists. The test later reads the quoted executable path under the
        // name smtp4devlite from it.
        using (Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { }
        // Language and theme are process-wide, so the finally block resets them for the other
        // tests.
        UiText.Initialize(UiLanguage.Japanese);
        AppTheme.Initialize(true);
        try
        {
            OnUiThread(() =>
            {
                var form = new MainForm(new PersistentDataStore(databasePath));
                form.Show();
                var status = Find<Label>(form, label => label.Text.StartsWith("SMTP: "));
                Pump(() => status.Text.StartsWith("SMTP: 停止中"));
                Assert.Equal("kept", Find<ListView>(form).Items[0].SubItems[1].Text);
                Assert.Equal("1", Find<ListView>(Find<TabControl>(form).TabPages[1]).Items[0].SubItems[3].Text);
                // The dark theme sets the form background to RGB 32, 32, 32.
                Assert.Equal(Color.FromArgb(32, 32, 32), form.BackColor);
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", run!.GetValue("smtp4devlite"));
                // A port that another program holds gives the error dialog and leaves SMTP stopped.
                var holder = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, settings.Port);
                holder.Start();
                // The error dialog's title is checked, and SMTP stays stopped.
                WithDialog(() => Button(form, "待受を開始").PerformClick(), dialog => Assert.Equal("smtp4devlite", dialog.Text));
                Assert.Equal("SMTP: 停止中 ／ POP: OFF ／ IMAP: OFF", status.Text);
                holder.Stop();
                Button(form, "待受を開始").PerformClick();
                Assert.StartsWith("SMTP: ", status.Text);
                Assert.EndsWith("で待受中 ／ POP: OFF ／ IMAP: OFF", status.Text);
                // A successful start shows the status in AppTheme.Success.
                Assert.Equal(AppTheme.Success, status.ForeColor);
                // With neither the tray nor notifications on, closing the window quits.
                form.Close();
                Assert.True(form.IsDisposed);
            });
        }
        finally
        {
            UiText.Initialize(UiLanguage.English);
            AppTheme.Initialize(false);
        }
    }

    [Fact]
    public void SettingsDialogSavesAndRestartsTheServersThatWereListening()
    {
        var settings = SaveSettings();
        // A second free port, reserved before the form opens, for the settings dialog to switch
        // to.
        var newPort = TestEnvironment.FreePort();
        OnUiThread(() =>
        {
            var form = Open(out _);
            var status = Find<Label>(form, label => label.Text.StartsWith("SMTP: "));
            Pump(() => status.Text.StartsWith($"SMTP: listening on {settings.Port}"));
            WithDialog(() => Button(form, "Settings").PerformClick(), dialog =>
            {
                Find<NumericUpDown>(dialog, box => box.AccessibleName == "Port").Value = newPort;
                Find<CheckBox>(dialog, box => box.Text == "Enable SMTP fault simulation").Checked = true;
                // OK saves the dialog's values and closes it, which ends WithDialog.
                Button(dialog, "OK").PerformClick();
            });
            // SMTP was listening, so it is restarted on newPort. The status gains the
            // fault-simulation note and turns AppTheme.Error.
            Assert.StartsWith($"SMTP: listening on {newPort}", status.Text);
            Assert.EndsWith(" / Fault simulation: ON", status.Text);
            Assert.Equal(AppTheme.Error, status.ForeColor);
            // The new port is in the saved settings file, and the restarted server greets with 220
            // on that port.
            Assert.Equal(newPort, AppSettings.Load().Port);
            using (var client = new LineClient(newPort))
                Assert.StartsWith("220", client.ReadLine());
            Exit(form);
        });
    }
}
