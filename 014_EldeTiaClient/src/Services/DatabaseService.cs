/*
 * Keeps the client's saved database connection settings as a JSON file under the roaming
 * application data folder, and holds the session model and the list of supported vendors. The
 * constructor loads the settings at once, writing a default file when none exists, so
 * DatabaseSettings is set before any caller uses it. Both Save overloads write the whole settings
 * object back and log errors without throwing. Sessions are closed through this service so they
 * leave the session model, and cached table schemas can be checked against a live connection, with
 * an event published when they differ.
 */
using System.Data;
using System.IO;
using System.Text.Json;

using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Base;
using EldeTia.SqlServer;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

public class DatabaseService : IDatabaseService
{
    /// <summary>
    /// The logger is created per class through the shared log manager rather than injected.
    /// </summary>
    readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Kept under the roaming application data folder in a EldeTiaV3 subfolder.
    /// </summary>
    private const string FileName = "databases.json";
    /// <summary>
    /// Folder for the settings file; it is created again before every read and write, so removing
    /// it while the client runs does no harm.
    /// </summary>
    private readonly string _settingsDirPath;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Created here with the same event aggregator, so the model can publish through the same
    /// channel as this service.
    /// </summary>
    private readonly DatabaseSessionModel _databaseSessionModel;
    private readonly IEventAggregatorService _eventAggregatorService;
    /// <summary>
    /// Optional: when null, ValidateTableSchemasAsync only logs a warning and returns.
    /// </summary>
    private readonly IDatabaseModelService? _databaseModelService;

    public DatabaseSessionModel DatabaseSessionModel => _databaseSessionModel;

    /// <summary>
    /// Replaced as a whole by Load; the setter is public, so callers may swap it before calling
    /// Save.
    /// </summary>
    public DatabaseSettings DatabaseSettings { get; set; }

    /// <summary>
    /// Filled once in the constructor with the Microsoft and Oracle vendors, in that order.
    /// </summary>
    public List<DatabaseVendor> DatabaseVendors { get; } = [];

    public DatabaseService(IEventAggregatorService eventAggregatorService, IDatabaseModelService? databaseModelService)
    {
        _eventAggregatorService = eventAggregatorService;
        _databaseModelService = databaseModelService;
        DatabaseVendors.Add(DatabaseVendor.Microsoft);
        DatabaseVendors.Add(DatabaseVendor.Oracle);
        _databaseSessionModel = new DatabaseSessionModel(eventAggregatorService);
        _settingsDirPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Globals.ApplicationName);
        _settingsFilePath = Path.Combine(_settingsDirPath, FileName);
        // Runs synchronously, so constructing the service does file I/O and may write the default
        // file.
        Load();
    }

    // Backward compatibility constructor - creates DatabaseService without schema validation
    public DatabaseService(IEventAggregatorService eventAggregatorService) 
        : this(eventAggregatorService, null)
    {
    }

    public void Load()
    {
        Directory.CreateDirectory(_settingsDirPath);
        if (File.Exists(_settingsFilePath))
        {
            ReadDatabaseSettings();
        }
        else
        {
            // A first run writes the defaults at once, so the file exists on every later start.
            DatabaseSettings = new DatabaseSettings();
            Save();
        }
    }

    private void ReadDatabaseSettings()
    {
        // Read errors here are outside the try and reach the caller; only deserialization errors
        // are caught.
        var json = File.ReadAllText(_settingsFilePath);
        DatabaseSettings? settings = null;
        try
        {
            settings = JsonSerializer.Deserialize<DatabaseSettings>(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize {FilePath}", _settingsFilePath);
        }
        // Bad JSON and a literal null both fall back to empty defaults, so DatabaseSettings is
        // never left null after loading.
        DatabaseSettings = settings ?? new DatabaseSettings();
    }

    /// <summary>
    /// Any failure, including cancellation through the token, is logged as an error and not
    /// rethrown, so callers can't tell whether the write happened.
    /// </summary>
    public async Task Save(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_settingsDirPath);
            var json = JsonSerializer.Serialize(DatabaseSettings);
            await File.WriteAllTextAsync(_settingsFilePath, json, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file {file}", _settingsFilePath);
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(_settingsDirPath);
            var json = JsonSerializer.Serialize(DatabaseSettings);
            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file {file}", _settingsFilePath);
        }
    }

    public void CloseDatabaseSession(IDatabaseSession dbSession)
    {
        // Removed from the model before closing, so the model stops listing the session even if
        // Close throws.
        _databaseSessionModel.Remove(dbSession);
        dbSession.Close();
    }
    
    /// <summary>
    /// Asynchronously validates all cached table schemas for a database connection in the background
    /// This method should be fire-and-forget to avoid blocking the main UI thread
    /// </summary>
    public async Task ValidateTableSchemasAsync(IDatabaseSession dbSession, CancellationToken cancellationToken = default)
    {
        if (_databaseModelService is null)
        {
            _logger.LogWarning("DatabaseModelService not available, skipping schema validation");
            return;
        }

        try
        {
            // Log validation start at Information level so it's visible in production logs
            _logger.LogInformation("Starting background table schema validation for {ConnectionName}", 
                dbSession.ConnectionName);

            // Validate cached schemas against target database
            using var conn = dbSession.GetConnection();
            // A connection the session hands back already open is used as is; otherwise it is
            // opened here and disposed when the method ends.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            // The returned collection holds the names of cached tables whose schema no longer
            // matches the database.
            var changedTables = await _databaseModelService.ValidateAllCachedSchemasAsync(conn, cancellationToken);
            
            // The event is raised only when at least one table changed; an empty result only
            // writes a debug log.
            if (changedTables.Count > 0)
            {
                _logger.LogInformation(
                    "Schema changes detected in {Count} table(s) for {ConnectionName}: {Tables}",
                    changedTables.Count,
                    dbSession.ConnectionName,
                    string.Join(", ", changedTables));
                
                // Publish event to notify UI or other interested parties
                _eventAggregatorService.PublishOnCurrentThread(new TableSchemaChangesDetectedEvent(
                    dbSession.ConnectionName,
                    changedTables));
            }
            else
            {
                _logger.LogDebug("No schema changes detected for {ConnectionName}", dbSession.ConnectionName);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at debug level, and every other error is logged and
            // swallowed, so the returned task never faults.
            _logger.LogDebug("Schema validation cancelled for {ConnectionName}", dbSession.ConnectionName);
        }
        catch (Exception ex)
        {
            // Log as Error so schema validation failures are visible in production
            _logger.LogError(ex, "Error during background schema validation for {ConnectionName}", dbSession.ConnectionName);
        }
    }
}
