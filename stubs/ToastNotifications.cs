// Stand-in for Microsoft.Toolkit.Uwp.Notifications, which cannot be restored for net48 here; Windows'
// notification centre is not on these machines either. Show reports that notifications are not
// available, so the program falls back to its tray balloon. Only the members that it calls exist.
namespace Microsoft.Toolkit.Uwp.Notifications;

public sealed class ToastContentBuilder
{
    private readonly List<string> _texts = [];

    public ToastContentBuilder AddText(string text)
    {
        _texts.Add(text);
        return this;
    }

    public void Show() => throw new PlatformNotSupportedException(
        "Windows notifications are not available here: " + string.Join(" / ", _texts));
}

public static class ToastNotificationManagerCompat
{
    /// <summary>Raised when a notification is clicked; nothing here can raise it.</summary>
    public static event Action<object>? OnActivated { add { } remove { } }
}
