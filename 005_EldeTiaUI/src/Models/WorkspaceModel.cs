/*
 * Catel model holding the open workspace view models and the currently active one. The constructor
 * creates an empty collection, so the list is non-null from the start. Nothing here checks that
 * the current workspace belongs to the collection, so callers must keep the two consistent.
 */
using Catel.Collections;
using Catel.Data;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Models;

public class WorkspaceModel : ModelBase
{
    public static readonly PropertyData WorkspacesViewModelCollectionProperty = RegisterProperty(nameof(WorkspacesViewModelCollection), typeof(FastObservableCollection<WorkspaceViewModel>));

    public FastObservableCollection<WorkspaceViewModel> WorkspacesViewModelCollection
    {
        get { return GetValue<FastObservableCollection<WorkspaceViewModel>>(WorkspacesViewModelCollectionProperty); }
        set { SetValue(WorkspacesViewModelCollectionProperty, value); }
    }

    public static readonly PropertyData CurrentWorkspaceViewModelProperty = RegisterProperty(nameof(CurrentWorkspaceViewModel), typeof(WorkspaceViewModel));

    public WorkspaceViewModel CurrentWorkspaceViewModel
    {
        get { return GetValue<WorkspaceViewModel>(CurrentWorkspaceViewModelProperty); }
        set { SetValue(CurrentWorkspaceViewModelProperty, value); }
    }

    public WorkspaceModel()
    {
        WorkspacesViewModelCollection = new FastObservableCollection<WorkspaceViewModel>();
    }
}
