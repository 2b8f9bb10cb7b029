/*
 * Parses the command-line arguments, applies global settings and the log level, then hands control
 * to one mode runner and turns its outcome into the process exit code. Modes are tested in a fixed
 * order: deployment, reversal, generate, history. The first one set wins. Each runner is
 * constructed, then initialised, then executed. A help request prints the general usage, then the
 * chosen mode's usage, and returns 0. Any exception escaping a runner is logged and mapped to exit
 * code 1.
 */
using EldeTia.CmdLine.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace EldeTia.CmdLine
{
    public static class CmdLine
    {
        private static readonly ILogger Logger = LogManager.GetLogger("ADS");

        public static void Main(string[] args)
        {
            // Execute's return value becomes the process exit code: 0 for success, nonzero for
            // failure.
            Environment.Exit(Execute(args));
        }

        public static int Execute(string[] args)
        {
            try
            {
                // The setting is applied only when it is present and parses as a boolean;
                // otherwise GlobalSettings keeps its existing value.
                if (bool.TryParse(ConfigurationManager.AppSettings["UseUnixStyleLineEndings"], out bool useUnixStyleLineEndings))
                {
                    Common.GlobalSettings.Instance.UseUnixStyleLineEndings = useUnixStyleLineEndings;
                }

                var cmdLineParms = new Arguments(args);

                // The general usage prints for any help request. When no mode is also given, the
                // final else branch prints it again with every mode's usage and returns 1.
                if (cmdLineParms.InHelpMode)
                {
                    ShowUsage();
                }

                if (cmdLineParms.DebugEnabled)
                {
                    EnableDebugLogging();
                }

                // Checked after the debug flag, so when both flags are given the trace level is
                // the one left in effect.
                if (cmdLineParms.TraceEnabled)
                {
                    EnableTraceLogging();
                }

                // The order of these tests sets precedence: when several mode flags are given,
                // only the first matching branch runs.
                if (cmdLineParms.InDeploymentMode)
                {
                    if (cmdLineParms.InHelpMode)
                    {
                        DeploymentCmdLine.ShowDeploymentUsage();
                        return 0;
                    }

                    var deploymentCmdLine = new DeploymentCmdLine(cmdLineParms);
                    // Initialise must run before Execute so the runner has its services and
                    // settings in place.
                    deploymentCmdLine.Initialise();

                    var result = deploymentCmdLine.Execute(CancellationToken.None);

                    // Any nonzero result counts as failure, and the runner's own code is passed
                    // back unchanged as the exit code.
                    Logger.LogInformation(result != 0 ? "Info: deployment failed." : "Info: deployment completed.");

                    return result;
                }
                else if (cmdLineParms.InReverseMode)
                {
                    // Same construct, initialise and execute sequence as deployment mode; only the
                    // help text and log messages differ here.
                    if (cmdLineParms.InHelpMode)
                    {
                        DeploymentCmdLine.ShowReversalUsage();
                        return 0;
                    }

                    var deploymentCmdLine = new DeploymentCmdLine(cmdLineParms);
                    deploymentCmdLine.Initialise();

                    var result = deploymentCmdLine.Execute(CancellationToken.None);

                    Logger.LogInformation(result != 0 ? "Info: reversal failed." : "Info: reversal completed.");

                    return result;
                }
                else if (cmdLineParms.InGenerateMode)
                {
                    if (cmdLineParms.InHelpMode)
                    {
                        ComponentCmdLine.ShowUsage();
                        return 0;
                    }

                    var componentCmdLine = new ComponentCmdLine(cmdLineParms);
                    componentCmdLine.Initialise();

                    var result = componentCmdLine.Execute();

                    Logger.LogInformation(result != 0 ? "Info: generate scripts failed." : "Info: generate scripts completed.");

                    return result;
                }
                else if (cmdLineParms.InExtractHistoryMode)
                {
                    if (cmdLineParms.InHelpMode)
                    {
                        ExtractHistoryCmdLine.ShowUsage();
                        return 0;
                    }

                    var historyCmdLine = new ExtractHistoryCmdLine(cmdLineParms);
                    historyCmdLine.Initialise();

                    var result = historyCmdLine.Execute();

                    // Logged whatever value result holds, but that result is still returned as the
                    // exit code.
                    Logger.LogInformation("Info: History extract completed.");

                    return result;
                }
                else
                {
                    // Reached whenever no mode flag is set, including help requests that name no
                    // mode.
                    Logger.LogError("Error: Mode option not specified.");

                    ShowUsage();
                    DeploymentCmdLine.ShowDeploymentUsage();
                    DeploymentCmdLine.ShowReversalUsage();
                    ComponentCmdLine.ShowUsage();
                    ExtractHistoryCmdLine.ShowUsage();

                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from argument parsing, runner construction, Initialise and
                // Execute alike, so a failure at any of these steps yields exit code 1 rather than
                // an unhandled crash.
                Logger.LogError(ex, ex.Message);
                return 1;
            }
        }

        private static void EnableDebugLogging()
        {
            LogManager.SetLogLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
        }

        private static void EnableTraceLogging()
        {
            LogManager.SetLogLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
        }

        private static void ShowUsage()
        {
            Console.WriteLine("EldeTia.CmdLine");
            Console.WriteLine("Copyright (C) Example Software Ltd");
            Console.WriteLine(string.Empty);
            Console.WriteLine("Usage:");
            Console.WriteLine("  EldeTia.CmdLine.exe [Mode] [options]");
            Console.WriteLine(string.Empty);
            Console.WriteLine("Modes:");
            Console.WriteLine("  -D : --deployment  : [flag] run in deployment mode");
            Console.WriteLine("  -R : --reverse     : [flag] run in reversal mode");
            Console.WriteLine("  -H : --history     : [flag] run in extract history mode");
            Console.WriteLine("  -G : --generate    : [flag] run in generate components mode");
        }
    }
}
