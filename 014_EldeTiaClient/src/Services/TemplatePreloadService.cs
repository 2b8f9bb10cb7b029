/*
 * Warms the script service's cache for every template whenever a connection event reports a
 * connection. Handle cancels any earlier preload and clears the cache of a previous connection
 * with a different name. It then starts PreloadAllScriptsAsync on the thread pool, which runs
 * script generation at most five at a time, counts successes and failures, and waits up to two
 * minutes. A disconnect cancels the preload and forgets the connection name. A template reload
 * calls ClearCache with no connection name.
 */
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Service that preloads all SQL template scripts when a database connection is established.
/// This eliminates delays when users try to run templates - they're already cached.
/// </summary>
public class TemplatePreloadService : ITemplatePreloadService, IHandle<DatabaseConnectionEvent>, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IScriptService _scriptService;
    private readonly ITemplateService _templateService;
    private readonly IDatabaseService _databaseService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private CancellationTokenSource? _preloadCts;
    private string? _currentConnectionName;
    /// <summary>
    /// Volatile because it is written on pool threads and read through IsPreloading from other
    /// threads.
    /// </summary>
    private volatile bool _isPreloading;

    // Maximum number of concurrent script generations
    private const int MaxConcurrentPreloads = 5;

    public bool IsPreloading => _isPreloading;
    /// <summary>
    /// This counts whatever the script service has cached, including scripts cached outside a
    /// preload, and it falls after ClearCache.
    /// </summary>
    public int PreloadedTemplateCount => _scriptService.CachedScriptCount;
    public string? CurrentConnectionName => _currentConnectionName;

    public TemplatePreloadService(
        IScriptService scriptService,
        ITemplateService templateService,
        IDatabaseService databaseService,
        IEventAggregatorService eventAggregatorService)
    {
        _scriptService = scriptService;
        _templateService = templateService;
        _databaseService = databaseService;
        _eventAggregatorService = eventAggregatorService;
        
        _eventAggregatorService.Subscribe(this);
        // Both subscriptions are undone in Dispose.
        _templateService.TemplateReloaded += OnTemplateReloaded;
    }

    private void OnTemplateReloaded(string templateFilePath)
    {
        _logger.LogDebug("Template reloaded ({Path}), clearing script cache", templateFilePath);
        _scriptService.ClearCache(null);
    }

    public void Handle(DatabaseConnectionEvent message)
    {
        if (message.IsConnected)
        {
            _logger.LogInformation("Database connected: {ConnectionName}. Starting script preload.", message.ConnectionName);
            
            // Cancel any existing preload operation
            _preloadCts?.Cancel();
            
            // Clear cache for previous connection if different
            if (_currentConnectionName != null && _currentConnectionName != message.ConnectionName)
            {
                _scriptService.ClearCache(_currentConnectionName);
            }
            
            // The name is recorded even when there is no session and so no preload starts.
            _currentConnectionName = message.ConnectionName;
            
            // Get current database session
            var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            
            if (dbSession != null)
            {
                // Start preloading in background
                _preloadCts = new CancellationTokenSource();
                // If this token is cancelled before the pool runs the delegate, Task.Run skips it
                // and the discarded task simply ends cancelled.
                var cancellationToken = _preloadCts.Token;
                
                // Run preload in background without blocking
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await PreloadAllScriptsAsync(dbSession, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogDebug("Script preload was cancelled");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during script preload");
                    }
                }, cancellationToken);
            }
        }
        else
        {
            _logger.LogInformation("Database disconnected. Cancelling preload.");
            _preloadCts?.Cancel();
            _currentConnectionName = null;
        }
    }

    private async Task PreloadAllScriptsAsync(
        IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        _isPreloading = true;
        
        try
        {
            // "default" is used only in log messages, for a session with no connection name.
            var connectionKey = session.ConnectionName ?? "default";
            _logger.LogInformation("Starting background script preload for connection {ConnectionName}", connectionKey);
            
            // The templates are snapshotted once, so the total in the final log matches the
            // templates that were iterated.
            var templates = _templateService.GetTemplates().ToList();
            var preloadedCount = 0;
            var failedCount = 0;
            
            // Use a semaphore to limit concurrent operations
            using var semaphore = new SemaphoreSlim(MaxConcurrentPreloads);
            
            var tasks = new List<Task>();
            
            foreach (var template in templates)
            {
                // Stops queueing new work after cancellation; tasks already started run to their
                // end.
                if (cancellationToken.IsCancellationRequested)
                    break;
                
                // This pauses the loop while five tasks hold slots. Cancellation throws here and
                // propagates to Handle's catch.
                await semaphore.WaitAsync(cancellationToken);
                
                var task = Task.Run(() =>
                {
                    try
                    {
                        // Skips generation for work that was queued before cancellation but starts
                        // afterwards.
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        
                        // This will generate and cache the script if not already cached
                        var script = _scriptService.GetScript(session, template);
                        
                        // A null script counts as a failure. Interlocked is used because the
                        // counters are shared by concurrent tasks.
                        if (script != null)
                        {
                            Interlocked.Increment(ref preloadedCount);
                        }
                        else
                        {
                            Interlocked.Increment(ref failedCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, 
                            "Failed to preload script for template {Category}.{Name}", 
                            template.Category, template.Name);
                        Interlocked.Increment(ref failedCount);
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when GetScript throws.
                        semaphore.Release();
                    }
                }, cancellationToken);
                
                tasks.Add(task);
            }
            
            // Wait for all preloading to complete
            try
            {
                // Add timeout to prevent infinite waiting if scripts hang
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromMinutes(2), cancellationToken);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Script preload timed out. Preloaded: {Preloaded}, Failed: {Failed}",
                    preloadedCount, failedCount);
            }
            
            // After a timeout, Preloaded plus Failed can be lower than Total.
            _logger.LogInformation(
                "Script preload completed for {ConnectionName}. Preloaded: {Preloaded}, Failed: {Failed}, Total: {Total}",
                connectionKey, preloadedCount, failedCount, templates.Count);
        }
        finally
        {
            // Reset on every exit path, including cancellation and timeout.
            _isPreloading = false;
        }
    }

    public void Dispose()
    {
        // Detaches from both event sources before cancelling, so no new preload can start during
        // disposal.
        _templateService.TemplateReloaded -= OnTemplateReloaded;
        _eventAggregatorService.Unsubscribe(this);
        _preloadCts?.Cancel();
        _preloadCts?.Dispose();
    }
}
