/*
 * Supplies the About dialog's data: a fixed title, the shared version string, a build timestamp
 * read from the assembly once at construction, and a command that closes the dialog.
 */
using System.Reactive;
using System.Reflection;
using EldeTia.Client.Extensions;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class AboutViewModel : ViewModelBase
{
    public static string ApplicationTitle => "EldeTia";

    public static string Version => Globals.Version;

    public string BuildDateTime { get; private set; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public AboutViewModel()
    {
        var assembly = Assembly.GetAssembly(typeof(AboutViewModel));
        var buildDate = assembly?.GetBuildDate();
        // The "f" format gives the culture's long date with short time; if the assembly or its
        // build date is null, the text falls back to empty.
        this.BuildDateTime = buildDate?.ToLocalTime().ToString("f") ?? string.Empty;

        this.CloseCommand = ReactiveCommand.CreateFromTask(() => Close(true));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The command is created and owned here, so it is released before the base class
            // cleans up.
            this.CloseCommand.Dispose();
        }

        base.Dispose(disposing);
    }
}
