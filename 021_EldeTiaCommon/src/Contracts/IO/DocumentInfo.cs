/*
 * Identifies a document, either a file on disk or a named item with an optional location, and
 * gives it a HashKey from SecurityUtils.CalculateMD5Hash. Equals and GetHashCode use only that
 * key, so two instances are equal exactly when their keys match.
 */
using EldeTia.Common.Utils;

namespace EldeTia.Common.Contracts.IO;

public class DocumentInfo
{
    public bool IsFile { get; private set; }
    public FileInfo? FileInfo { get; private set; } = null;
    public string Name { get; private set; }
    public string Location { get; private set; }

    public string HashKey { get; }

    public DocumentInfo(FileInfo fileInfo)
    {
        FileInfo = fileInfo;
        IsFile = true;
        Name = fileInfo.Name;
        Location = fileInfo.FullName;
        // The location is upper-cased before hashing, so paths that differ only in letter case get
        // the same key and compare equal.
        HashKey = SecurityUtils.CalculateMD5Hash(Location.ToUpper());
    }

    public DocumentInfo(string name, string location)
    {
        IsFile = false;
        Name = name;
        Location = location;
        HashKey = SecurityUtils.CalculateMD5Hash(Location.ToUpper());
    }

    public DocumentInfo(string name)
    {
        IsFile = false;
        Name = name;
        Location = string.Empty;
        // The name is hashed as given, without upper-casing, so here letter case does change the
        // key.
        HashKey = SecurityUtils.CalculateMD5Hash(name);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as DocumentInfo);
    }

    public bool Equals(DocumentInfo? other)
    {
        return other != null && HashKey == other.HashKey;
    }

    public override int GetHashCode()
    {
        return HashKey.GetHashCode();
    }
}
