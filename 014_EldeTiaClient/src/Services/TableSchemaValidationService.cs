/*
 * Runs the database service's table schema validation in the background after each connect
 * reported by the event aggregator. On connect it cancels any earlier run, waits two seconds and
 * validates the current session; a disconnect or Dispose only cancels. Cancellation and failures
 * are logged, never rethrown.
 */
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Background service that validates table schemas after database connection.
/// </summary>
public class TableSchemaValidationService : ITableSchemaValidationService, IHandle<DatabaseConnectionEvent>, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IDatabaseService _databaseService;
    private readonly INotificationService _notificationService;
    private CancellationTokenSource? _validationCts;

    public TableSchemaValidationService(
        IEventAggregatorService eventAggregatorService,
        IDatabaseService databaseService,
        INotificationService notificationService)
    {
        _databaseService = databaseService;
        _notificationService = notificationService;
        
        // Handle receives connection events from construction onward.
        eventAggregatorService.Subscribe(this);
    }

    /// <summary>
    /// As an async void method, this returns to the aggregator at its first await. Every exception
    /// is caught inside because none could reach a caller.
    /// </summary>
    public async void Handle(DatabaseConnectionEvent message)
    {
        if (!message.IsConnected)
        {
            // Cancel any ongoing validation when disconnecting
            _validationCts?.Cancel();
            return;
        }

        // Cancel any previous validation
        _validationCts?.Cancel();
        _validationCts = new CancellationTokenSource();
        // The token is copied locally, so replacing _validationCts on a later connect does not
        // change which token this run observes.
        var cancellationToken = _validationCts.Token;

        try
        {
            var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            // Without a current session, validation is skipped for this connect.
            if (dbSession == null)
            {
                _logger.LogDebug("No database session available for schema validation");
                return;
            }

            _logger.LogInformation("Starting background table schema validation for {ConnectionName}", message.ConnectionName);

            // Run validation in background with a small delay to not impact UI responsiveness
            await Task.Run(async () =>
            {
                // A disconnect or reconnect within these two seconds cancels the delay, so that
                // earlier validation never starts; the OperationCanceledException is logged below.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken); // Wait 2s after connect
                
                await _databaseService.ValidateTableSchemasAsync(dbSession, cancellationToken);
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Background schema validation was cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during background schema validation");
        }
    }

    public void Dispose()
    {
        _validationCts?.Cancel();
        _validationCts?.Dispose();
    }
}
