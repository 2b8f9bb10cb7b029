using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using Environment = System.Environment;
using ILogger = Microsoft.Extensions.Logging.ILogger;


namespace EldeTia.Common.Logging
{
    public static class LogManager
    {
        /******************
        * PRIVATE FIELDS *
        *****************/
        #region PRIVATE FIELDS

        private static ILoggerProvider _loggerProvider;
        private static LoggingLevelSwitch _loggingLevelSwitch;

        /// <summary>
        /// Sink the log viewer reads from; it drops events until activated.
        /// </summary>
        public static InMemoryLogSink InMemorySink { get; private set; }

        /// <summary>
        /// The file the Serilog File sink writes to, or null when none is configured.
        /// </summary>
        public static string CurrentLogFilePath => ResolveLogFilePath(_logFilePath);

        private static string _logFilePath;

        /// <summary>
        /// Initialize the Extension Specific Logger Provider
        /// </summary>
        private static readonly Lazy<ILoggerProvider> LoggerProvider = new Lazy<ILoggerProvider>(BuildLoggerProvider);

        #endregion PRIVATE FIELDS


        /*********************
        * CONSTRUCT / DESTROY*
        *********************/
        #region CONSTRUCT / DESTROY

        static LogManager()
        {
            // Runs before any public member is used, so _loggerProvider and _loggingLevelSwitch are
            // set by the time callers create loggers.
            InitializeLoggingProvider();
        }

        #endregion CONSTRUCT / DESTROY


        /***************
        * PUBLIC METHODS
        ***************/
        #region PUBLIC METHODS

        public static void AddProvider(ILoggerProvider loggerProvider)
        {
            // Replaces the factory that every later GetLogger and GetCurrentClassLogger call uses.
            // Loggers created before the call keep the old factory.
            _loggerProvider = loggerProvider;
        }
        
        /// <summary>
        /// Force the Logging Provider to Initialize before we do
        /// </summary>
        public static void InitializeLoggingProvider()
        {
            // A new switch is made on every call. The Serilog logger is built once, with the switch
            // of the first call, so SetLogLevel acts on it only until a later call replaces it.
            _loggingLevelSwitch = new LoggingLevelSwitch();
            if (!LoggerProvider.IsValueCreated)
            {
                var provider = LoggerProvider.Value;
                // This logs through _loggerProvider, which BuildLoggerProvider assigned through
                // AddProvider while the Lazy value was being created.
                LogManager.GetCurrentClassLogger().LogDebug($"Initialized Provider '{provider.GetType().FullName}'");
            }
        }

        public static void SetLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Critical:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Fatal;
                    break;

                case LogLevel.Error:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Error;
                    break;

                case LogLevel.Warning:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Warning;
                    break;

                case LogLevel.Information:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Information;
                    break;

                case LogLevel.Debug:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Debug;
                    break;

                case LogLevel.Trace:
                    _loggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Verbose;
                    break;

                // Levels that are not mapped, such as None, leave the current minimum unchanged.
                default:
                    break;
            }
        }

        public static LogLevel GetLogLevel()
        {
            return _loggingLevelSwitch.MinimumLevel switch
            {
                Serilog.Events.LogEventLevel.Fatal => LogLevel.Critical,
                Serilog.Events.LogEventLevel.Error => LogLevel.Error,
                Serilog.Events.LogEventLevel.Warning => LogLevel.Warning,
                Serilog.Events.LogEventLevel.Debug => LogLevel.Debug,
                Serilog.Events.LogEventLevel.Verbose => LogLevel.Trace,
                _ => LogLevel.Information
            };
        }

        public static InMemoryLogSink ActivateInMemorySink()
        {
            if (InMemorySink != null) InMemorySink.IsActive = true;
            return InMemorySink;
        }

        public static void DeactivateInMemorySink()
        {
            if (InMemorySink != null) InMemorySink.IsActive = false;
        }

        #endregion PUBLIC METHODS


        /****************
        * PRIVATE METHODS
        ****************/
        #region PRIVATE METHODS

        private static ILoggerProvider BuildLoggerProvider()
        {
            var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            // With no ASPNETCORE_ENVIRONMENT the file is "serilog.json". Otherwise the name is
            // lower-cased, so "Production" becomes "serilog.production.json".
            var filePath = Path.Combine(assemblyFolder, string.IsNullOrEmpty(environment) ? "serilog.json" : $"serilog.{environment.ToLowerInvariant()}.json");

            //Check if file exists
            if (File.Exists(filePath))
            {
                var configuration = new ConfigurationBuilder()
                                .AddJsonFile(Path.Combine(assemblyFolder, string.IsNullOrEmpty(environment) ? "serilog.json" : $"serilog.{environment.ToLowerInvariant()}.json"))
                                .AddEnvironmentVariables()
                                .Build();

                InMemorySink = new InMemoryLogSink();
                _logFilePath = FindFileSinkPath(configuration);

                // The switch replaces the configured minimum level, so it starts from that level.
                var configuredLevel = configuration["Serilog:MinimumLevel:Default"] ?? configuration["Serilog:MinimumLevel"];
                if (Enum.TryParse(configuredLevel, true, out Serilog.Events.LogEventLevel level))
                    _loggingLevelSwitch.MinimumLevel = level;

                var provider = new SerilogLoggerProvider(new LoggerConfiguration()
                                    .ReadFrom.Configuration(configuration, new Serilog.Settings.Configuration.ConfigurationReaderOptions { SectionName = "Serilog" })
                                    .MinimumLevel.ControlledBy(_loggingLevelSwitch)
                                    .WriteTo.Sink(InMemorySink)
                                    .CreateLogger(),
                                    true
                                );

                AddProvider(provider);

                return provider;
            }
            else
            {
                Console.Error.WriteLine($"Logging config file not found '{filePath}'");
            }

            // When the file is missing, every logger writes nothing, and the only sign of this is
            // the line on standard error above.
            AddProvider(NullLoggerProvider.Instance);

            return NullLoggerProvider.Instance;
        }

        

        private static string FindFileSinkPath(IConfiguration configuration)
        {
            foreach (var sink in configuration.GetSection("Serilog:WriteTo").GetChildren())
            {
                if ("File".Equals(sink["Name"], StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(sink["Args:path"]))
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(sink["Args:path"]));
            }
            return null;
        }

        /// <summary>
        /// A rolling File sink adds the period to the configured name, so the newest file of that name is taken.
        /// </summary>
        private static string ResolveLogFilePath(string configuredPath)
        {
            if (configuredPath == null || File.Exists(configuredPath)) return configuredPath;
            var directory = Path.GetDirectoryName(configuredPath);
            if (!Directory.Exists(directory)) return null;
            var pattern = Path.GetFileNameWithoutExtension(configuredPath) + "*" + Path.GetExtension(configuredPath);
            return new DirectoryInfo(directory).GetFiles(pattern).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }

        /// <summary> 
        /// Getting logger for calling Type
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            var type = GetCallingType();
            // The logger category is the full name of the calling type.
            return _loggerProvider.CreateLogger(type.FullName);
        }

        public static ILogger GetLogger(Type type)
        {
            return _loggerProvider.CreateLogger(type.FullName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type GetCallingType()
        {
            // Frame 0 is this method and frame 1 is GetCurrentClassLogger, so frame 2 is the
            // caller whose type names the logger. Both methods are marked NoInlining so that this
            // count stays right.
            return new System.Diagnostics.StackFrame(2).GetMethod().DeclaringType;
        }

        #endregion PRIVATE METHODS

    }
}
