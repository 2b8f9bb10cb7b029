/*
 * Keeps every notification in memory, newest first, with an unread count the UI can observe
 * through UnreadCountChanged. The Show methods build an item, post its insertion to the Avalonia
 * UI thread and return an already-completed task, so the item appears only once the dispatcher
 * runs. Marking, clearing and removing act on the collection directly and adjust the count through
 * its private setter.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Services.Interfaces;

namespace EldeTia.Client.Services;

public class NotificationService : INotificationService
{
    private int _unreadCount = 0;

    public event Action? UnreadCountChanged;

    public int UnreadCount
    {
        get => _unreadCount;
        // The event fires only on a real change, so MarkAllAsRead with nothing unread raises
        // nothing.
        private set
        {
            if (_unreadCount != value)
            {
                _unreadCount = value;
                UnreadCountChanged?.Invoke();
            }
        }
    }

    public ObservableCollection<NotificationItem> Notifications { get; } = [];

    public NotificationService(IEventAggregatorService eventAggregator)
    {
    }

    public Task ShowErrorNotification(string message)
    {
        AddNotification("Error", NotificationType.Error, message);
        return Task.CompletedTask;
    }

    public Task ShowWarningNotification(string message)
    {
        AddNotification("Warning", NotificationType.Warning, message);
        return Task.CompletedTask;
    }

    public Task ShowInformationNotification(string message)
    {
        AddNotification("Information", NotificationType.Information, message);
        return Task.CompletedTask;
    }

    public Task ShowInformationNotification(string message, TimeSpan expiration)
    {
        // The expiration is ignored as all notifications are stored.
        AddNotification("Information", NotificationType.Information, message);
        return Task.CompletedTask;
    }

    private void AddNotification(string title, NotificationType type, string message)
    {
        var item = new NotificationItem
        {
            Title = title,
            Message = message,
            Type = type,
            Timestamp = DateTime.Now
        };

        // The timestamp is taken on the calling thread, but the insert and increment run together
        // on the UI thread; inserting at index 0 keeps the newest item first.
        Dispatcher.UIThread.Post(() =>
        {
            Notifications.Insert(0, item);
            UnreadCount++;
        });
    }

    public void MarkAllAsRead()
    {
        foreach (var notification in Notifications)
        {
            notification.IsRead = true;
        }
        UnreadCount = 0;
    }

    public void ClearAll()
    {
        Notifications.Clear();
        UnreadCount = 0;
    }

    public void RemoveNotification(NotificationItem item)
    {
        Notifications.Remove(item);
        // Clamps the count to the remaining items. With 3 items all unread, removing one drops the
        // count to 2; with only 1 unread it stays 1, whether or not the removed item was read.
        if (UnreadCount > Notifications.Count)
            UnreadCount = Notifications.Count;
    }
}
