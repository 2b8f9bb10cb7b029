using EldeTia.Templates.Model;

namespace EldeTia.Templates
{
    /// <summary>
    /// Common interface over the template shapes (<see cref="ObjectComponent.Component"/>,
    /// <see cref="DataComponent.Component"/>). Lets the UI and the selectability check
    /// work with either shape without knowing which.
    /// </summary>
    public interface IEldeTiaTemplate
    {
        string Schema { get; set; }
        string Database { get; }
        string Category { get; }
        int Version { get; }
        string Name { get; }
        /// <summary>
        /// Tells callers which shape implements this without a type test.
        /// </summary>
        ComponentType ComponentType { get; }
        OutputFormat OutputFormat { get; }
        /// <summary>
        /// ExcludeDuplicates only matters when this is Snapshot.
        /// </summary>
        DeployMode DeployMode { get; }
        List<string> DynamicQueries { get; }
        string ComponentId { get; }
        Deployment Deployment { get; }

        /// <summary>Absolute path to the template file on disk.</summary>
        string FullFileName { get; }

        /// <summary>Template file name only (e.g. "Sales_Order.tpl.xml"), no directory.</summary>
        string FileName { get; }

        /// <summary>
        /// True when this template's <c>&lt;minEldeTiaVersion&gt;</c> is at or below the
        /// running EldeTia version — i.e. the template can be selected for deployment.
        /// False disables it with a <see cref="UnsupportedReason"/> tooltip.
        /// </summary>
        bool IsValid { get; }

        /// <summary>The raw <c>&lt;minEldeTiaVersion&gt;</c> value (empty when not specified).</summary>
        string MinEldeTiaVersion { get; }

        /// <summary>Tooltip shown on a version-disabled card (empty when IsValid).</summary>
        string UnsupportedReason { get; }

        /// <summary>True when the template comes from the per-user personal templates folder rather than the shared product folder.</summary>
        bool IsPersonal { get; set; }

        /// <summary>
        /// Per-type (and optional per-category) visual identity. Light/dark hex sets, selected
        /// by the app's theme. <see cref="Configuration.ResolveCategoryIcon"/> always returns a
        /// config with these set (typically inherited from the per-type fallback).
        /// </summary>
        string IconColorLight { get; }
        /// <summary>
        /// IconColorDark, IconForegroundLight and IconForegroundDark complete the light and dark
        /// sets, and the theme picks one set.
        /// </summary>
        string IconColorDark { get; }
        string IconForegroundLight { get; }
        string IconForegroundDark { get; }

        /// <summary>
        /// Snapshot only. When true, the snapshot writer omits rows whose primary key is
        /// identical to an earlier emitted row — preventing duplicate-key INSERTs (or mass
        /// UPDATEs) when repeated scenarios reach the same persisted record. Changeset deploys
        /// ignore this flag because they only emit one change row per record.
        /// </summary>
        bool ExcludeDuplicates { get; }

    }
}
