/*
 * Shows a diff as a document tab with diff syntax highlighting and lets the user save its text to
 * a .diff file. The constructor builds the AvalonEdit TextDocument from the diff content, takes
 * the title from the file name and registers a Save As command. SaveAsAsync asks the save file
 * service for a destination, then SaveTextDocumentAsync writes the text on the UI dispatcher
 * thread and creates the target folder if needed. HasDirtyModel is always false, so the diff never
 * counts as unsaved.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// VersionControlDiffViewModel view model.
    /// </summary>
    public sealed class VersionControlDiffViewModel : DocumentViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlDiffViewModel));

        /// <summary>
        /// Loaded once from the application's pack resources and shared by every instance as the
        /// tab icon.
        /// </summary>
        private static readonly ImageSource ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/32/VcsDiff.png"));

        /// <summary>
        /// Register the TextDocument property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TextDocumentProperty = RegisterProperty(nameof(TextDocument), typeof(TextDocument));

        /// <summary>
        /// Register the HighlightingDefinition property so it is known in the class.
        /// </summary>
        public static readonly PropertyData HighlightingDefinitionProperty = RegisterProperty(nameof(HighlightingDefinition), typeof(IHighlightingDefinition));

        private readonly ISaveFileService _saveFileService;
        private readonly INotificationService _notificationService;

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlDiffViewModel"/> class.
        /// </summary>
        public VersionControlDiffViewModel(DiffDocument diffDocument, ICommandManager commandManager, IMessageService messageService, ICacheService cacheService, ISaveFileService saveFileService, INotificationService notificationService) : base(commandManager, messageService)
        {
            Argument.IsNotNull(() => diffDocument);
            Argument.IsNotNull(() => saveFileService);
            Argument.IsNotNull(() => notificationService);

            _saveFileService = saveFileService;
            _notificationService = notificationService;

            TaskCommand saveTaskCommand = new(SaveAsAsync);
            // Stored under the key "Save.SaveAs" in the CommandDictionary inherited from
            // DocumentViewModel.
            CommandDictionary.Add("Save.SaveAs", saveTaskCommand);

            // The diff highlighting definition comes from the cache service.
            HighlightingDefinition = cacheService.GetDiffHighlightingDefinition();
            IconSource = ImageSource;
            // Only the last path segment is kept, so a Name of "C:\tmp\changes.diff" gives the
            // title "changes.diff".
            Title = new FileInfo(diffDocument.Name).Name;
            TextDocument = new TextDocument(diffDocument.Content);
        }

        public TextDocument TextDocument
        {
            get => GetValue<TextDocument>(TextDocumentProperty);
            private set => SetValue(TextDocumentProperty, value);
        }

        /// <summary>
        /// The content is never edited, so closing the tab never prompts to save.
        /// </summary>
        public override bool HasDirtyModel => false;

        public IHighlightingDefinition HighlightingDefinition
        {
            get => GetValue<IHighlightingDefinition>(HighlightingDefinitionProperty);
            private set => SetValue(HighlightingDefinitionProperty, value);
        }

        protected override async Task InitializeAsync()
        {

            // After base initialization, the Save.SaveAll command re-queries its CanExecute so its
            // enabled state takes this document into account; the call is skipped if that command
            // is not a Command.
            await base.InitializeAsync();

            (CommandManager.GetCommand("Save.SaveAll") as Command)?.RaiseCanExecuteChanged();
        }

        private async Task<bool> SaveAsAsync()
        {
            var determineFileContext = new DetermineSaveFileContext();
            // Only *.diff files are offered in the save dialog.
            determineFileContext.Filter = "Diff File|*.diff";

            var diffFileResult = await _saveFileService.DetermineFileAsync(determineFileContext);
            // Result is false when the user cancels the dialog, and the method then returns false.
            if (diffFileResult.Result)
            {
                var destinationFileInfo = new FileInfo(diffFileResult.FileName);
                // Stays true unless the save throws out to the catch below.
                var result = true;
                try
                {
                    // Awaiting the save lets any exception reach the catch below unwrapped.
                    await SaveTextDocumentAsync(destinationFileInfo.FullName);
                }
                catch (Exception ex)
                {
                    await MessageService.ShowErrorAsync(ex);

                    result = false;
                }

                return result;
            }

            return false;

        }

        private async Task SaveTextDocumentAsync(string filePath)
        {
            // CheckAccess is true on the UI thread; TextDocument is bound to that dispatcher, so
            // other threads must marshal the write through it.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                try
                {
                    var fileInfo = new FileInfo(filePath);

                    // StreamWriter cannot create missing folders, so the parent directory is
                    // created first.
                    if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
                        Directory.CreateDirectory(fileInfo.Directory.FullName);

                    using TextWriter tw = new StreamWriter(filePath);
                    // The whole document text is written, and the using declaration disposes the
                    // writer, which flushes it to disk.
                    TextDocument.WriteTextTo(tw);
                }
                catch (Exception ex)
                {
                    // The error is logged and shown as a notification but not rethrown, so
                    // SaveAsAsync still returns true in this case.
                    Log.Error(ex, $"Failed to save file: {Location}");
                    await _notificationService.ShowErrorNotification($"Failed to save file: {Location}");
                }
            }
            else
            {
                // The same write is queued on the UI dispatcher at Background priority, and
                // awaiting the DispatcherOperation waits for the queued delegate to start.
                await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(async () =>
                    {
                        try
                        {
                            var fileInfo = new FileInfo(filePath);

                            if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
                                Directory.CreateDirectory(fileInfo.Directory.FullName);

                            using TextWriter tw = new StreamWriter(filePath);
                            TextDocument.WriteTextTo(tw);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, $"Failed to save file: {Location}");
                            await _notificationService.ShowErrorNotification($"Failed to save file: {Location}");
                        }
                    }));
            }
        }
    }
}
