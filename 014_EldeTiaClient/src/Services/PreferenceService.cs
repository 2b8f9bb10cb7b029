using System.Text.Json;
using Avalonia;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Manages application preferences with JSON persistence in %AppData%/EldeTiaV3/preferences.json.
/// Includes one-time migration from legacy Settings.xml package sources.
/// </summary>
internal sealed class PreferenceService : IPreferencesService
{
    private const string FileName = "preferences.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private string _preferencesDirPath = string.Empty;
    private string _preferencesFilePath = string.Empty;

    public Preferences Preferences { get; private set; } = new();

    public event EventHandler<AppTheme>? ThemeChanged;

    public void Load()
    {
        _preferencesDirPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Globals.ApplicationName);

        Directory.CreateDirectory(_preferencesDirPath);
        _preferencesFilePath = Path.Combine(_preferencesDirPath, FileName);

        if (File.Exists(_preferencesFilePath))
        {
            ReadPreferences();
        }
        else
        {
            Preferences = new Preferences();
        }

        MigrateFromLegacySettings();
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(_preferencesDirPath);
            string jsonString = JsonSerializer.Serialize(Preferences, JsonOptions);
            File.WriteAllText(_preferencesFilePath, jsonString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file {file}", _preferencesFilePath);
        }
    }

    public void SaveWindowPreferences(int width, int height, int posX, int posY)
    {
        if (width != Preferences.Window.Width || height != Preferences.Window.Height)
        {
            Preferences.Window.Width = width;
            Preferences.Window.Height = height;
        }

        if (posX > 0)
        {
            Preferences.Window.PositionX = posX;
        }

        if (posY > 0)
        {
            Preferences.Window.PositionY = posY;
        }

        Save();
    }

    public void ApplyTheme(AppTheme theme)
    {
        Preferences.Theme = theme;
        Save();
        ThemeChanged?.Invoke(this, theme);
    }

    public void ApplyDensity(UiDensity density)
    {
        Preferences.Density = density;
        Save();
        SetDensityResources(density);
    }

    public void ApplyFontScale(FontScale scale)
    {
        Preferences.FontScale = scale;
        Save();
        SetFontScaleResources(scale);
    }

    public void ApplyAppearanceResources()
    {
        SetDensityResources(Preferences.EffectiveDensity);
        SetFontScaleResources(Preferences.EffectiveFontScale);
    }

    private static void SetDensityResources(UiDensity density)
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        var (rowHeight, controlPadding) = density == UiDensity.Compact
            ? (26.0, 2.0)
            : (double.NaN, 4.0);

        app.Resources["DataGridRowHeight"] = rowHeight;
        app.Resources["DensityControlPaddingVertical"] = controlPadding;
    }

    private static void SetFontScaleResources(FontScale scale)
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        double baseSize = scale switch
        {
            FontScale.Small => 12,
            FontScale.Large => 15,
            _ => 13
        };

        app.Resources["BaseFontSize"] = baseSize;
        app.Resources["HintFontSize"] = baseSize - 1;
        app.Resources["SectionHeaderFontSize"] = baseSize + 2;
    }

    /// <summary>
    /// One-time migration: reads package sources from the legacy Settings.xml file
    /// if PackageSources is empty (first run after upgrade).
    /// </summary>
    private void MigrateFromLegacySettings()
    {
        if (Preferences.PackageSources.Count > 0)
        {
            return;
        }

        try
        {
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sample Vendor Ltd", "EldeTia");
            string legacyFile = Path.Combine(appDataDir, "Settings.xml");
            if (!File.Exists(legacyFile))
            {
                return;
            }

            var doc = System.Xml.Linq.XDocument.Load(legacyFile);
            var ns = System.Xml.Linq.XNamespace.Get("http://schemas.datacontract.org/2004/07/EldeTia.UI.Models");
            var catelNs = System.Xml.Linq.XNamespace.Get("http://schemas.catelproject.com");

            foreach (var ps in doc.Descendants(ns + "PackageSource"))
            {
                string? name = ps.Element(ns + "Name")?.Value;
                string? source = ps.Element(ns + "Source")?.Value;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(source))
                {
                    continue;
                }

                var tagsEl = ps.Element(ns + "TagsFilter");
                string tagsFilter = (string?)tagsEl?.Attribute(catelNs + "IsNull") == "true"
                    ? string.Empty
                    : tagsEl?.Value ?? string.Empty;

                Preferences.PackageSources.Add(new PackageSourceSetting
                {
                    Name = name,
                    Source = source,
                    TagsFilter = tagsFilter
                });
            }

            if (Preferences.PackageSources.Count > 0)
            {
                _logger.LogInformation("Migrated {Count} package source(s) from legacy settings",
                    Preferences.PackageSources.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate legacy package sources");
        }
    }

    private void ReadPreferences()
    {
        string jsonString = File.ReadAllText(_preferencesFilePath);
        Preferences? result = null;
        try
        {
            result = JsonSerializer.Deserialize<Preferences>(jsonString, JsonOptions);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to deserialize preferences.");
        }

        Preferences = result ?? new Preferences();
    }
}
