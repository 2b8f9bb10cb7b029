/*
 * Loads and saves the application settings as Settings.xml in the application data directory. The
 * ApplicationSettings getter reads the file on first access and caches the result; a missing or
 * unreadable file yields default settings, with a read error logged. SaveSettings writes the
 * cached object back and does nothing if the settings were never read. Both paths clear the dirty
 * flag, so the settings count as unchanged right after a load or a save attempt.
 */
using System;
using System.Globalization;
using System.IO;
using EldeTia.Core.Utils;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.Runtime.Serialization;
using Catel.Runtime.Serialization.Xml;

namespace EldeTia.UI.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly ISerializationManager _serializationManager;
        private readonly ISerializer _serializer;
        private readonly string _settingsFilePath;

        public SettingsService(ISerializationManager serializationManager, ISerializer serializer)
        {
            Argument.IsNotNull("serializationManager", serializationManager);
            Argument.IsNotNull("serializer", serializer);

            _serializationManager = serializationManager;
            _serializer = serializer;
            var path = PathUtils.GetApplicationDataDirectory();
            _settingsFilePath = Path.Combine(path, "Settings.xml");
        }
        
        #region ISettingsService Members
        public ApplicationSettings ApplicationSettings
        {
            get
            {
                if (_applicationSettings == null)
                {
                    if (!File.Exists(_settingsFilePath))
                    {
                        _applicationSettings = new ApplicationSettings();
                    }
                    else
                    {
                        try
                        {
                            using (
                                var fileStream = File.Open(_settingsFilePath, FileMode.Open))
                            {
                                var configuration = new SerializationConfiguration();
                                // Invariant culture keeps the parsing of numbers and dates
                                // independent of the machine's regional settings.
                                configuration.Culture = CultureInfo.InvariantCulture;
                                _applicationSettings = SavableModelBase<ApplicationSettings>.Load(fileStream, _serializer, configuration);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Failed to load {_settingsFilePath}", e);    
                            _applicationSettings = new ApplicationSettings();
                        }
                    }

                    // Clearing the flag here means values just read, or defaults just created, are
                    // not reported as unsaved changes.
                    _applicationSettings.ClearDirtyFlag();
                }

                return _applicationSettings;
            }
        }

        public void SaveSettings()
        {
            if (_applicationSettings != null)
            {
                try
                {
                    // File.Create truncates an existing file, so the written XML fully replaces
                    // the previous contents.
                    using (var fileStream = File.Create(_settingsFilePath))
                    {
                        _applicationSettings.SaveAsXml(fileStream);    
                    }
                    Log.Debug($"Saved settings to {_settingsFilePath}");
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to save {_settingsFilePath}", e);
                }

                // The flag is cleared even when writing failed, since it sits outside the try.
                _applicationSettings.ClearDirtyFlag();
            }
        }
        #endregion

        private static readonly ILog Log = LogManager.GetLogger(typeof(SettingsService));

        #region Fields
        /// <summary>
        /// Null until the getter first runs; SaveSettings uses this null to skip saving.
        /// </summary>
        private ApplicationSettings _applicationSettings;
        #endregion
    }
}
