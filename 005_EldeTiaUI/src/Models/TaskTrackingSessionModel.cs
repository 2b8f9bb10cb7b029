/*
 * Catel model holding the known task-tracking sessions and the one currently in use. Assigning a
 * different, non-null current session first logs a "Connected to" message built from the session's
 * system and connection summary. Only then is the value stored and change notification raised. The
 * message is logged directly on the WPF UI thread and otherwise queued to the application
 * dispatcher at background priority, so the setter can be called from any thread while
 * Application.Current exists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using EldeTia.Foundation.TaskTracking;

namespace EldeTia.UI.Models;

public class TaskTrackingSessionModel : ModelBase, ITaskTrackingSessionModel, INotifyPropertyChanged
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(TaskTrackingSessionModel));
    
    public static readonly PropertyData TaskTrackingSessionCollectionProperty = RegisterProperty(nameof(TaskTrackingSessionCollection), typeof(ObservableCollection<ITaskTrackingSession>));

    public ObservableCollection<ITaskTrackingSession> TaskTrackingSessionCollection
    {
        get { return GetValue<ObservableCollection<ITaskTrackingSession>>(TaskTrackingSessionCollectionProperty); }
        set { SetValue(TaskTrackingSessionCollectionProperty, value); }
    }

    public static readonly PropertyData CurrentTaskTrackingSessionProperty = RegisterProperty(nameof(CurrentTaskTrackingSession), typeof(ITaskTrackingSession));

    public ITaskTrackingSession CurrentTaskTrackingSession
    {
        get { return GetValue<ITaskTrackingSession>(CurrentTaskTrackingSessionProperty); }
        set
        {
            // Re-assigning the same session, or assigning null, stores the value without logging
            // anything.
            if (!Equals(CurrentTaskTrackingSession, value))
            {
                if (value != null)
                {
                    AlertTaskTrackingConnection(value);
                }
            }
            SetValue(CurrentTaskTrackingSessionProperty, value);
        }
    }

    public TaskTrackingSessionModel()
    {
        TaskTrackingSessionCollection = new FastObservableCollection<ITaskTrackingSession>();
    }

    private void AlertTaskTrackingConnection(ITaskTrackingSession value)
    {
        var sb = new StringBuilder();
        sb.Append("Connected to ");
        sb.Append(value.TaskTrackingSystem);
        sb.Append(Environment.NewLine);
        sb.Append(value.ConnectionSummary);

        // Application.Current must be non-null here. The message text is built before the thread
        // check, so both paths log the same string.
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            _logger.Info(sb.ToString());
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _logger.Info(sb.ToString());
            }));
        }
    }
}
