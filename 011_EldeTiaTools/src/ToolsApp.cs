/*
 * Runs as a hosted service that, when the host starts, picks one command service by the configured
 * command name, awaits it and stores its result as the process exit code. Matching is
 * case-insensitive, and a null or empty name falls back to release. An unknown name, or any
 * exception from resolving or running a service, sets exit code 1. Whatever happens, the host is
 * then asked to stop, so the process ends after a single command. StopAsync has nothing to do
 * because all work has finished inside StartAsync.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using EldeTia.Tools.Services;

namespace EldeTia.Tools;

public sealed class ToolsApp : IHostedService
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly ToolsOptions _options;

    public ToolsApp(IHostApplicationLifetime applicationLifetime, IServiceProvider serviceProvider, IOptions<ToolsOptions> options)
    {
        _applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        ArgumentNullException.ThrowIfNull(options);
        // The options value is read once here, so later configuration changes do not reach this
        // instance.
        _options = options.Value;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing command behaves exactly like an explicit "release".
            if (string.IsNullOrEmpty(_options.CommandName) || _options.CommandName.Equals("release", StringComparison.OrdinalIgnoreCase))
            {
                // GetRequiredService throws if the service is not registered; the catch below
                // turns that into exit code 1.
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IReleaseService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("reversal", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IReversalService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("inflate", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IInflateService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("merge", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IMergeService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("definitions", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IDefinitionsService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("build", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IBuildService>().Execute(cancellationToken);
                return;
            }

            if (_options.CommandName.Equals("changes", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = await _serviceProvider.GetRequiredService<IChangesService>().Execute(cancellationToken);
                return;
            }

            // This message lists the accepted names, so it must be updated whenever a branch is
            // added or removed above.
            _logger.LogError("Unknown command '{CommandName}'. Use release, reversal, inflate, merge, definitions, build or changes.", _options.CommandName!);
            Environment.ExitCode = 1;
            return;
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost exception, so wrapped failures report their
            // root message rather than the wrapper's.
            _logger.LogError(ex, "An error occurred during execution: {Message}", ex.GetBaseException().Message);
            // The message also goes to standard error, so it is visible even when logging is not
            // shown.
            Console.Error.WriteLine("EldeTia.Release error: " + ex.GetBaseException().Message);
            Environment.ExitCode = 1;
            return;
        }
        finally
        {
            // The finally block runs after every return above, including the unknown-command and
            // exception paths, so the host never stays running after a command.
            _applicationLifetime.StopApplication();
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing is stopped here; StartAsync has already completed the command before the host
        // stops.
        return Task.CompletedTask;
    }
}
