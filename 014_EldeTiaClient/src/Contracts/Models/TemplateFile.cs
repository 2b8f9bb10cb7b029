using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents a single ValueRule file loaded from the Templates directory.
/// Stores the FileInfo reference and provides formatted properties for UI binding.
/// </summary>
public class TemplateFile
{
    /// <summary>
    /// The FileInfo is not refreshed here, so LastModified can be stale if the file changes after
    /// loading.
    /// </summary>
    private readonly FileInfo _fileInfo;

    public TemplateFile(FileInfo fileInfo)
    {
        _fileInfo = fileInfo;
    }

    /// <summary>
    /// Gets the file name for display purposes
    /// </summary>
    public string FileName => _fileInfo.Name;

    /// <summary>
    /// Gets the last modification date/time
    /// </summary>
    public DateTime LastModified => _fileInfo.LastWriteTime;

    /// <summary>
    /// Gets the full path to the file
    /// </summary>
    public string FilePath => _fileInfo.FullName;

    /// <summary>
    /// ToString override for ComboBox display
    /// </summary>
    public override string ToString()
    {
        // Uses the current culture's short date pattern, so the label text changes with the user's
        // locale.
        var shortDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        return $"{FileName} ({LastModified.ToString(shortDatePattern)})";
    }
}
