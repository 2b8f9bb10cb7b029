/*
 * Hands out Microsoft.Extensions.Logging loggers named after a class. They are backed by a Serilog
 * provider that is built once, on first use, from a JSON settings file beside the executing
 * assembly. The static constructor triggers that build, and the built provider registers itself
 * through AddProvider. A later AddProvider call replaces it for loggers created afterwards. One
 * shared level switch holds the minimum level: InitializeLoggingProvider resets it to Information
 * and SetLogLevel moves it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Settings.Configuration;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace EldeTia.Tools;

public static class LogManager
{
    private static ILoggerProvider? _loggerFactory;
    /// <summary>
    /// Shared by every Serilog logger built here, so changing MinimumLevel takes effect without
    /// rebuilding the provider.
    /// </summary>
    private static LoggingLevelSwitch _loggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
    private static readonly Lazy<ILoggerProvider> _loggerProvider = new(BuildLoggerProvider);

    /// <summary>
    /// A provider set through AddProvider wins over the lazily built one; reading this forces the
    /// build when no provider has been set yet.
    /// </summary>
    private static ILoggerProvider LoggerFactory => _loggerFactory ?? _loggerProvider.Value;

    static LogManager()
    {
        LogManager.InitializeLoggingProvider();
    }

    public static void AddProvider(ILoggerProvider loggerProvider)
    {
        _loggerFactory = loggerProvider;
    }

    public static void InitializeLoggingProvider()
    {
        _loggingLevelSwitch.MinimumLevel = LogEventLevel.Information;
        if (!_loggerProvider.IsValueCreated)
        {
            var activeLoggerProvider = _loggerProvider.Value;
            // Called from inside LogManager, so this logger's category is LogManager's own full
            // name.
            LogManager.GetCurrentClassLogger().LogDebug("Initialized Provider '{Provider}'", activeLoggerProvider.GetType().FullName);
        }
    }

    public static void SetLogLevel(LogLevel logLevel)
    {
        // LogLevel.None and any unlisted value leave the switch unchanged; Trace and Critical map
        // to Serilog's Verbose and Fatal.
        switch (logLevel)
        {
            case LogLevel.Debug:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                return;
            case LogLevel.Information:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Information;
                return;
            case LogLevel.Warning:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Warning;
                return;
            case LogLevel.Error:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Error;
                return;
            case LogLevel.Trace:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
                return;
            case LogLevel.Critical:
                _loggingLevelSwitch.MinimumLevel = LogEventLevel.Fatal;
                return;
        }
    }

    private static ILoggerProvider BuildLoggerProvider()
    {
        var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var aspNetCoreEnvironment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        if (folder != null)
        {
            // For example, ASPNETCORE_ENVIRONMENT set to Staging selects serilog.STAGING.json,
            // while an unset or empty variable selects serilog.json.
            var fileName = string.IsNullOrEmpty(aspNetCoreEnvironment) ? "serilog.json" : $"serilog.{aspNetCoreEnvironment.ToUpperInvariant()}.json";

            var filePath = Path.Combine(folder, fileName);
            if (File.Exists(filePath))
            {
                // Environment variables are added after the file, so any key they define overrides
                // the same key in the JSON.
                var configuration = new ConfigurationBuilder()
                    .AddJsonFile(Path.Combine(folder, fileName))
                    .AddEnvironmentVariables()
                    .Build();

                var serilogCoreLogger = new LoggerConfiguration()
                    .ReadFrom.Configuration(configuration, new ConfigurationReaderOptions { SectionName = "Serilog" })
                    .MinimumLevel.ControlledBy(_loggingLevelSwitch)
                    .WriteTo.TextWriter(
                        EldeTia.Common.Logging.InMemoryWriter.Instance.LogWriter,
                        LogEventLevel.Information,
                        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                        CultureInfo.InvariantCulture)
                    .CreateLogger();

                var provider = new SerilogLoggerProvider(serilogCoreLogger, dispose: true);
                AddProvider(provider);
                return provider;
            }
            else
            {
                Console.Error.WriteLine($"Logging config file not found '{filePath}'");
            }
        }

        // Reached when the assembly folder is unknown or the settings file is missing; every
        // logger then discards its events.
        AddProvider(NullLoggerProvider.Instance);
        return NullLoggerProvider.Instance;
    }

    /// <summary>
    /// NoInlining keeps this method as its own stack frame, which the fixed frame depth in
    /// GetCallingType relies on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ILogger GetCurrentClassLogger()
    {
        var declaringType = GetCallingType();
        // Throws when no calling type can be found, so the caller must be a method declared on a
        // type.
        return LoggerFactory.CreateLogger(declaringType?.FullName ?? throw new InvalidOperationException());
    }

    public static ILogger GetLogger(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // Throws when the type has no full name.
        return LoggerFactory.CreateLogger(type.FullName ?? throw new InvalidOperationException());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Type? GetCallingType()
    {
        // Frame 0 is this method, frame 1 is GetCurrentClassLogger, and frame 2 is the code that
        // asked for a logger.
        var diagnosticsTrace = new StackFrame(2, false);
        var whoCalledMe = diagnosticsTrace.GetMethod();
        return whoCalledMe?.DeclaringType;
    }
}
