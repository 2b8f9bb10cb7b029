/*
 * Holds the state shared by template models: where the template was loaded from, two XML
 * attributes (IncludeHash and MinEldeTiaVersion), a validity flag that notifies listeners when
 * set, and a version id stamped at construction. Setting FullFileName derives FileName, and
 * equality and hashing use FileName alone. Two templates with the same file name in different
 * folders therefore compare equal.
 */
using EldeTia.Common.Utils;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class BaseTemplate : INotifyPropertyChanged
{
    private string? _fullFileName;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged only when a handler is attached; with no subscribers it does nothing.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    public void RaisePropertyChanged(string propertyName)
    {
        this.OnPropertyChanged(propertyName);
    }
    [XmlIgnore]
    public string? FullFileName
    {
        get { return _fullFileName; }
        set
        {
            _fullFileName = value;
            // A null path is stored but leaves FileName at its previous value.
            if (_fullFileName == null) return;
            var fileInfo = new FileInfo(_fullFileName);
            // FileInfo.Name is the last path segment with its extension, e.g. "C:\t\orders.xml"
            // gives "orders.xml".
            FileName = fileInfo.Name;
        }
    }
    [XmlIgnore]
    public bool IsPersonal { get; set; }
    [XmlAttribute(AttributeName = "IncludeHash")]
    public bool IncludeHash { get; set; }
    [XmlAttribute(AttributeName = "MinEldeTiaVersion")]
    public string? MinEldeTiaVersion { get; set; }
    [XmlIgnore]
    public string? UnsupportedReason { get; set; }
    [XmlIgnore]
    public string? FileName { get; private set; }
    [XmlIgnore]
    public bool IsValid
    {
        get { return _isValid; }
        set
        {
            _isValid = value;
            // Notifies on every assignment, even when the value is unchanged.
            this.RaisePropertyChanged(nameof(IsValid));
        }
    }
    private bool _isValid = true;

    private static readonly DateTime Jan1St1970 = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    [XmlIgnore]
    public long VersionId { get; } = Convert.ToInt64((DateTime.UtcNow - Jan1St1970).TotalMilliseconds);

    public override bool Equals(object? obj)
    {
        // Without an == overload this is a reference check, a shortcut for the same instance.
        if (this == obj) return true;
        if (obj is not BaseTemplate other) return false;

        return new EqualsBuilder()
            .Append(FileName, other.FileName)
            .IsEquals();
    }

    public override int GetHashCode()
    {
        return new HashCodeBuilder()
            .Append(FileName)
            .ToHashCode();
    }
}
