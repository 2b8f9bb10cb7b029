/*
 * Opens either the find dialog or the find-and-replace dialog for a given editor. Each call builds
 * a new FindReplaceDialogViewModel through the view-model factory, sets whether replacing is
 * allowed and which editor it works on, and then passes it to the UI visualizer to show.
 */
namespace EldeTia.UI.Services
{
	using Catel;
	using Catel.Collections;
	using Catel.MVVM;
	using Catel.Services;
	using EldeTia.Core.Extensions;
	using EldeTia.UI.Helpers.Extensions;
	using EldeTia.UI.Interfaces;
	using EldeTia.UI.Services.Interfaces;
	using EldeTia.UI.ViewModels;

	public class FindReplaceService : IFindReplaceService
	{
		private readonly IUIVisualizerService _uiVisualizerService;
		private readonly IViewModelFactory _viewModelFactory;

		public FindReplaceService(IUIVisualizerService uiVisualizerService, IViewModelFactory viewModelFactory)
		{
			// A null dependency fails here at construction rather than later, when a dialog is
			// first requested.
			Argument.IsNotNull(() => uiVisualizerService);
			Argument.IsNotNull(() => viewModelFactory);

			_uiVisualizerService = uiVisualizerService;
			_viewModelFactory = viewModelFactory;
		}

		public void ShowFindDialog(IEditor editor)
		{
			var viewModel = _viewModelFactory.CreateViewModel<FindReplaceDialogViewModel>();
			viewModel.AllowReplace = false;
			viewModel.CurrentEditor = editor;
			// The task is not awaited, so this returns without waiting for the dialog to close.
			_uiVisualizerService.ShowAsync(viewModel);
		}

		public void ShowFindReplaceDialog(IEditor editor)
		{
			var viewModel = _viewModelFactory.CreateViewModel<FindReplaceDialogViewModel>();
			// This is the only difference from ShowFindDialog.
			viewModel.AllowReplace = true;
			viewModel.CurrentEditor = editor;
			_uiVisualizerService.ShowAsync(viewModel);
		}
	}
}
