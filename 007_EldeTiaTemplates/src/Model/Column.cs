/*
 * Maps a column element's XML attributes and child elements, and turns the string attributes into
 * typed values on demand. The tri-state flags stay null when their attribute is absent. PrimaryKey
 * and AlternativeKey treat absence as false. Convert.ToBoolean accepts only "true" or "false" in
 * any case, so any other text throws when the property is read.
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

public class Column
{
    [XmlAttribute(AttributeName = "Name")]
    public string Name { get; set; } = null!;
    [XmlAttribute(AttributeName = "Generator")]
    public string? Generator { get; set; }
    [XmlAttribute(AttributeName = "Transient")]
    public string? TransientString { get; set; }
    [XmlAttribute(AttributeName = "Collation")]
    public string? Collation { get; set; }
    [XmlIgnore]
    public bool? Transient 
    { 
        get
        {
            // A missing Transient attribute is inferred as true when any lookup has a blank When
            // condition; otherwise it stays unknown (null).
            if (TransientString == null)
            {
                var anyWhenNull = Lookups.Any(l => string.IsNullOrWhiteSpace(l.When));
                if (anyWhenNull)
                    return true;
            }
            if (TransientString != null)
                return Convert.ToBoolean(TransientString);
            return null;
        }
    }
    [XmlAttribute(AttributeName = "CaseSensitive")]
    public string? CaseSensitiveString { get; set; }
    [XmlIgnore]
    public bool? CaseSensitive
    {
        get
        {
            if (CaseSensitiveString != null)
                return Convert.ToBoolean(CaseSensitiveString);
            return null;
        }
    }
    [XmlAttribute(AttributeName = "Include")]
    public string? IncludeString { get; set; }
    [XmlIgnore]
    public bool? Include
    {
        get
        {
            if (IncludeString != null)
                return Convert.ToBoolean(IncludeString);
            return null;
        }
    }
    [XmlAttribute(AttributeName = "InsertExclude")]
    public bool InsertExclude { get; set; }
    [XmlAttribute(AttributeName = "UpdateExclude")]
    public bool UpdateExclude { get; set; }
    [XmlAttribute(AttributeName = "PrimaryKey")]
    public string? PrimaryKeyString { get; set; }
    [XmlIgnore]
    public bool PrimaryKey
    {
        get
        {
            // The null check keeps an absent attribute false instead of passing null to
            // Convert.ToBoolean.
            return PrimaryKeyString != null && Convert.ToBoolean(PrimaryKeyString);
        }
    }
    [XmlAttribute(AttributeName = "AlternativeKey")]
    public string? AlternativeKeyString { get; set; }
    [XmlIgnore]
    public bool AlternativeKey
    {
        get
        {
            return AlternativeKeyString != null && Convert.ToBoolean(AlternativeKeyString);
        }
    }
    [XmlAttribute(AttributeName = "Value")]
    public string? Value { get; set; }
    [XmlAttribute(AttributeName = "CurrentDate")]
    public string? CurrentDate { get; set; }
    [XmlAttribute(AttributeName = "Default")]
    public string? Default { get; set; }
    [XmlAttribute(AttributeName = "DataType")]
    public string? DataType { get; set; }
    [XmlAttribute(AttributeName = "Length")]
    public int Length { get; set; }
    [XmlAttribute(AttributeName = "Precision")]
    public int Precision { get; set; }
    [XmlAttribute(AttributeName = "Scale")]
    public int Scale { get; set; }
    [XmlAttribute(AttributeName = "SortDirection")]
    public string? SortDirection { get; set; }
    [XmlAttribute(AttributeName = "UpdateTrigger")]
    public bool UpdateTrigger { get; set; } = true;
    /// <summary>
    /// Increment and SortOrder keep -1 when their attribute is absent; XML values replace it.
    /// </summary>
    [XmlAttribute(AttributeName = "Increment")]
    public int Increment { get; set; } = -1;
    [XmlAttribute(AttributeName = "SortOrder")]
    public int SortOrder { get; set; } = -1;
    [XmlElement(ElementName = "XmlColumn")]
    public XmlColumn? XmlColumn { get; set; }
    [XmlElement(ElementName = "Lookup")]
    public List<Lookup> Lookups { get; set; } = [];
    [XmlAttribute(AttributeName = "OnCloneAction")]
    public string? OnCloneActionString { get; set; }
    [XmlIgnore]
    public CloneAction OnCloneAction
    {
        get
        {
            // Trimming and upper-casing make " edit " match EDIT; empty or unrecognised text falls
            // back to Keep.
            var raw = OnCloneActionString?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(raw))
                return CloneAction.Keep;
            if (raw == "NULL")   return CloneAction.Null;
            if (raw == "EDIT")   return CloneAction.Edit;
            // NEW_GUID and all four format variants map to a single action; the variant letter is
            // read separately by OnCloneGuidFormat.
            if (raw == "NEW_GUID" || raw == "NEW_GUID_D" || raw == "NEW_GUID_N" || raw == "NEW_GUID_B" || raw == "NEW_GUID_P")
                return CloneAction.NewGuid;
            return CloneAction.Keep;
        }
    }
    /// <summary>
    /// The optional GUID-format modifier: NEW_GUID_D / _N / _B / _P populate
    /// the cloned column with a fresh GUID rendered in that format. Null when the
    /// action is NEW_GUID (no modifier) or carries no single-letter modifier.
    /// </summary>
    [XmlIgnore]
    public string? OnCloneGuidFormat
    {
        get
        {
            var raw = OnCloneActionString?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(raw))
                return null;
            const string prefix = "NEW_GUID_";
            // The normalised value must be the prefix plus exactly one character: "new_guid_n"
            // becomes "NEW_GUID_N" (10 characters, 9 + 1) and yields "N", while "NEW_GUID" is too
            // short and yields null.
            if (!raw.StartsWith(prefix, StringComparison.Ordinal) || raw.Length != prefix.Length + 1)
                return null;
            return raw[prefix.Length..];
        }
    }
}
