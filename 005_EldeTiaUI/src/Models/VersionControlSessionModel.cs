/*
 * Catel model tracking version-control sessions, the current session and its branches, and keeping
 * the task-tracking model in step with it. Setting CurrentVersionControlSession validates the new
 * session and sets the Git and TFS flags. OnPropertyChanged then moves branch-event subscriptions
 * from the old Git session to the new one and loads its branches. For a TFS session it instead
 * clears branch state and selects a matching TFS task-tracking session. UpdateBranches rebuilds
 * the branch lists and is re-run on a worker thread whenever a subscribed Git session reports a
 * branch being created, deleted or changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.Threading;

using EldeTia.Foundation;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.TeamFoundation;

namespace EldeTia.UI.Models;

public class VersionControlSessionModel : ModelBase, IVersionControlSessionModel, INotifyPropertyChanged
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlSessionModel));

    /// <summary>
    /// Stored and read back as a FastObservableCollection while exposed as ICollection; the
    /// constructor supplies that type.
    /// </summary>
    public static readonly PropertyData VersionControlSessionCollectionProperty = RegisterProperty(nameof(VersionControlSessionCollection), typeof(FastObservableCollection<IVersionControlSession>));

    public ICollection<IVersionControlSession> VersionControlSessionCollection
    {
        get {return  GetValue<FastObservableCollection<IVersionControlSession>>(VersionControlSessionCollectionProperty); }
        set { SetValue(VersionControlSessionCollectionProperty, value); }
    }

    public static readonly PropertyData CurrentBranchProperty = RegisterProperty(nameof(CurrentBranch), typeof(IVersionControlBranch));

    public IVersionControlBranch CurrentBranch
    {
        get { return GetValue<IVersionControlBranch>(CurrentBranchProperty); }
        set { SetValue(CurrentBranchProperty, value); }
    }

    public static readonly PropertyData IsGitVersionControlSessionProperty = RegisterProperty(nameof(IsGitVersionControlSession), typeof(bool));

    public bool IsGitVersionControlSession
    {
        get { return GetValue<bool>(IsGitVersionControlSessionProperty); }
        set { SetValue(IsGitVersionControlSessionProperty, value); }
    }

    public static readonly PropertyData IsTfsVersionControlSessionProperty = RegisterProperty(nameof(IsTfsVersionControlSession), typeof(bool));

    public bool IsTfsVersionControlSession
    {
        get { return GetValue<bool>(IsTfsVersionControlSessionProperty); }
        set { SetValue(IsTfsVersionControlSessionProperty, value); }
    }

    public static readonly PropertyData VersionControlSessionLocalBranchesProperty = RegisterProperty(nameof(VersionControlSessionLocalBranches), typeof(FastObservableCollection<IVersionControlBranch>));

    /// <summary>
    /// Only this class replaces the collection. Later updates clear and refill the same instance in
    /// place, so bindings keep pointing at it.
    /// </summary>
    public ICollection<IVersionControlBranch> VersionControlSessionLocalBranches
    {
        get { return GetValue<FastObservableCollection<IVersionControlBranch>>(VersionControlSessionLocalBranchesProperty); }
        private set { SetValue(VersionControlSessionLocalBranchesProperty, value); }
    }

    public static readonly PropertyData VersionControlSessionRemoteBranchesProperty = RegisterProperty(nameof(VersionControlSessionRemoteBranches), typeof(FastObservableCollection<IVersionControlBranch>));

    public ICollection<IVersionControlBranch> VersionControlSessionRemoteBranches
    {
        get { return GetValue<FastObservableCollection<IVersionControlBranch>>(VersionControlSessionRemoteBranchesProperty); }
        private set { SetValue(VersionControlSessionRemoteBranchesProperty, value); }
    }

    public static readonly PropertyData CurrentVersionControlSessionProperty = RegisterProperty(nameof(CurrentVersionControlSession), typeof(IVersionControlSession));

    public IVersionControlSession CurrentVersionControlSession
    {
        get { return GetValue<IVersionControlSession>(CurrentVersionControlSessionProperty); }
        set
        {
            // Validation and flag updates run only when the session actually changes and is
            // non-null. Assigning null leaves both flags at their previous values.
            if (!Equals(CurrentVersionControlSession, value))
            {
                if (value != null)
                {
                    // Validate runs before SetValue, so if it throws, the current session is not
                    // replaced.
                    value.Validate();
                    // Any system other than Tfs counts as Git. Tfs gives Git=false and Tfs=true;
                    // every other value gives Git=true and Tfs=false.
                    IsGitVersionControlSession = !(value.VersionControlSystem == VersionControlSystem.Tfs);
                    IsTfsVersionControlSession = value.VersionControlSystem == VersionControlSystem.Tfs;
                }
            }
            SetValue(CurrentVersionControlSessionProperty, value);
        }
    }

    // private members
    private readonly SemaphoreSlim _locker = new SemaphoreSlim(1, 1);

    public VersionControlSessionModel()
    {
        VersionControlSessionCollection = new FastObservableCollection<IVersionControlSession>();
        VersionControlSessionLocalBranches = new FastObservableCollection<IVersionControlBranch>();
        VersionControlSessionRemoteBranches = new FastObservableCollection<IVersionControlBranch>();
    }

    /// <summary>
    /// Runs after the new value is stored. Any exception is logged, and base.OnPropertyChanged
    /// still runs in finally. Change notification therefore reaches listeners even when branch
    /// loading or the TFS lookup fails.
    /// </summary>
    protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
    {
        try
        {
            if (e.PropertyName == nameof(CurrentVersionControlSession))
            {
                // Unsubscribing the replaced Git session keeps its branch events from refreshing
                // this model's lists after it stops being current.
                if (e.OldValue is GitVersionControlSession oldGitSession)
                {
                    UnRegisterEvents(oldGitSession);
                }
                
                if (e.NewValue is GitVersionControlSession newGit)
                {
                    RegisterEvents(newGit);
                    // Blocks the calling thread until the first branch load and current-branch
                    // lookup finish.
                    TaskHelper.RunAndWait(async () => await UpdateBranches(newGit));
                }

                if (e.NewValue is TfsVersionControlSession newTfs)
                {
                    // Branch state left over from a previous Git session is cleared, because
                    // nothing refills it for a TFS session.
                    CurrentBranch = null;
                    VersionControlSessionLocalBranches.Clear();
                    VersionControlSessionRemoteBranches.Clear();
                    
                    var tfsTts = ServiceLocator.Default.ResolveType<ITaskTrackingSessionService>();
                    // Reuses an existing TFS task-tracking session whose connection string matches
                    // exactly. Otherwise one is built from the version-control connection string,
                    // and that new session becomes current without being added to
                    // TaskTrackingSessionCollection.
                    var tfsSession =tfsTts.TaskTrackingSessionModel.TaskTrackingSessionCollection.FirstOrDefault(t =>
                        t.TaskTrackingSystem == TaskTrackingSystem.Tfs && 
                        t.ConnectionString == newTfs.ConnectionString);
                    if (tfsSession == null)
                    {
                        tfsSession = new TfsTaskTrackingSession(new TfsTaskTrackingConnectionString(newTfs.ConnectionString));
                    }
                    // Waits synchronously on the connection test. The current task-tracking
                    // session changes only when the test returns true; otherwise the previous one
                    // stays.
                    var connected = tfsSession.TestConnection().Result;
                    if (connected)
                    {
                        tfsTts.TaskTrackingSessionModel.CurrentTaskTrackingSession = tfsSession;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,nameof(VersionControlSessionModel) + "::" +  nameof(OnPropertyChanged));
        }
        finally
        {
            base.OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// Refreshes both branch lists and then CurrentBranch. The lists are rebuilt only if the
    /// semaphore is free at that instant. A call that arrives while another refresh holds it skips
    /// the rebuild instead of waiting, but still re-reads the current branch.
    /// </summary>
    private async Task UpdateBranches(GitVersionControlSession gitVersionControlSession)
    {
        if (gitVersionControlSession is null)
        {
            return;
        }
        // With TimeSpan.Zero, WaitAsync returns false at once rather than blocking when another
        // refresh holds the lock.
        if (await _locker.WaitAsync(TimeSpan.Zero))
        {
            try
            {
                VersionControlSessionLocalBranches.Clear();
                VersionControlSessionRemoteBranches.Clear();

                // Branches are split by IsRemote. The Contains checks use each branch's Equals, so
                // the same branch is not added twice to one list.
                var branches = await gitVersionControlSession.GetBranches(true, true);
                foreach (var branch in branches)
                {
                    if (branch.IsRemote)
                    {
                        if (!VersionControlSessionRemoteBranches.Contains(branch))
                        {
                            VersionControlSessionRemoteBranches.Add(branch);
                        }
                    }
                    else
                    {
                        if (!VersionControlSessionLocalBranches.Contains(branch))
                        {
                            VersionControlSessionLocalBranches.Add(branch);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            finally
            {
                // Released in finally, so a failed GetBranches does not leave later refreshes
                // permanently skipping the rebuild.
                _locker.Release();
            }
        }

        // Runs whether or not the rebuild happened. Errors are logged and leave CurrentBranch
        // unchanged.
        try
        {
            var newBranch = await gitVersionControlSession.GetCurrentBranch(CancellationToken.None);
            if (newBranch != null && !newBranch.Equals(CurrentBranch))
            {
                // An empty branch name triggers exactly one more read, and whatever that second
                // call returns is assigned.
                if (newBranch.BranchName.Equals(string.Empty))
                {
                    Log.Info("VersionControlSessionModel::Retrying GetCurrentBranch");
                    newBranch = await gitVersionControlSession.GetCurrentBranch(CancellationToken.None);
                }
                CurrentBranch = newBranch;
                Log.Info($"VersionControlSessionModel::Setting CurrentBranch to {newBranch.BranchName}");
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    private void UnRegisterEvents(GitVersionControlSession gitVersionControlSession)
    {
        gitVersionControlSession.BranchCreatedEvent -= GitVersionControlSessionOnCreatedEvent;
        gitVersionControlSession.BranchDeletedEvent -= GitVersionControlSessionOnDeletedEvent;
        gitVersionControlSession.BranchChangedEvent -= GitVersionControlSessionOnBranchChangedEvent;
    }

    /// <summary>
    /// Starts the refresh on a thread-pool thread without awaiting it. The sender must be the
    /// GitVersionControlSession; any other sender becomes null, and UpdateBranches returns at once.
    /// </summary>
    private void GitVersionControlSessionOnCreatedEvent(object sender, EventArgs e)
    {
        Task.Run(async () => await UpdateBranches(sender as GitVersionControlSession));
    }

    private void GitVersionControlSessionOnDeletedEvent(object sender, EventArgs e)
    {
        Task.Run(async () => await UpdateBranches(sender as GitVersionControlSession));
    }

    /// <summary>
    /// Each call adds one more subscription per event. OnPropertyChanged pairs it with
    /// UnRegisterEvents on the replaced session, so a session is subscribed once while it is
    /// current.
    /// </summary>
    private void RegisterEvents(GitVersionControlSession gitVersionControlSession)
    {
        gitVersionControlSession.BranchCreatedEvent += GitVersionControlSessionOnCreatedEvent;        
        gitVersionControlSession.BranchDeletedEvent += GitVersionControlSessionOnDeletedEvent;        
        gitVersionControlSession.BranchChangedEvent += GitVersionControlSessionOnBranchChangedEvent;        
    }

    private void GitVersionControlSessionOnBranchChangedEvent(object sender, BranchChangedEventArgs e)
    {
        // CurrentBranch takes the event's branch immediately. The background refresh may later
        // replace it with the value read from the session.
        CurrentBranch = e.Branch;
        Task.Run(async () => await UpdateBranches(sender as GitVersionControlSession));
    }
}
