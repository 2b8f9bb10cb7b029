using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using EldeTia.Client.DependencyInjection;
using EldeTia.Common.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace EldeTia.Client;

internal sealed class Program
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    [STAThread]
    public static void Main(string[] args)
    {
        // IMPORTANT: Register global handlers FIRST, before anything that might throw
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Logged after the global handlers are attached, so a logger failure is still caught and
        // reported.
        _logger.LogInformation("Starting {ApplicationName} {Version}", Globals.ApplicationName, Globals.Version);

        // Migrate legacy V2 settings before anything else opens the DB
        EldeTia.Common.Services.LegacyMigrationService.MigrateIfNeeded();

        // Prevent silent death from unhandled exceptions in ReactiveCommands/Observables
        RxApp.DefaultExceptionHandler = Observer.Create<Exception>(ex =>
        {
            _logger.LogError(ex, "ReactiveUI unhandled observable error: {Message}", ex.Message);
        });

        var services = Bootstrapper.RegisterServices();

        // Only start-up and run failures from Avalonia are caught here; exceptions raised before
        // this point reach the AppDomain handler instead.
        try
        {
            BuildAvaloniaApp(services)
                .StartWithClassicDesktopLifetime(args);
        }
        catch (AvaloniaInternalException avaloniaException)
        {
            // Avalonia's visual tree cleanup can throw during shutdown on some platforms.
            // This is non-fatal — the user has already closed the app.
            _logger.LogWarning(avaloniaException, "Avalonia visual tree exception during shutdown (non-fatal): {Message}", avaloniaException.Message);
        }
        catch (Exception ex)
        {
            // Any other failure ends Main after logging, so the crash file is the record that
            // survives if logging itself failed.
            _logger.LogCritical(ex, "Unhandled Exception: {Message}", ex.Message);
            WriteCrashLog(ex);
        }
    }

    public static AppBuilder BuildAvaloniaApp(Microsoft.Extensions.DependencyInjection.ServiceCollection serviceCollection)
    {
        // The service provider is built lazily inside the App factory, so registrations made
        // before Configure runs are all included.
        return AppBuilder.Configure(() => new App(serviceCollection.BuildServiceProvider()))
            .WithInterFont()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as Exception;
        _logger.LogCritical(exception, "AppDomain unhandled exception (IsTerminating={IsTerminating}): {Message}", 
            e.IsTerminating, exception?.Message ?? "Unknown");
        // ExceptionObject may not be an Exception, so exception can be null here; WriteCrashLog
        // accepts null and still writes the report.
        WriteCrashLog(exception);
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "Unobserved task exception: {Message}", e.Exception?.Message);
        // Marking the exception observed stops it from escalating after it has been logged.
        e.SetObserved();
    }

    /// <summary>
    /// Writes a detailed crash report to the Logs directory.
    /// This is a last-resort file write that bypasses Serilog in case logging itself is broken.
    /// </summary>
    internal static void WriteCrashLog(Exception? ex)
    {
        try
        {
            var appDataDir = Common.Utils.PathUtils.GetApplicationDataDirectory();
            // With no application data directory there is nowhere to write; returning quietly
            // keeps this path from throwing.
            if (appDataDir == null) return;

            var logsDir = System.IO.Path.Combine(appDataDir, "Logs");
            if (!System.IO.Directory.Exists(logsDir))
                System.IO.Directory.CreateDirectory(logsDir);

            // File name carries second-resolution local time plus process ID, so two crashes in
            // the same second from different processes never collide on one file.
            var crashFile = System.IO.Path.Combine(logsDir, $"CRASH_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.log");
            var content = $"EldeTia Crash Report\r\n" +
                          $"=====================\r\n" +
                          $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                          $"Version: {Globals.ApplicationName} {Globals.Version}\r\n" +
                          $"OS: {Environment.OSVersion}\r\n" +
                          $"CLR: {Environment.Version}\r\n" +
                          $"Process ID: {Environment.ProcessId}\r\n\r\n" +
                          $"Exception:\r\n{ex}\r\n\r\n" +
                          $"Serilog file: {LogManager.CurrentLogFilePath}";
            
            System.IO.File.WriteAllText(crashFile, content);
        }
        catch
        {
            // Absolutely must not throw here — it's already the last resort
        }
    }
}
