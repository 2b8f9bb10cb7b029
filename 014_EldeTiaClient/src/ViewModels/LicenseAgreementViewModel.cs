/*
 * Loads the license text once from a resource embedded in the running assembly and exposes it as a
 * change-notifying property for the view. If the resource is missing or reading it fails, a
 * fallback message is shown and the problem is logged. Closing goes through a command that wraps
 * the base class's Close(true).
 */
using System.Reactive;
using System.Reflection;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Common.Models;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.ViewModels;

public class LicenseAgreementViewModel : ViewModelBase
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private string _licenseText = string.Empty;

    /// <summary>
    /// Gets or sets the license text
    /// </summary>
    public string LicenseText
    {
        get => _licenseText;
        set => this.RaiseAndSetIfChanged(ref _licenseText, value);
    }

    /// <summary>
    /// Gets the close command
    /// </summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Initializes a new instance of the LicenseAgreementViewModel class
    /// </summary>
    public LicenseAgreementViewModel()
    {
        Title = "License Agreement";

        // The command runs the task returned by Close(true) and completes when that task
        // completes.
        CloseCommand = ReactiveCommand.CreateFromTask(() =>
        {
            return Close(true);
        });

        // The text is read synchronously during construction, so it is already set when the view
        // first binds.
        LoadLicenseText();
    }

    /// <summary>
    /// Loads the license text from an embedded resource.
    /// </summary>
    private void LoadLicenseText()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the manifest resource name exactly. GetManifestResourceStream
            // returns null when no such resource exists, which the else branch handles.
            using var stream = assembly.GetManifestResourceStream("EldeTia.Client.Assets.LICENSE.txt");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                LicenseText = reader.ReadToEnd();
            }
            else
            {
                LicenseText = "License text could not be loaded.";
                Logger.LogWarning("Could not find embedded LICENSE.txt resource");
            }
        }
        catch (Exception ex)
        {
            LicenseText = "An error occurred loading the license text.";
            Logger.LogError(ex, "Failed to load license text");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The command is disposed before the base class runs its own cleanup.
            CloseCommand.Dispose();
        }
        base.Dispose(disposing);
    }
}
