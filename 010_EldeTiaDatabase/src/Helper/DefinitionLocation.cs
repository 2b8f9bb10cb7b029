using System;
using System.IO;
using System.Linq;
using EldeTia.Common.Utils;

namespace EldeTia.Database.Helper;

/// <summary>
/// Where definitions live on disk: <c>definitions/{category}/{id}.json</c> beneath a root. Generation and resolution both
/// take the naming from here. An id is the template's file name, a dot, and the first twelve characters of its hash in
/// lower case.
/// </summary>
public static class DefinitionLocation {

    /// <summary>
    /// The folder beneath the root that holds a folder of definitions for each category.
    /// </summary>
    public const string FolderName = "definitions";

    /// <summary>
    /// How many characters of the template's hash an id keeps.
    /// </summary>
    public const int HashPrefixLength = 12;

    private const string Extension = ".json";

    /// <summary>
    /// Case-insensitive on Windows and macOS, ordinal elsewhere.
    /// </summary>
    private static StringComparison FileNameComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>The id of a definition generated from <paramref name="templateFile"/> with the given hash.</summary>
    public static string Id(string templateFile, string hash) {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(hash);
        // Without this check, the slice below would throw an out-of-range error instead of naming
        // the argument.
        if (hash.Length < HashPrefixLength) {
            throw new ArgumentException($"A definition hash has at least {HashPrefixLength} characters", nameof(hash));
        }
        // Lower-casing makes the same hash give the same id in either case. For example,
        // "tpl/Orders.xlsx" with "ABCDEF0123456789" gives "Orders.abcdef012345", when the name
        // needs no sanitizing.
        return $"{TemplateName(templateFile)}.{hash[..HashPrefixLength].ToLowerInvariant()}";
    }

    /// <summary>The template's file name without its extension – the first half of every id spelled after it, on both sides.</summary>
    public static string TemplateName(string templateFile) {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateFile);
        //  Either separator ends a folder, whatever the operating system.
        string normalized = templateFile.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        // Path alone does not treat '\' as a separator on Linux, hence the normalization above.
        // Only the last extension is dropped, so "Orders.v2.xlsx" gives "Orders.v2".
        return FileUtils.MakeValidFileName(Path.GetFileNameWithoutExtension(slash >= 0 ? normalized[(slash + 1)..] : normalized));
    }

    public static string CategoryFolder(string category) {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        // The dots-only check runs on the sanitized name, since that is the name that reaches the
        // disk.
        string folder = FileUtils.MakeValidFileName(category);

        //  A name of nothing but dots would name the current or a parent folder rather than a category's own.
        return folder.Trim('.').Length == 0
            ? throw new ArgumentException($"'{category}' cannot name a definitions folder", nameof(category))
            : folder;
    }

    /// <summary>
    /// The definition's path relative to a root, with forward slashes.
    /// </summary>
    public static string RelativeFile(string category, string definitionId) {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionId);
        // The id is not passed through IsValidId here, unlike in File; only the category is
        // checked.
        return $"{FolderName}/{CategoryFolder(category)}/{definitionId}{Extension}";
    }

    /// <summary>
    /// The root for a single document: two levels above its folder when that folder is named after its category, else
    /// the document's folder itself.
    /// </summary>
    public static string RootFor(string documentPath, string category) {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
        // When the path has no parent folder, the current directory serves as the root.
        DirectoryInfo? folder = new FileInfo(documentPath).Directory;
        if (folder is null) {
            return Path.GetFullPath(".");
        }
        // The platform's case rule applies. For "/repo/x/Sales/doc.json" with category "Sales",
        // the root is "/repo".
        if (!string.IsNullOrWhiteSpace(category) && string.Equals(folder.Name, CategoryFolder(category), FileNameComparison)) {
            DirectoryInfo? container = folder.Parent?.Parent;
            // With fewer than two folders above the category folder, the document's own folder is
            // used instead.
            if (container is not null) {
                return container.FullName;
            }
        }
        return folder.FullName;
    }

    /// <param name="root">The directory a generation runs against – <see cref="RootFor"/>'s answer for single files.</param>
    /// <returns>The definition's full path, whether or not the file exists.</returns>
    public static string File(string root, string category, string definitionId) {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The id is validated before combining, so the resulting path stays beneath the root's
        // category folder.
        if (!IsValidId(definitionId)) {
            throw new ArgumentException($"'{definitionId}' is not a definition id", nameof(definitionId));
        }
        return Path.GetFullPath(Path.Combine(root, FolderName, CategoryFolder(category), definitionId + Extension));
    }

    /// <remarks>
    /// An id is valid when it has 1 to 255 characters, is not made of dots alone, and holds no separator, colon, control
    /// character or character invalid in a file name, so that <see cref="File"/> cannot resolve outside the root.
    /// </remarks>
    public static bool IsValidId(string? definitionId) {
        // Null, empty, over 255 characters, or dots alone are all rejected before the character
        // checks.
        if (definitionId is null || definitionId.Length is <= 0 or > 255 || definitionId.Trim('.').Length == 0) {
            return false;
        }

        // Separators and the colon are rejected on every system, because the invalid-name list on
        // Linux holds only '/' and '\0'.
        bool ok = !definitionId.Any(c => c is '/' or '\\' or ':' || char.IsControl(c));
        return ok && definitionId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
