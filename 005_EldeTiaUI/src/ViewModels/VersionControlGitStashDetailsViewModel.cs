/*
 * Loads and shows the files touched by one Git stash. The constructor keeps the stashed item and
 * the service's current session. When that session is a GitVersionControlSession, InitializeAsync
 * streams the stash's entries and keeps the first entry per file path. Id, Comment and StashTime
 * read directly from the stashed item. For any other session type, or on error,
 * VersionControlStatusEntries stays the empty list set in the constructor, and the error is only
 * logged.
 */
using System;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EldeTia.UI.ViewModels;

/// <summary>
/// VersionControlGitStashDetails view model.
/// </summary>
public class VersionControlGitStashDetailsViewModel : ViewModelBase
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlGitStashDetailsViewModel));

    private readonly GitStashedItem _stashedItem;
    private readonly IVersionControlSession _versionControlSession;

    /// <summary>
    /// Register a property so it is known in the class.
    /// </summary>
    public static readonly PropertyData VersionControlStatusEntriesProperty = RegisterProperty<List<VersionControlStatusEntry>>(nameof(VersionControlStatusEntries));

    public VersionControlGitStashDetailsViewModel(GitStashedItem stashedItem, IVersionControlSessionService versionControlSessionService)
    {
        Argument.IsNotNull(() => stashedItem);
        Argument.IsNotNull(() => versionControlSessionService);

        _stashedItem = stashedItem;
        // The session is read once here; the stash entries are later loaded from this stored
        // reference.
        _versionControlSession = versionControlSessionService.CurrentVersionControlSession;

        // Starts empty so the view has a list to bind to before, or without, the stash load.
        VersionControlStatusEntries = new List<VersionControlStatusEntry>();
    }

    protected override async Task InitializeAsync()
    {
        try
        {
            if (_versionControlSession is GitVersionControlSession gitVersionControlSession)
            {
                var itemDictionary = new Dictionary<string, VersionControlStatusEntry>();
                await foreach (var item in gitVersionControlSession.GetEntriesForStash(_stashedItem.Id)
                                   .ConfigureAwait(false))
                {
                    // Duplicate paths keep the first entry seen; for example, two entries for
                    // "a.txt" leave only the earlier one.
                    if (!itemDictionary.ContainsKey(item.FilePath))
                    {
                        itemDictionary.Add(item.FilePath, item);
                    }
                }

                // A new list is assigned instead of filling the existing one, so the property
                // setter raises the change the view listens for.
                VersionControlStatusEntries = new List<VersionControlStatusEntry>(itemDictionary.Values);
            }
        }
        catch (Exception exception)
        {
            // Errors are logged and not rethrown, so the view still opens with whichever list was
            // last assigned.
            Log.Error(exception, "VersionControlGitStashDetailsViewModel InitializeAsync Error");
        }
    }

    public string Id => _stashedItem.Id;
    public string Comment => _stashedItem.Name;
    public DateTime? StashTime => _stashedItem.StashedDateTime;

    #region Overrides of ViewModelBase

    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <value>The title.</value>
    public override string Title => "Stash Details";

    #endregion

    /// <summary>
    /// Gets or sets the property value.
    /// </summary>
    public List<VersionControlStatusEntry> VersionControlStatusEntries
    {
        get { return GetValue<List<VersionControlStatusEntry>>(VersionControlStatusEntriesProperty); }
        set { SetValue(VersionControlStatusEntriesProperty, value); }
    }
}
