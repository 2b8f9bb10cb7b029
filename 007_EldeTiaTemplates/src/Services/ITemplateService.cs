using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace EldeTia.Templates.Services
{
    /// <summary>
    /// One shared template catalog per process. Initialize and Refresh clear it and rebuild it, and
    /// the reload members keep single templates current between rebuilds. On shutdown, call
    /// SuppressFileWatching before WaitForPendingReloadsAsync; in the reverse order an edit can be
    /// queued again after the wait returns. Suppression lasts for the rest of the session, and
    /// ResumeFileWatching is meant only for a template directory move. Before a workspace switch,
    /// wait for pending reloads so a template saved for one workspace does not appear in the next
    /// one's list.
    /// </summary>
    public interface ITemplateService : ITemplateCatalog
    {
        /// <summary>
        /// Primary entry point. Walks the resolved template locations:
        /// <list type="number">
        ///   <item>Shared product folders (e.g. <c>Settings.UserDefs.TemplateLocations</c>) — flagged <see cref="IEldeTiaTemplate.IsPersonal"/> = false.</item>
        ///   <item>Per-user personal templates folders (under the user's PersonalData path) — flagged <see cref="IEldeTiaTemplate.IsPersonal"/> = true.</item>
        /// </list>
        /// Resolves any embedded presentation library references
        /// (<c>&lt;icon&gt;/&lt;library&gt;/&lt;key&gt;</c>) to a hex set using the role
        /// library first, then the category library; resolved values are written back onto
        /// each icon so icons are always self-contained afterwards. Failed references are
        /// tolerated — the unresolved reference is left in place and the template still loads.
        /// Existing indexes are cleared before repopulating; safe to call on the running
        /// service when workspace state changes.
        /// </summary>
        void Initialize(IWorkspace workspace, IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null);

        /// <summary>
        /// Manual refresh for standalone applications that no longer listen to workspace events.
        /// Rebuilds the template indexes from the resolved product and personal template folders.
        /// Returns false when no template locations are available or any template could not be loaded;
        /// that behaviour is unchanged from <see cref="Initialize"/>.
        /// </summary>
        bool Refresh(IWorkspace workspace, IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null);

        /// <summary>
        /// Categories of the loaded DataComponent templates. Initialize and Refresh rebuild them
        /// when they clear the indexes, so do not hold on to an earlier enumeration.
        /// </summary>
        IEnumerable<string> DataComponentCategories { get; }
        /// <summary>
        /// Categories of the loaded ObjectComponent templates. They are rebuilt along with
        /// DataComponentCategories whenever the indexes are cleared and filled again.
        /// </summary>
        IEnumerable<string> ObjectComponentCategories { get; }

        /// <summary>
        /// Resolved search-paths the service was last <see cref="Initialize"/>d with — the
        /// build-time shared folder plus any personal roots. Exposed so questions
        /// that need to span every on-disk template (e.g. "is this table templated
        /// anywhere in scope?") can enumerate those files rather than assuming a single one.
        /// </summary>
        IEnumerable<DirectoryInfo> TemplateLocations { get; }

        /// <summary>
        /// Reload a single template definition by path, refresh indexes, and notify subscribers.
        /// No-op if the path is unknown to this service.
        /// </summary>
        void ReloadTemplate(string templateFilePath);

        /// <summary>
        /// Reload a template only if its file content has changed since last load. Returns
        /// silently for unchanged files and unknown paths. Used by the explorer's editor when
        /// Save completes — silent on failure, never throws.
        /// </summary>
        void ReloadTemplateIfChanged(string templateFilePath);

        /// <summary>
        /// Raised after <see cref="ReloadTemplate"/> finishes. The argument is the full file
        /// path of the template that was reloaded.
        /// </summary>
        event Action<string>? TemplateReloaded;

        /// <summary>True if any template has a debounced reload pending. Bound by the
        /// MainWindow close-intercept so workspaces don't switch with in-flight reloads.</summary>
        bool HasPendingReloads { get; }

        /// <summary>
        /// Awaits any debounced reloads. Returns true when the queue drains within
        /// <paramref name="timeout"/>; false otherwise. Used by the workspace-switch
        /// pre-flight so a freshly-saved template doesn't bleed into the next workspace's
        /// template list (the singleton holds a single shared catalog).
        /// </summary>
        Task<bool> WaitForPendingReloadsAsync(TimeSpan timeout);

        /// <summary>
        /// Quiesces the file watcher and cancels any pending debounced reloads. Called by
        /// MainWindow.Close before <see cref="WaitForPendingReloadsAsync"/> so a content edit
        /// committed seconds before close can't slip past the wait by being re-queued after
        /// the drain returns. After clearing, the dispatcher does a final filesystem sweep —
        /// queuing any drift for the next-launch dirty marker rather than auto-reloading.
        /// This <b>permanently</b> quiesces the watcher for the session; intended only for
        /// shutdown.
        /// </summary>
        void SuppressFileWatching();

        /// <summary>
        /// Re-enables live file-watching and scheduling after an in-session template directory
        /// move, after consumers switch to <see cref="TemplateLocations"/>. No-op outside
        /// developer mode, when no setting locations are configured, while environment
        /// registration owns watching, or while already watching.
        /// </summary>
        void ResumeFileWatching();

        /// <summary>The presentation-layer config that owns this category's <c>IconConfigs</c>, or null if none. Project- or Explorer-level — same value the UI reads.</summary>
        CategoryIconConfig? GetCategoryIconConfig(string category);

        /// <summary>DataComponent XSD text loaded from SchemaResolver. Null if the schema couldn't be loaded — caller should fall back to the in-template build-progress event.</summary>
        string? GetDataComponentXsd();

        /// <summary>ObjectComponent XSD text loaded from SchemaResolver. Null if the schema couldn't be loaded.</summary>
        string? GetObjectComponentXsd();

        /// <summary>
        /// Returns a scaffolded skeleton for a new template of the given type, with empty project
        /// attributes and one example filter, transposition, and table required. Used by the
        /// Explorer's New Template feature to give the author a working starting point.
        /// </summary>
        string GetDataComponentScaffoldXml();

        /// <summary>Scaffolded skeleton for a new ObjectComponent template — see <see cref="GetDataComponentScaffoldXml"/>.</summary>
        string GetObjectComponentScaffoldXml();

        /// <summary>Validates template XML against the appropriate XSD plus DS-rule checks.
        /// Schema failures and DS-rule failures are merged into a single property pane sorted by line number.
        /// Local validation (XSD + DS rules); always populated.</summary>
        Task<TemplateValidationResult> ValidateTemplateXmlAsync(string xmlContent, ComponentType? type = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes the XML content to the given path. Validation is a separate call,
        /// ValidateTemplateXmlAsync, so check the content first when it must not be written
        /// invalid. The editor follows a save with ReloadTemplateIfChanged so the catalog picks up
        /// the new content.
        /// </summary>
        Task SaveTemplateAsync(string filePath, string xmlContent, CancellationToken cancellationToken = default);
    }
}
