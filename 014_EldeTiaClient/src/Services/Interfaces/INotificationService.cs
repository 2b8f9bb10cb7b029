/*
 * Contract for showing error, warning and information notifications, with one information overload
 * that also takes an expiration. It holds the notifications in an observable collection with an
 * unread count and a change event, plus mark-all-read, clear and remove operations.
 */
using EldeTia.Client.Contracts.Models;
using System.Collections.ObjectModel;

namespace EldeTia.Client.Services.Interfaces;

public interface INotificationService
{
    Task ShowErrorNotification(string message);

    Task ShowWarningNotification(string message);

    Task ShowInformationNotification(string message, TimeSpan expiration);

    Task ShowInformationNotification(string message);

    ObservableCollection<NotificationItem> Notifications { get; }

    int UnreadCount { get; }

    event Action UnreadCountChanged;

    void MarkAllAsRead();

    void ClearAll();

    void RemoveNotification(NotificationItem item);
}
