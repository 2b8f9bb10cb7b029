/*
 * Shows notifications through a WindowNotificationManager that is created on first use for each
 * window and held in a ConditionalWeakTable. Later toasts reuse that window's manager, and the
 * entry does not keep a closed window alive.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace EldeTia.Client.Utils;

/// <summary>
/// Short-lived notifications in the corner of a window; one notification manager per window.
/// </summary>
public static class ToastHelper
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TopLevel, WindowNotificationManager> Managers = new();

    public static void ShowInformationToast(Window? window, string title, string message) =>
        Show(window, title, message, NotificationType.Information);

    public static void ShowWarningToast(Window? window, string title, string message) =>
        Show(window, title, message, NotificationType.Warning);

    private static void Show(Window? window, string title, string message, NotificationType type)
    {
        // With no window the toast is dropped silently.
        if (window is null) return;
        // The manager is placed bottom right and shows at most three toasts at a time.
        var manager = Managers.GetValue(window, w => new WindowNotificationManager(w) { Position = NotificationPosition.BottomRight, MaxItems = 3 });
        manager.Show(new Notification(title, message, type));
    }
}
