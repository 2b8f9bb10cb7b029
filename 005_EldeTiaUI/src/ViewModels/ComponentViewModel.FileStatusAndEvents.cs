/*
 * Works out whether each component's file is clean, dirty or missing by comparing its copy under
 * DirectoryName with any copy under WorkingDirectory, and writes LastModified, FileStatus and
 * sometimes VersionStatus onto the component's dynamic proxy. GetLocalFileName then reads that
 * FileStatus to choose which of the two copies to open. Version-control events pause or resume the
 * file system watcher around a pull, or start a status refresh for the paths they carry. Branch
 * events trigger a workspace refresh, with any failure logged. Catel property registrations and
 * paired clean/dirty image sources sit alongside as shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Catel.Data;
using Catel.Logging;
using Catel.Threading;
using EldeTia.Core.Utils;
using EldeTia.Data.Model;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.UI.Models;
using EldeTia.UI.ViewModels.Base;
using TaskHelper = Catel.Threading.TaskHelper;

namespace EldeTia.UI.ViewModels
{
    public sealed partial class ComponentViewModel : DocumentViewModel, EldeTia.Core.EventAggregator.IHandle<EldeTia.Foundation.VersionControl.VersionControlEvent>, EldeTia.Core.EventAggregator.IHandle, EldeTia.Core.EventAggregator.IHandle<EldeTia.Foundation.VersionControl.VersionControlBranchEvent>
    {
        /// <summary>
        /// Catel registration for the branch list, typed as IList of IVersionControlBranch and
        /// registered with a null default.
        /// </summary>
        public static readonly Catel.Data.PropertyData GitVersionControlBranchesProperty =
            RegisterProperty("GitVersionControlBranches", typeof(IList<IVersionControlBranch>), null);

        private static readonly ILog Log = LogManager.GetLogger(typeof(ComponentViewModel));
        /// <summary>
        /// Each image comes in a Dirty/Clean pair loaded once from pack URIs in the EldeTia.UI
        /// assembly and shared by every instance of the view model.
        /// </summary>
        private static readonly ImageSource DirtyImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/DirtyComponent.png", UriKind.Absolute));
        private static readonly ImageSource CleanImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/CleanComponent.png", UriKind.Absolute));
        private static readonly ImageSource DirtyUsesLookupsImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/DirtyUsesLookups.png", UriKind.Absolute));
        private static readonly ImageSource CleanUsesLookupsImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/CleanUsesLookups.png", UriKind.Absolute));
        private static readonly ImageSource DirtyUsedByLookupsImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/DirtyUsedByLookups.png", UriKind.Absolute));
        private static readonly ImageSource CleanUsedByLookupsImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/CleanUsedByLookups.png", UriKind.Absolute));
        private static readonly ImageSource DirtyBasketImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/DirtyBasket.png", UriKind.Absolute));
        private static readonly ImageSource CleanBasketImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/CleanBasket.png", UriKind.Absolute));
        private static readonly ImageSource DirtySearchImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/DirtySearch.png", UriKind.Absolute));
        private static readonly ImageSource CleanSearchImageSource =
            new BitmapImage(new Uri("pack://application:,,,/EldeTia.UI;component/Resources/Images/32/CleanSearch.png", UriKind.Absolute));
        public static readonly Catel.Data.PropertyData ApplicationSettingsProperty =
            RegisterProperty("ApplicationSettings", typeof(EldeTia.UI.Models.ApplicationSettings), null);
        public static readonly Catel.Data.PropertyData VersionControlPathProperty =
            RegisterProperty("VersionControlPath", typeof(string), null);
        public static readonly Catel.Data.PropertyData IsGitVersionControlSystemProperty =
            RegisterProperty("IsGitVersionControlSystem", typeof(bool), null);
        public static readonly Catel.Data.PropertyData IsTfsVersionControlSystemProperty =
            RegisterProperty("IsTfsVersionControlSystem", typeof(bool), null);
        /// <summary>
        /// The selected component is held as a DynamicProxy, the same wrapper that
        /// ApplyFileSystemAttributes writes its status members onto. The reference component is a
        /// plain Component.
        /// </summary>
        public static readonly Catel.Data.PropertyData SelectedComponentProperty =
            RegisterProperty("SelectedComponent", typeof(DynamicProxy<Component>), null);
        public static readonly Catel.Data.PropertyData ReferenceComponentProperty =
            RegisterProperty("ReferenceComponent", typeof(Component), null);

        /// <summary>
        /// Sets LastModified and FileStatus, which is Clean, Dirty, NotFound or Unknown. With clean
        /// set to true, an existing working copy is ignored and never deleted. Errors are not
        /// thrown: they are added to the proxy, but only when it has none yet, so the first message
        /// is kept.
        /// </summary>
        private void ApplyFileSystemAttributes(DynamicProxy<Component> component, bool clean = false)
        {
            try
            {
                var fileInfo = new FileInfo(Path.Combine(DirectoryName, component.ProxiedObject.RelativeFileName));
                string fileStatus;
                // When both directories are the same, no separate working copy can exist, so only
                // the file under DirectoryName decides the status.
                if (!DirectoryName.Equals(WorkingDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    var first = new FileInfo(Path.Combine(WorkingDirectory, component.ProxiedObject.RelativeFileName));
                    if (first.Exists)
                    {
                        // The clean flag forces the main file's status and leaves the working copy
                        // on disk, unlike the newer-file branch below.
                        if (clean)
                        {
                            component.SetMember("LastModified",
                                (fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue));
                            fileStatus = "Clean";
                        }
                        else if (fileInfo.LastWriteTime > first.LastWriteTime)
                        {
                            Log.Debug("Deleting file {0}", first.FullName);
                            first.Delete();
                            component.SetMember("LastModified",
                                (fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue));
                            fileStatus = "Clean";
                        }
                        else
                        {
                            // The working copy is as new or newer, so its own UTC time is shown
                            // and the component is marked Dirty.
                            component.SetMember("LastModified", first.LastWriteTimeUtc);
                            fileStatus = "Dirty";
                        }
                    }
                    else
                    {
                        component.SetMember("LastModified",
                            (fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue));
                        fileStatus = fileInfo.Exists
                            ? "Clean"
                            : "NotFound";
                    }
                }
                else
                {
                    component.SetMember("LastModified",
                        (fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue));
                    fileStatus = fileInfo.Exists
                        ? "Clean"
                        : "NotFound";
                }

                // A component flagged as deleted reads NotFound whatever the disk holds.
                if (component.IsDeleted)
                {
                    fileStatus = "NotFound";
                }

                component.SetMember("FileStatus", fileStatus);
                // VersionStatus changes only from NotControlled, so a status already reported by
                // version control is kept even when the file is gone.
                if (fileStatus == "NotFound" && component.ProxiedObject.VersionStatus ==
                    VersionControlFileStatus.NotControlled.ToString())
                {
                    component.SetMember("VersionStatus",
                        VersionControlFileStatus.NotFound.ToString());
                }
            }
            catch (PathTooLongException ex)
            {
                if (!component.HasErrors)
                {
                    component.AddErrorMessage(ex.Message);
                }

                component.SetMember("FileStatus", "NotFound");
            }
            catch (Exception ex2)
            {
                if (!component.HasErrors)
                {
                    component.AddErrorMessage(ex2.Message);
                }

                component.SetMember("FileStatus", "Unknown");
            }
        }

        /// <summary>
        /// Only a Clean status points at the file under DirectoryName. Dirty, NotFound, Unknown or
        /// an unset status all resolve to the working copy, which is the newer file when the
        /// component is Dirty.
        /// </summary>
        private string GetLocalFileName(DynamicProxy<Component> component)
        {
            if ("Clean"
                .Equals(component.GetProperty("FileStatus")))
            {
                return Path.Combine(DirectoryName, component.ProxiedObject.RelativeFileName);
            }

            return Path.Combine(WorkingDirectory, component.ProxiedObject.RelativeFileName);
        }

        /// <summary>
        /// Prefixes the workspace's ComponentPath and switches to forward slashes. For example,
        /// ComponentPath "Components" with RelativeFileName "a\b.xml" gives "Components/a/b.xml".
        /// </summary>
        private string GetRelativePath(DynamicProxy<Component> component)
        {
            var workspaceViewModel = WorkspaceViewModel;
            return Path.Combine(workspaceViewModel.WorkspaceContext.ComponentPath, component.ProxiedObject.RelativeFileName).Replace("\\","/");
        }

        /// <summary>
        /// Gives a path relative to DirectoryName in the same forward-slash form as the overload
        /// above. Path.Combine with one argument returns DirectoryName unchanged.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            return FileUtils.GetRelativePath(fullPath, Path.Combine(DirectoryName)).Replace("\\","/");
        }

        /// <summary>
        /// A null sequence is accepted and does nothing.
        /// </summary>
        private void ClearErrors(IEnumerable<DynamicProxy<Component>> items)
        {
            if (items != null)
            {
                foreach (var dynamicProxy in items)
                {
                    dynamicProxy.ClearErrors();
                }
            }
        }

        /// <summary>
        /// Every branch catches all exceptions and returns, so nothing thrown here leaves the
        /// handler.
        /// </summary>
        public void Handle(EldeTia.Foundation.VersionControl.VersionControlEvent versionControlEvent)
        {
            switch (versionControlEvent.EventType)
            {
                // File events are switched off for the duration of a pull, so files that change
                // during it do not raise watcher events.
                case VersionControlEventType.Pull:
                    try
                    {
                        _fileSystemWatcher.EnableRaisingEvents = false;
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                // Turns the watcher back on after a pull. This only writes the property when it is
                // currently off.
                case VersionControlEventType.UndoPull:
                    try
                    {
                        if (!_fileSystemWatcher.EnableRaisingEvents)
                        {
                            _fileSystemWatcher.EnableRaisingEvents = true;
                        }

                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                default:
                    try
                    {
                        // Other event types refresh version-control status only for the paths they
                        // carry. An empty path list does nothing, and the refresh is started
                        // without waiting for its result.
                        if (versionControlEvent.Paths.Count > 0)
                        {
                            UpdateVersionControlStatusNoWait(versionControlEvent.Paths.ToArray());
                        }
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
            }
        }

        /// <summary>
        /// Any branch event triggers a full workspace refresh inside a try/catch that logs
        /// failures. The task returned by RunAndWaitAsync is not awaited, so that catch is where
        /// refresh errors are handled.
        /// </summary>
        public void Handle(VersionControlBranchEvent message)
        {
            var tasks = new Action[]
                { () =>
                    {
                        try
                        {
                            OnWorkspaceRefreshExecute();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "ComponentViewModel OnWorkspaceRefreshExecute Error");
                        }
                    } };
            TaskHelper.RunAndWaitAsync(tasks);
        }
    }
}
