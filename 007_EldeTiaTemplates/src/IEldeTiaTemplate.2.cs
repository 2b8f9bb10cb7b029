using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using EldeTia.Templates.Model;

namespace EldeTia.Templates;

/// <summary>
/// Read-only view of a loaded component template; only Schema and IsPersonal can be set.
/// </summary>
public interface IEldeTiaTemplate
{
    string Schema { get; set; }
    string Database { get; }
    string Category { get; }
    int Version { get; }
    string Name { get; }
    EldeTia.Templates.Model.ComponentType ComponentType { get; }
    EldeTia.Templates.Model.OutputFormat OutputFormat { get; }

    EldeTia.Templates.Model.DeployMode DeployMode { get; }
    List<string> DynamicQueries { get; }
    string ComponentId { get; }
    EldeTia.Templates.Model.Deployment Deployment { get; }
    string FullFileName { get; }
    string FileName { get; }

    /// <summary>
    /// IsValid and UnsupportedReason are reported separately, so a template can be listed as
    /// unsupported without being discarded.
    /// </summary>
    bool IsValid { get; }

    /// <summary>
    /// EldeTia version this component declares it needs, or null when the
    /// component does not declare one.
    /// </summary>
    string? MinEldeTiaVersion { get; }

    /// <summary>
    /// Explanation of why this component cannot be loaded or used, or null when
    /// it is fully supported.
    /// </summary>
    string? UnsupportedReason { get; }

    /// <summary>
    /// Personal templates come from the optional personal directories passed to the template
    /// service.
    /// </summary>
    bool IsPersonal { get; set; }
    string? IconColorLight { get; }
    string? IconColorDark { get; }
    string? IconForegroundLight { get; }
    string? IconForegroundDark { get; }

    /// <summary>
    /// When true, change and deploy generators emit a MERGE per table so
    /// databases with unique secondary indexes can absorb overlapping row sets.
    /// </summary>
    bool ExcludeDuplicates { get; }
}
