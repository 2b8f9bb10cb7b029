/*
 * Contract for loading and saving user Preferences and storing window size and position. It also
 * applies theme, density, font scale and appearance resources, and theme changes are announced
 * through ThemeChanged.
 */
using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Services.Interfaces;

public interface IPreferencesService
{
    Preferences Preferences { get; }

    event EventHandler<AppTheme>? ThemeChanged;

    void Load();

    void Save();

    void SaveWindowPreferences(int width, int height, int posX, int posY);

    void ApplyTheme(AppTheme theme);

    void ApplyDensity(UiDensity density);

    void ApplyFontScale(FontScale scale);

    void ApplyAppearanceResources();
}
