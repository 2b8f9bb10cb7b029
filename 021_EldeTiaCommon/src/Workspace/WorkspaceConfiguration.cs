/*
 * Holds a workspace's settings as settable properties, filled from workspace.json or, through
 * XmlSerializer, from the legacy XML file.
 */
using System.Xml.Serialization;

namespace EldeTia.Common.Workspace;

/// <summary>
/// The settings of a workspace. The legacy workspace.xml holds the same fields under the root WorkspaceContext.
/// </summary>
[XmlRoot("WorkspaceContext")]
public class WorkspaceConfiguration
{
    public string? Name { get; set; }
    public string? ComponentPath { get; set; }
    public string? ReversalPath { get; set; }
    public bool RequireTaskIdOnCommit { get; set; }
    public bool UseUnixStyleLineEndings { get; set; }
    public bool InverseReversal { get; set; }
    public bool DeploymentFileBranchAssociation { get; set; }
    public string? BranchNamingRegexp { get; set; }
    public string? AuditTableName { get; set; }
    public string? ReversalTableName { get; set; }
    public string? SummaryTableName { get; set; }
    /// <summary>
    /// These start as empty instances, so an object built in code can be walked at once. A file
    /// that writes them as explicit nulls still sets them to null.
    /// </summary>
    public FormattingRules FormattingRules { get; set; } = new();
    public List<TemplateElement> TemplateElements { get; set; } = [];
    public List<PathElement> PathElements { get; set; } = [];
}
