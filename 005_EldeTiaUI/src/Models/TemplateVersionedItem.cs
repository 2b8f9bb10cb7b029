/*
 * Minimal IVersionedItem that requires only a local file path. The constructor rejects null, empty
 * or whitespace paths.
 */
using Catel;
using EldeTia.Foundation.VersionControl.Interfaces;

namespace EldeTia.UI.Models;

public class TemplateVersionedItem : IVersionedItem
{
    public string VersionStatus { get; set; }
    public string LocalFilePath { get; }
    public bool IsSelected { get; set; }
    public string VersionControlPath { get; set; }

    public TemplateVersionedItem(string localFilePath)
    {
        Argument.IsNotNullOrWhitespace(() => localFilePath);

        LocalFilePath = localFilePath;
    }
}
