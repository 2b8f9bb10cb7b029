/*
 * Deletes registered directories, with all their contents, when the navigation service reports
 * that the application has closed. Callers add paths with CleanDirectoryOnClose at any time before
 * close, and a path added twice is kept once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Catel;
using Catel.Logging;
using Catel.Services;
using EldeTia.Core.Services.Interfaces;

namespace EldeTia.UI.Services
{
    public class CleanUpService : ICleanUpService
    {
        private readonly ILog _logger = LogManager.GetCurrentClassLogger();
        private readonly INavigationService _navigationService;

        private readonly HashSet<string> _cleanDirectoryOnCloseSet = new HashSet<string>();

        public CleanUpService(INavigationService navigationService)
        {
            Argument.IsNotNull(() => navigationService);

            _navigationService = navigationService;
            _navigationService.ApplicationClosed += NavigationServiceOnApplicationClosed;
        }

        private void NavigationServiceOnApplicationClosed(object sender, EventArgs e)
        {
            // Unsubscribing first makes the cleanup run only once even if the event is raised
            // again.
            _navigationService.ApplicationClosed -= NavigationServiceOnApplicationClosed;
            // One try covers the whole loop, so an exception from one deletion ends the loop and
            // is logged once; paths that no longer exist are skipped by the Exists check.
            try
            {
                foreach (string s in _cleanDirectoryOnCloseSet)
                {
                    if (Directory.Exists(s))
                    {
                        Directory.Delete(s, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"CleanUpService:: "+ex.Message);
            }
        }

        public void CleanDirectoryOnClose(string directory)
        {
            if (!_cleanDirectoryOnCloseSet.Contains(directory))
            {
                _cleanDirectoryOnCloseSet.Add(directory);
            }
        }
    }
}
