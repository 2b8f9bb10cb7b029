/*
 * Adapts a Component, reached through a Catel DynamicProxy, to the version-control item interface.
 * VersionStatus is not stored here: it is read and written by name on the proxied component. Both
 * constructors normalise their paths so that only forward slashes remain.
 */
using Catel;
using EldeTia.Data.Model;
using EldeTia.Foundation.VersionControl.Interfaces;

namespace EldeTia.UI.Models
{
    public class ComponentVersionedItem : IVersionedItem
    {
        private readonly DynamicProxy<Component> _component;
        public string VersionStatus
        {
            // Goes through the proxy under the name "VersionStatus", so a get or set here acts on
            // the component's own state.
            get => _component.GetProperty<string>("VersionStatus");
            set => _component.SetProperty("VersionStatus", value);
        }
        public string LocalFilePath { get; }

        public bool IsSelected { get; set; }
        public string VersionControlPath { get; set; }

        /// <summary>
        /// Takes a ready-made local path and leaves VersionControlPath null. Both arguments must be
        /// non-null, or Argument.IsNotNull throws.
        /// </summary>
        public ComponentVersionedItem(DynamicProxy<Component> component, string localFilePath)
        {
            Argument.IsNotNull(nameof(component), component);
            Argument.IsNotNull(nameof(localFilePath), localFilePath);
            _component = component;

            LocalFilePath = localFilePath;
            // Turns backslashes into forward slashes, then collapses doubled slashes in one pass.
            // For example "C:\repo\\db\a.sql" becomes "C:/repo//db/a.sql" and then
            // "C:/repo/db/a.sql".
            LocalFilePath = LocalFilePath.Replace("\\", "/").Replace("//", "/");
        }

        public ComponentVersionedItem(DynamicProxy<Component> component, string localBaseDirectory, string versionBaseDirectory)
        {
            Argument.IsNotNull(nameof(component), component);
            Argument.IsNotNull(nameof(localBaseDirectory), localBaseDirectory);
            Argument.IsNotNull(nameof(versionBaseDirectory), versionBaseDirectory);
            _component = component;

            // Joins the base directory to the component's relative file name with "/". If the base
            // already ends in a separator, the doubled slash is collapsed on the next line.
            LocalFilePath = $"{localBaseDirectory}/{_component.ProxiedObject.RelativeFileName}";
            LocalFilePath = LocalFilePath.Replace("\\", "/").Replace("//", "/");

            VersionControlPath = $"{versionBaseDirectory}/{_component.ProxiedObject.RelativeFileName}";
            VersionControlPath = VersionControlPath.Replace("\\", "/").Replace("//", "/");
        }
    }
}
