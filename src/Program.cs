/*
 * Starts the desktop app as a single instance within the user's session. Settings load first so
 * text and theme are ready before any window; a named event and a named mutex then show whether
 * another instance runs, in which case the event is signalled to bring that window forward and
 * this process exits. Otherwise the main form is built, a thread-pool wait turns each later signal
 * into a call on the form's UI thread, and the message loop runs until the form closes.
 */
using Forms = System.Windows.Forms;

namespace Smtp4DevLite;

internal static class Program
{
    private const string SingleInstanceMutexName = @"Local\Smtp4DevLite.SingleInstance";
    private const string ShowMainWindowEventName = @"Local\Smtp4DevLite.ShowMainWindow";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var settings = AppSettings.Load();
        UiText.Initialize(settings.Language);
        AppTheme.Initialize(settings.DarkMode);
        using var showMainWindow = new EventWaitHandle(
            false, EventResetMode.AutoReset, ShowMainWindowEventName);
        using var mutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            showMainWindow.Set();
            return;
        }
        WindowsNotificationService.Initialize();
        MainForm form;
        try
        {
            form = new MainForm(null);
        }
        catch (Exception exception)
        {
            Forms.MessageBox.Show(UiText.Format(
                $"保存データベースを開けませんでした。\n\n{PersistentDataStore.DefaultDatabasePath}\n\n{exception.Message}"),
                "smtp4devlite", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
            mutex.ReleaseMutex();
            return;
        }
        // Forces the window handle to exist, so BeginInvoke from the wait callback has a target as
        // soon as signals arrive.
        _ = form.Handle;
        var wait = ThreadPool.RegisterWaitForSingleObject(
            showMainWindow, ShowExistingWindow, form, Timeout.Infinite, executeOnlyOnce: false);
        try
        {
            Forms.Application.Run(form);
        }
        finally
        {
            wait.Unregister(null);
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Ignores signals once the form is gone or has no handle; an InvalidOperationException from a
    /// handle destroyed between the check and BeginInvoke is swallowed.
    /// </summary>
    private static void ShowExistingWindow(object? state, bool timedOut)
    {
        if (timedOut || state is not MainForm form
            || form.IsDisposed || !form.IsHandleCreated)
            return;
        try
        {
            form.BeginInvoke(form.ShowFromOtherInstance);
        }
        catch (InvalidOperationException) { }
    }
}
