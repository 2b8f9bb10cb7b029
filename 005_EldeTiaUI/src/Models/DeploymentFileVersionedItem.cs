/*
 * Holds one deployment file as a version-control item, keeping its local and version-control paths
 * exactly as given. Unlike the component item, it does no slash normalisation, and VersionStatus
 * is a plain stored value.
 */
using Catel;
using EldeTia.Foundation.VersionControl.Interfaces;

namespace EldeTia.UI.Models
{
    public class DeploymentFileVersionedItem : IVersionedItem
    {
        public string VersionStatus { get; set; }
        public string LocalFilePath { get; }

        public bool IsSelected { get; set; }
        public string VersionControlPath { get; set; }

        /// <summary>
        /// Both paths must be non-null and must contain non-whitespace characters; otherwise
        /// Catel's Argument check throws.
        /// </summary>
        public DeploymentFileVersionedItem(string localFilePath, string versionControlPath)
        {
            Argument.IsNotNullOrWhitespace(nameof(localFilePath), localFilePath);
            Argument.IsNotNullOrWhitespace(nameof(versionControlPath), versionControlPath);
            LocalFilePath = localFilePath;
            VersionControlPath = versionControlPath;
        }
    }
}
