/*
 * Backs a Git settings view by loading the system-path flag from application settings and then
 * reading the Git config through GitConfigHelper to fill in the author email and name. On save it
 * writes the flag back to the settings, and it pushes an author field to Git only if that field is
 * non-blank and differs from the loaded value. The helper is created in InitializeAsync using the
 * flag as loaded, and SaveAsync does not rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.MVVM;
using JetBrains.Annotations;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Git;

namespace EldeTia.UI.ViewModels
{
    public sealed class SettingsGitViewModel : ViewModelBase
	{
		private readonly ISettingsService _settingsService;
		private GitConfigHelper _gitConfigHelper;

		public bool UseGitExecutablesFromSystemPath
		{
			get { return GetValue<bool>(UseGitExecutablesFromSystemPathProperty); }
			set { SetValue(UseGitExecutablesFromSystemPathProperty, value); }
		}

		public static readonly PropertyData UseGitExecutablesFromSystemPathProperty = RegisterProperty(nameof(UseGitExecutablesFromSystemPath), typeof(bool));

		public string AuthorEmail
		{
			get { return GetValue<string>(AuthorEmailProperty); }
			set { SetValue(AuthorEmailProperty, value);}
		}

		public static readonly PropertyData AuthorEmailProperty = RegisterProperty(nameof(AuthorEmail), typeof(string));

		public string AuthorName
		{
			get { return GetValue<string>(AuthorNameProperty); }
			set { SetValue(AuthorNameProperty, value);}
		}

		public static readonly PropertyData AuthorNameProperty = RegisterProperty(nameof(AuthorName), typeof(string));

		/// <summary>
		/// These hold the values read from Git config for change detection, and they stay empty
		/// when a key is absent, so any non-blank entry then counts as changed.
		/// </summary>
		private string _originalAuthorName = string.Empty;
		private string _originalAuthorEmail = string.Empty;

		public SettingsGitViewModel([NotNull] ISettingsService settingsService)
		{
			Argument.IsNotNull(() => settingsService);

			_settingsService = settingsService;

			Title = "GIT Options";
		}

		protected override async Task InitializeAsync()
		{
			await Task.Run(() =>
				{
					var applicationSettings = _settingsService.ApplicationSettings;
					UseGitExecutablesFromSystemPath = applicationSettings.UseGitExecutablesFromSystemPath;
				});

			// The helper is built only after the flag is loaded, so the Git lookup follows the
			// stored setting.
			_gitConfigHelper = new GitConfigHelper(UseGitExecutablesFromSystemPath);

			Dictionary<string, string> config = await _gitConfigHelper.DetermineConfig();

			// When a key is missing, its property stays unset (null).
			if (config.ContainsKey("user.email"))
			{
				AuthorEmail = config["user.email"];
				_originalAuthorEmail = AuthorEmail;
			}
			if (config.ContainsKey("user.name"))
			{
				AuthorName = config["user.name"];
				_originalAuthorName = AuthorName;
			}
		}

		protected override async Task<bool> SaveAsync()
		{
			await Task.Run(() => {
				_settingsService.ApplicationSettings.UseGitExecutablesFromSystemPath = UseGitExecutablesFromSystemPath;
				});

			// Blank values are never written, so clearing a field leaves Git config untouched, for
			// example when a loaded "a@b" is edited to "".
			if (!string.IsNullOrWhiteSpace(AuthorEmail) && AuthorEmail != _originalAuthorEmail)
			{
				await _gitConfigHelper.SetAuthorEmail(AuthorEmail);
			}

			if (!string.IsNullOrWhiteSpace(AuthorName) && AuthorName != _originalAuthorName)
			{
				await _gitConfigHelper.SetAuthorName(AuthorName);
			}

			return true;
		}
	}
}
