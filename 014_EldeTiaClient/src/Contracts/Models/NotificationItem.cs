using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls.Notifications;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents a notification item with title, message, type, and read status.
/// Used for toast and in-app notifications for reusable types.
/// </summary>
public class NotificationItem : INotifyPropertyChanged
{
    /// <summary>
    /// Only IsRead raises change notifications; Title, Message, Timestamp and Type are plain
    /// properties, so bound views do not see later changes to them.
    /// </summary>
    private bool _isRead;

    /// <summary>
    /// Gets or sets the title of the notification.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the message content of the notification.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the timestamp of when the notification was created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// Gets or sets the type of the notification (e.g., Information, Warning, Error, etc.).
    /// </summary>
    public NotificationType Type { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the notification has been read by the user.
    /// </summary>
    public bool IsRead 
    { 
        get => _isRead;
        set
        {
            // The equality check keeps PropertyChanged from firing when a binding writes back the
            // same value, so a re-read item raises no extra notification.
            if (_isRead != value)
            {
                _isRead = value;
                OnPropertyChanged();
            }
        }
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Called when a property value changes, invokes the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raised synchronously on the setter's thread, so handlers run before the setter returns.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
