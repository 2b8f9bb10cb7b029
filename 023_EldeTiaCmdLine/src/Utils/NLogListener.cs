/*
 * Forwards Catel log messages at debug, info, warning and error level to NLog. Each override picks
 * an NLog logger from the Catel log's target type: DeploymentLogType, or any type whose full name
 * contains the Deployment constant, goes to one shared logger named by that constant, and every
 * other type goes to a logger named after its own full type name. Only the message text is passed
 * on.
 */
using System;

using EldeTia.Foundation;

using Catel.Logging;

using NLog;

namespace EldeTia.CmdLine.Utils
{
    public class NLogListener : LogListenerBase
    {
        public NLogListener() : base(false) { }

        protected override void Debug(ILog log, string message, object extraData, LogData logData, DateTime time)
        {
            Logger nlog;
            // Type.ToString() includes the namespace and Contains is case-sensitive, so a type
            // whose namespace holds the constant is also routed to the shared logger.
            if (log.TargetType == typeof(DeploymentLogType) || log.TargetType.ToString().Contains(DeploymentConstants.Deployment))
            {
                nlog = LogManager.GetLogger(DeploymentConstants.Deployment);
            }
            else
            {
                // Named by full type name, so NLog rules can match on namespace prefixes.
                nlog = LogManager.GetLogger(log.TargetType.ToString());
            }
            nlog.Debug(message);
        }

        protected override void Info(ILog log, string message, object extraData, LogData logData, DateTime time)
        {
            Logger nlog;
            if (log.TargetType == typeof(DeploymentLogType) || log.TargetType.ToString().Contains(DeploymentConstants.Deployment))
            {
                nlog = LogManager.GetLogger(DeploymentConstants.Deployment);
            }
            else
            {
                nlog = LogManager.GetLogger(log.TargetType.ToString());
            }
            nlog.Info(message);
        }

        protected override void Warning(ILog log, string message, object extraData, LogData logData, DateTime time)
        {
            Logger nlog;
            if (log.TargetType == typeof(DeploymentLogType) || log.TargetType.ToString().Contains(DeploymentConstants.Deployment))
            {
                nlog = LogManager.GetLogger(DeploymentConstants.Deployment);
            }
            else
            {
                nlog = LogManager.GetLogger(log.TargetType.ToString());
            }
            nlog.Warn(message);
        }

        protected override void Error(ILog log, string message, object extraData, LogData logData, DateTime time)
        {
            Logger nlog;
            if (log.TargetType == typeof(DeploymentLogType) || log.TargetType.ToString().Contains(DeploymentConstants.Deployment))
            {
                nlog = LogManager.GetLogger(DeploymentConstants.Deployment);
            }
            else
            {
                nlog = LogManager.GetLogger(log.TargetType.ToString());
            }
            // Only the text is sent, with no exception object attached.
            nlog.Error(message);
        }
    }
}
