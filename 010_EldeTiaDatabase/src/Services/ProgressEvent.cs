namespace EldeTia.Database.Services;

/// <summary>Published on a deployment's event namespace each time one script has been executed.</summary>
public sealed class ProgressEvent
{
}
