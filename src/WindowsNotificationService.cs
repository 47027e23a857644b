using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace Smtp4DevLite;

/// <summary>Windows notifications for new mail; MainForm falls back to the tray balloon when they cannot be shown.</summary>
internal static class WindowsNotificationService
{
    /// <summary>Raised when the user clicks one of the program's notifications.</summary>
    public static event Action? Activated;

    public static void Initialize() => ToastNotificationManagerCompat.OnActivated += _ => Activated?.Invoke();

    /// <summary>Windows' "show notifications for" setting; 5 seconds where it is absent.</summary>
    public static TimeSpan GetMessageDuration()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Accessibility");
            if (key?.GetValue("MessageDuration") is int seconds && seconds > 0)
                return TimeSpan.FromSeconds(seconds);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        return TimeSpan.FromSeconds(5);
    }

    public static string GetTitle(long count) => count == 1
        ? UiText.Get("新しいメールを受信しました")
        : UiText.Format($"{count} 件の新しいメールを受信しました");

    public static string GetDetails(string subject, string from, long count) => count == 1
        ? UiText.Format($"{subject}\n差出人: {from}")
        : UiText.Format($"最新: {subject}\n差出人: {from}");

    public static bool TryShowNewMessage(string subject, string from, long count)
    {
        try
        {
            new ToastContentBuilder().AddText(GetTitle(count)).AddText(GetDetails(subject, from, count)).Show();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
