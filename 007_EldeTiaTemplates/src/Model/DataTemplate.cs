/*
 * Maps the DataComponent root element, with its attributes and child lists, onto a data template.
 * Enumerated settings stay as raw strings and are resolved on each read, with a fixed fallback for
 * missing or unknown text. The temp-table names and action column depend on whether a PTT prefix
 * is set. Equality is redefined to use ComponentId, which is not serialized, instead of the base
 * FileName.
 */
using System.Collections.Generic;
using System.Linq;
using EldeTia.Common.Utils;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

[XmlRoot(ElementName = "DataComponent")]
public class DataTemplate : BaseTemplate, IEldeTiaTemplate
{
    [XmlAttribute(AttributeName = "Version")]
    public int Version { get; set; } = 2;

    [XmlAttribute(AttributeName = "Schema")]
    public string? Schema { get; set; }
    [XmlAttribute(AttributeName = "Database")]
    public string? Database { get; set; }
    [XmlAttribute(AttributeName = "Category")]
    public string? Category { get; set; }
    [XmlAttribute(AttributeName = "Name")]
    public string? Name { get; set; }
    [XmlAttribute(AttributeName = "OutputFormat")]
    public string? OutputFormatString { get; set; }
    [XmlIgnore]
    public OutputFormat OutputFormat
    {
        get
        {
            // TryParse also accepts numeric text, so IsDefined rejects values such as "99" that
            // name no member; a null, unknown or undefined value yields Sql.
            if (!Enum.TryParse(OutputFormatString, ignoreCase: true, out OutputFormat fmt) || !Enum.IsDefined(fmt))
                return OutputFormat.Sql;
            return fmt;
        }
    }
    [XmlAttribute(AttributeName = "DeployMode")]
    public string? DeployModeString { get; set; }
    [XmlIgnore]
    public DeployMode DeployMode
    {
        get
        {
            // Uses the same parse-then-IsDefined rule as OutputFormat; anything unusable yields
            // Snapshot.
            if (!Enum.TryParse(DeployModeString, ignoreCase: true, out DeployMode mode) || !Enum.IsDefined(mode))
                return DeployMode.Snapshot;
            return mode;
        }
    }

    // How this component's pieces store their definition: "inline" or "shared".
    // An unset or unrecognised value means shared.
    [XmlAttribute(AttributeName = "Definition")]
    public string? DefinitionString { get; set; }
    [XmlIgnore]
    public DefinitionStorage Definition
    {
        get
        {
            // Null, unknown or undefined numeric text resolves to Shared.
            if (!Enum.TryParse(DefinitionString, ignoreCase: true, out DefinitionStorage storage) || !Enum.IsDefined(storage))
                return DefinitionStorage.Shared;
            return storage;
        }
    }
    /// <summary>Whether the pieces share their definition rather than
    /// carrying it themselves. Only json shares: a script piece is
    /// executable text, not a definition of the data, so it stays inline.</summary>
    [XmlIgnore]
    public bool SharesDefinition => Definition == DefinitionStorage.Shared && OutputFormat == OutputFormat.Json;
    /// <summary>Describes an unrecognised or unusable Definition value;
    /// null when there is none.</summary>
    [XmlIgnore]
    public string? DefinitionProblem =>
        DefinitionString != null && !Enum.TryParse(DefinitionString, ignoreCase: true, out DefinitionStorage _)
            ? $"Definition=\"{DefinitionString}\" is not \"inline\" or \"shared\"; its documents share their definition, which is the default"
            : DefinitionString != null && Definition == DefinitionStorage.Shared && OutputFormat != OutputFormat.Json
                ? "Definition=\"shared\" needs OutputFormat=\"json\"; its components are scripts, which have no definition to share"
                : null;
    [XmlAttribute(AttributeName = "GttSchema")]
    public string? GttSchema { get; set; }
    [XmlIgnore]
    public string TempTableAlias
    {
        get
        {
            // A non-blank PTT prefix switches the alias to "PTT", e.g. prefix "P_" gives "PTT",
            // while blank or whitespace gives "GTT".
            return string.IsNullOrWhiteSpace(_pttTablePrefix) ? "GTT" : "PTT";
        }
    }
    private string? _gttActionColumn;

    [XmlAttribute(AttributeName = "GttActionColumn")]
    public string GttActionColumn
    {
        get
        {
            // An explicit non-blank value wins. Otherwise the default follows the PTT prefix:
            // "PTT_ACTION_CD" when a prefix is set, "GTT_ACTION_CD" when it is not.
            return string.IsNullOrWhiteSpace(_gttActionColumn) ? (string.IsNullOrWhiteSpace(_pttTablePrefix) ? "GTT_ACTION_CD" : "PTT_ACTION_CD") : _gttActionColumn;
        }
        set { _gttActionColumn = value; }
    }
    private string? _gttTableSuffix;
    [XmlAttribute(AttributeName = "GttTableSuffix")]
    public string GttTableSuffix
    {
        // Absent suffix reads as an empty string, so callers can concatenate without a null check.
        get { return _gttTableSuffix ?? string.Empty; }
        set { _gttTableSuffix = value; }
    }
    private string? _pttTablePrefix;
    [XmlAttribute(AttributeName = "PttTablePrefix")]
    public string PttTablePrefix
    {
        // The getter returns empty for null. TempTableAlias and GttActionColumn read the field
        // directly and treat whitespace the same as empty.
        get { return _pttTablePrefix == null ? string.Empty : _pttTablePrefix; }
        set { _pttTablePrefix = value; }
    }
    [XmlAttribute(AttributeName = "ExactComparison")]
    public bool ExactComparison { get; set; }
    [XmlAttribute(AttributeName = "DeleteEnabled")]
    public bool DeleteEnabled { get; set; } = true;
    [XmlAttribute(AttributeName = "Cloneable")]
    public bool Cloneable { get; set; } = true;
    [XmlAttribute(AttributeName = "TrackChanges")]
    public bool TrackChanges { get; set; } = false;
    [XmlAttribute(AttributeName = "UseWithHoldLock")]
    public bool UseWithHoldLock { get; set; } = true;
    [XmlAttribute(AttributeName = "IncludeSchema")]
    public bool IncludeSchema { get; set; } = true;
    [XmlElement(ElementName = "Deployment")]
    public Deployment? Deployment { get; set; }
    [XmlElement(ElementName = "Option")]
    public List<Option> Options { get; set; } = [];
    [XmlElement(ElementName = "SetUp")]
    public List<StateSetUp> SetUps { get; set; } = [];
    [XmlElement(ElementName = "TempTable")]
    public List<TempTable> TableDefinitions { get; set; } = [];
    [XmlElement(ElementName = "Table")]
    public List<Table> Tables { get; set; } = [];
    [XmlElement(ElementName = "Reference")]
    public List<Reference> References { get; set; } = [];
    [XmlElement(ElementName = "TearDown")]
    public List<StateTearDown> TearDowns { get; set; } = [];
    [XmlAttribute(AttributeName = "IconColorLight")]
    public string? IconColorLight { get; set; }
    [XmlAttribute(AttributeName = "IconColorDark")]
    public string? IconColorDark { get; set; }
    [XmlAttribute(AttributeName = "IconForegroundLight")]
    public string? IconForegroundLight { get; set; }
    [XmlAttribute(AttributeName = "IconForegroundDark")]
    public string? IconForegroundDark { get; set; }
    [XmlAttribute(AttributeName = "ExcludeDuplicates")]
    public bool ExcludeDuplicates { get; set; }
    [XmlElement(ElementName = "DynamicQuery")]
    public XmlNode[]? DynamicQueriesXml { get; set; }
    [XmlIgnore]
    public List<string> DynamicQueries
    {
        get
        {
            // Builds a new list on every read, one string per DynamicQuery element's inner text,
            // so changes to the returned list are not kept.
            var queries = new List<string>();
            if (DynamicQueriesXml != null)
                queries.AddRange(DynamicQueriesXml.Select(t => t.InnerText));
            return queries;
        }
    }
    [XmlIgnore]
    public ComponentType ComponentType
    {
        get { return ComponentType.DataComponent; }
    }
    [XmlIgnore]
    public string? ComponentId { get; set; }

    /// <summary>
    /// Overrides the base FileName comparison: two data templates are equal when their ComponentId
    /// values match, whatever file they came from.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (this == obj) return true;
        if (obj is not DataTemplate other) return false;

        return new EqualsBuilder()
            .Append(ComponentId, other.ComponentId)
            .IsEquals();
    }

    /// <summary>
    /// Hashes ComponentId to stay consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return new HashCodeBuilder()
            .Append(ComponentId)
            .ToHashCode();
    }
}
