using System.Collections.Generic;
using System.IO;
using EldeTia.Database.Helper;

namespace EldeTia.Database.Services;

/// <summary>
/// Reads shared definitions from the <c>definitions</c> folders of the directories above a data
/// document, nearest first.
/// </summary>
public sealed class FolderDefinitionSource : IDefinitionSource
{
    private readonly string _startDirectory;

    private FolderDefinitionSource(string startDirectory)
    {
        _startDirectory = startDirectory;
    }

    /// <summary>The source for the document at <paramref name="documentPath"/>: its own folder and every folder above it.</summary>
    public static FolderDefinitionSource AboveDocument(string documentPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);

        return new FolderDefinitionSource(Path.GetDirectoryName(Path.GetFullPath(documentPath)) ?? Path.GetFullPath("."));
    }

    public DefinitionText Find(string category, string definitionId, ICollection<string> searched)
    {
        ArgumentNullException.ThrowIfNull(searched);

        for (DirectoryInfo? folder = new(_startDirectory); folder is not null; folder = folder.Parent)
        {
            string candidate = DefinitionLocation.File(folder.FullName, category, definitionId);

            searched.Add(candidate);

            if (File.Exists(candidate))
                return new DefinitionText(File.ReadAllText(candidate), candidate);
        }

        return null;
    }
}
