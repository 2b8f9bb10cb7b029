/*
 * Detects FolderPatternSettings from a root folder and resolves such settings into a string using
 * a token dictionary.
 */
using EldeTia.Repository.Model.LiteDB;

namespace EldeTia.Client.Services.Interfaces
{
    public interface IFolderPatternService
    {
        Task<FolderPatternSettings> DetectPatternAsync(string rootFolder);

        string ResolvePattern(FolderPatternSettings settings, Dictionary<string, string> tokens);
    }
}
