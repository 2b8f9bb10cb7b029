using System;
using System.Xml.Schema;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Enum that defines the format that the generated code should use.
    /// </summary>
    [Serializable]
    public enum OutputFormat
    {
        Sql,
        Json
    }

    /// <summary>
    /// Enum that defines the output of SQL code for deployment.
    /// </summary>
    [Serializable]
    public enum DeployMode
    {
        /// <summary>
        /// Snapshot and Changeset select the two styles of generated deployment SQL.
        /// </summary>
        Snapshot,
        Changeset
    }

    [Serializable]
    public enum FilterType
    {
        Value,
        SubQuery,
        Exists
    }

    [Serializable]
    public enum Relationship
    {
        OneToMany,
        OneToOne,
        ManyToOne,
        /// <summary>
        /// None marks tables with no relationship to the parent.
        /// </summary>
        None
    }

    [Serializable]
    public enum ValidationTypeEnum
    {
        /// <summary>
        /// Severity applied when a validation check fails.
        /// </summary>
        None,
        Warn,
        Error
    }
}
