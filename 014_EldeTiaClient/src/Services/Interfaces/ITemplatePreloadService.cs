namespace EldeTia.Client.Services.Interfaces;

public interface ITemplatePreloadService
{
    /// <summary>True while templates are being preloaded.</summary>
    bool IsPreloading { get; }

    /// <summary>Number of templates preloaded.</summary>
    int PreloadedTemplateCount { get; }

    /// <summary>Connection name of the preloaded templates.</summary>
    string CurrentConnectionName { get; }
}
