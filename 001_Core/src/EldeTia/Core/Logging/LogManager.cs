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


namespace EldeTia.Core.Logging
{
    public static class LogManager
    {
        /******************
        * PRIVATE FIELDS *
        *****************/
        #region PRIVATE FIELDS

        private static ILoggerProvider _loggerFactory;
        private static LoggingLevelSwitch _loggingLevelSwitch;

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
            // Runs before any public member is used, so _loggerFactory and _loggingLevelSwitch are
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
            _loggerFactory = loggerProvider;
        }
        
        /// <summary>
        /// Force the Logging Provider to Initialize before we do
        /// </summary>
        public static void InitializeLoggingProvider()
        {
            // A new switch is made on every call. SetLogLevel changes only this switch, and the
            // built Serilog logger is not given it here.
            _loggingLevelSwitch = new LoggingLevelSwitch();
            if (!LoggerProvider.IsValueCreated)
            {
                var provider = LoggerProvider.Value;
                // This logs through _loggerFactory, which BuildLoggerProvider assigned through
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

        #endregion PUBLIC METHODS


        /****************
        * PRIVATE METHDS
        ****************/
        #region PRIVATE METHDS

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

                var provider = new SerilogLoggerProvider(new LoggerConfiguration()
                                    .ReadFrom.Configuration(configuration, "Serilog")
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

        

        /// <summary> 
        /// Getting logger for calling Type
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            var type = GetCallingType();
            // The logger category is the full name of the calling type.
            return _loggerFactory.CreateLogger(type.FullName);
        }

        public static ILogger GetLogger(Type type)
        {
            return _loggerFactory.CreateLogger(type.FullName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type GetCallingType()
        {
            // Frame 0 is this method and frame 1 is GetCurrentClassLogger, so frame 2 is the
            // caller whose type names the logger. Both methods are marked NoInlining so that this
            // count stays right.
            return new System.Diagnostics.StackFrame(2).GetMethod().DeclaringType;
        }

        #endregion PRIVATE METHDS

    }
}
