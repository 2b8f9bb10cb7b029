/*
 * Turns log messages written against the DesktopAlertType target into Telerik desktop alerts in
 * the bottom-right corner of the screen, with a header chosen by log level and the message text as
 * the alert body.
 */
using Catel.Logging;

using EldeTia.Foundation.Logging;

using Telerik.Windows.Controls;

namespace EldeTia.UI.Helpers
{
    using System;
    using System.Windows;

    public class DesktopAlertListener : LogListenerBase
    {
        /// <summary>
        /// Resolved once from the application resources when the class is first used, so these
        /// three keys must already be loaded by then.
        /// </summary>
        private static readonly DataTemplate ErrorHeader = (DataTemplate) Application.Current.Resources["ErrorHeaderTemplate"];
        private static readonly DataTemplate WarningHeader = (DataTemplate) Application.Current.Resources["WarningHeaderTemplate"];
        private static readonly DataTemplate InformationHeader = (DataTemplate) Application.Current.Resources["InformationHeaderTemplate"];
        private readonly RadDesktopAlertManager _desktopAlertManager;

        public DesktopAlertListener() : base(false)
        {
            IgnoreCatelLogging = true;
            IsDebugEnabled = false;

            _desktopAlertManager = new RadDesktopAlertManager(AlertScreenPosition.BottomRight);
        }

        protected override bool ShouldIgnoreLogMessage(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time)
        {
            // Returning true drops the message, so only logs whose target type is DesktopAlertType
            // reach Write.
            return log.TargetType != typeof (DesktopAlertType);
        }

        protected override void Write(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time)
        {
            var alert = new RadDesktopAlert();
            // Error, warning and info alerts each show for 3000 ms with their own header, while
            // any other level keeps the alert's default duration and gets no header.
            if (LogEvent.Error.Equals(logEvent))
            {
                alert.ShowDuration = 3000;
                alert.Header = ErrorHeader.LoadContent();
            }
            else if (LogEvent.Warning.Equals(logEvent))
            {
                alert.ShowDuration = 3000;
                alert.Header = WarningHeader.LoadContent();
            }
            else if (LogEvent.Info.Equals(logEvent))
            {
                alert.ShowDuration = 3000;
                alert.Header = InformationHeader.LoadContent();
            }

            alert.Content = message;

            _desktopAlertManager.ShowAlert(alert, true);
        }
    }
}
