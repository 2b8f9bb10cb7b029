/*
 * Shows a dialog for a view model and returns a nullable boolean result.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface IVisualizerService
{
    Task<bool?> ShowDialog(object viewModel);
}
