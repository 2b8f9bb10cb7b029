/*
 * Stores one settings object of type T as a JSON file, named after the type, in the user's roaming
 * application data folder. Load either reads that file or writes a fresh default one. Both Save
 * overloads serialize the current Settings with the same options, write atomically and log errors
 * instead of throwing. Derived services must call Load before relying on stored values; until then
 * Settings is a default T.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Common.Converters;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using Humanizer;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.Services;

public abstract class BaseSettingsService<T> : ReactiveObject where T : class, new()
{
    public T Settings { get; private set; } = new();
    
    private readonly string _settingsDirPath;
    private readonly string _settingsFilePath;
    private readonly JsonSerializerOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();

    protected BaseSettingsService()
    {
        // Store in roaming profile for backup and restore
        _settingsDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Globals.ApplicationName);
        // For example, T = ActivitySettings gives the file name "activity_settings.json".
        _settingsFilePath = Path.Combine(_settingsDirPath, $"{typeof(T).Name.Underscore()}.json");

        _options = new JsonSerializerOptions();
        // The converter's salt is looked up under the same underscored type name, so each settings
        // type uses its own salt.
        _options.Converters.Add(new SecureStringConverter(FileSaltService.Instance.GetSalt(typeof(T).Name.Underscore(), false)));
        _options.Converters.Add(new JsonStringEnumConverter());
    }

    public void Load()
    {
        Directory.CreateDirectory(_settingsDirPath);
        if (File.Exists(_settingsFilePath))
        {
            ReadSettings();
        }
        else
        {
            // A missing file is replaced at once by a file holding the defaults.
            Settings = new T();
            Save();
        }
    }

    private void ReadSettings()
    {
        // Errors while reading the file are not caught here and reach the caller of Load. Only
        // deserialization failures below are logged.
        var jsonContent = File.ReadAllText(_settingsFilePath);

        T? settings = null;
        try
        {
            settings = JsonSerializer.Deserialize<T>(jsonContent, _options);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize {FilePath}", _settingsFilePath);
        }

        // Unparsable content and a JSON null both fall back to a default T, which stays in memory
        // until the next save overwrites the file.
        Settings = settings ?? new T();
    }

    /// <summary>
    /// Async counterpart of Save(). Cancellation and IO errors are logged, not thrown.
    /// </summary>
    public async Task Save(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_settingsDirPath);
            var content = JsonSerializer.Serialize(Settings, _options);
            await FileUtils.WriteAllTextAtomicAsync(_settingsFilePath, content, cancellationToken);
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
            if (Settings == null)
            {
                _logger.LogDebug("Settings is null");
                return;
            }

            Directory.CreateDirectory(_settingsDirPath);
            var content = JsonSerializer.Serialize(Settings, _options);
            FileUtils.WriteAllTextAtomic(_settingsFilePath, content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file {file}", _settingsFilePath);
        }
    }
}
