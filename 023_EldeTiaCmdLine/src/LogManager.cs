/*
 * Builds one Serilog-backed logger provider for the process and hands out
 * Microsoft.Extensions.Logging loggers from it, by name, by type or by the calling class. The
 * static constructor runs InitializeLoggingProvider, which creates the level switch and then
 * forces the Lazy to build the provider. The builder stores the provider in _loggerProvider
 * through AddProvider, and every GetLogger call reads that field. SetLogLevel later moves the
 * shared switch, which changes the minimum level only of a logger built from a JSON config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using EldeTia.Common.Logging;
using EldeTia.Foundation.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace EldeTia.CmdLine
{
    public static class LogManager
    {
        /// <summary>
        /// Every logger factory method reads this field. AddProvider can replace it, after which
        /// only loggers created from then on use the new provider.
        /// </summary>
        private static ILoggerProvider _loggerProvider;
        private static LoggingLevelSwitch _loggingLevelSwitch;

        /// <summary>
        /// ExecutionAndPublication runs BuildLoggerProvider at most once, even if several threads
        /// reach Value at the same time.
        /// </summary>
        private static readonly Lazy<ILoggerProvider> LoggerProvider = new Lazy<ILoggerProvider>(BuildLoggerProvider, LazyThreadSafetyMode.ExecutionAndPublication);

        static LogManager()
        {
            InitializeLoggingProvider();
        }

        public static void AddProvider(ILoggerProvider loggerProvider)
        {
            _loggerProvider = loggerProvider;
        }

        public static void InitializeLoggingProvider()
        {
            // The switch must exist before LoggerProvider.Value below, because BuildLoggerProvider
            // passes it to MinimumLevel.ControlledBy.
            _loggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

            if (!LoggerProvider.IsValueCreated)
            {
                var loggerProvider = LoggerProvider.Value;
                // This log call needs _loggerProvider, which BuildLoggerProvider sets through
                // AddProvider before returning.
                GetCurrentClassLogger().LogDebug("Initialized Provider '" + loggerProvider.GetType().FullName + "'");
            }
        }

        public static void SetLogLevel(LogLevel logLevel)
        {
            // Maps each level to its Serilog counterpart: Critical becomes Fatal and Trace becomes
            // Verbose. LogLevel.None or any other value leaves the level unchanged.
            switch (logLevel)
            {
                case LogLevel.Debug:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                    break;
                case LogLevel.Error:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Error;
                    break;
                case LogLevel.Information:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Information;
                    break;
                case LogLevel.Warning:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Warning;
                    break;
                case LogLevel.Critical:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Fatal;
                    break;
                case LogLevel.Trace:
                    _loggingLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
                    break;
                default:
                    // Do nothing
                    break;
            }
        }

        private static ILoggerProvider BuildLoggerProvider()
        {
            // Config files are looked up next to the executing assembly, not in the working
            // directory.
            var codeBase = Assembly.GetExecutingAssembly().Location;
            var directoryName = Path.GetDirectoryName(codeBase);

            // define the environment that we are running in.
            var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

            // we will first check for a serilog config for the specific environment (i.e. 'serilog.debug.json').
            if (File.Exists(Path.Combine(directoryName, string.IsNullOrEmpty(environment) ? "serilog.json" : ("serilog." + environment.ToLowerInvariant() + ".json"))))
            {
                // Example: ASPNETCORE_ENVIRONMENT=Development selects serilog.development.json,
                // and an unset or empty variable selects serilog.json. Environment variables are
                // added after the file, so matching keys override its settings.
                var builder = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(directoryName, string.IsNullOrEmpty(environment) ? "serilog.json" : ("serilog." + environment.ToLowerInvariant() + ".json")))
                .AddEnvironmentVariables();
                var configuration = builder.Build();

                // The JSON config may add its own sinks, and ControlledBy lets the switch set the
                // overall minimum. The in-memory writer still takes only Information and above.
                // Passing true lets the provider dispose the Serilog logger.
                var loggerProvider = new SerilogLoggerProvider(new LoggerConfiguration()
                    .ReadFrom.Configuration(configuration)
                    .MinimumLevel.ControlledBy(_loggingLevelSwitch)
                    .WriteTo.TextWriter(InMemoryWriter.Instance.LogWriter,
                        LogEventLevel.Information,
                        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                        null)
                    .CreateLogger(), true);

                AddProvider(loggerProvider);
                return loggerProvider;
            }

            // With no matching JSON file, only the in-memory writer gets the log.
            var provider = new SerilogLoggerProvider(new LoggerConfiguration()
                .WriteTo.TextWriter(InMemoryWriter.Instance.LogWriter,
                    LogEventLevel.Information,
                    "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    null)
                .CreateLogger(), true);

            // This fallback logger has no ControlledBy, so it keeps Serilog's default minimum of
            // Information and SetLogLevel does not move it.
            AddProvider(provider);
            return provider;
        }

        /// <summary>
        /// NoInlining on this method and on GetCallingType keeps both as real stack frames, so the
        /// frame index in GetCallingType stays correct.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            Type callingType = GetCallingType();
            return _loggerProvider.CreateLogger(callingType.FullName);
        }

        public static ILogger GetLogger(Type type)
        {
            // Creates a new logger from the current provider, with the type's full name as its
            // category.
            return _loggerProvider.CreateLogger(type.FullName);
        }

        public static ILogger GetLogger(string name)
        {
            return _loggerProvider.CreateLogger(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type GetCallingType()
        {
            // Frame 0 is GetCallingType, frame 1 is GetCurrentClassLogger and frame 2 is its
            // caller. Called from InitializeLoggingProvider, this yields the category
            // EldeTia.CmdLine.LogManager.
            return new StackFrame(2, false).GetMethod().DeclaringType;
        }
    }
}
