/*
 * Backs one editor tab for an XML template file held in an AvaloniaEdit TextDocument. Initialize
 * loads the XSD for the current component kind and reads the file. InitializeDocument then links
 * undo-stack changes to CanUndo, CanRedo and IsDirty, picks a data or object component from the
 * text, and checks it for a GttSchema attribute. Save and SaveAs validate the text through the
 * template service, ask before writing when issues exist, write through the service and publish a
 * TemplateSavedEvent. The three GTT commands run only while HasGttSchema and IsOracleConnected are
 * both true; each re-parses the current text and builds a script for the active session, then
 * copies, exports or executes it, with _lastGttError carrying failure text into their dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Xml.Serialization;
using AvaloniaEdit.Document;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Contracts.IO;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.XmlHelper;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Humanizer;
using EldeTia.Database;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Implements IHandle&lt;DatabaseConnectionEvent&gt; so the event aggregator, subscribed in the
/// constructor, can call Handle. Title, TabIconKey, ToolTipText and IsDirty are assigned here but
/// declared in the base class.
/// </summary>
public class TemplateEditorViewModel : TabControlViewModelBase, IHandle<DatabaseConnectionEvent>
{
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IDatabaseService _databaseService;
    private readonly IScriptService _scriptService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Rebuilt from scratch on each LoadXsd call, so it holds at most the one schema that matches
    /// the current component type.
    /// </summary>
    private XmlSchemaSet? _schemas;
    /// <summary>
    /// Decides where Save writes; SaveAs replaces it after a successful pick, so later Save calls
    /// write to the newly chosen file.
    /// </summary>
    private DocumentInfo _documentInfo;
    private readonly TemplateFile _templateFile;
    private readonly IXmlSchemaService _xmlSchemaService;
    private readonly ITemplateService _templateService;
    /// <summary>
    /// Starts as an empty DataTemplate, so the first LoadXsd uses the data component schema.
    /// InitializeDocument swaps it by component kind, and ParseTemplateForGttSchema replaces it
    /// with the deserialized template; it drives validation type, schema choice and script
    /// generation.
    /// </summary>
    private IEldeTiaTemplate _templateComponent = new DataTemplate();
    private bool _canUndo;
    private bool _canRedo;
    private bool _fileExists;
    private string _location = string.Empty;
    private bool _hasGttSchema;
    private bool _isOracleConnected;
    /// <summary>
    /// Set by parse or script-generation failures and cleared at the start of GenerateGttScript;
    /// the GTT commands show it in place of their generic error text when it is set.
    /// </summary>
    private string? _lastGttError;

    public TemplateEditorViewModel(TemplateFile templateFile, IXmlSchemaService xmlSchemaService,
        ITemplateService templateService,
        IEventAggregatorService eventAggregatorService, IDatabaseService databaseService, IScriptService scriptService)
    {
        _templateFile = templateFile;
        _xmlSchemaService = xmlSchemaService;
        _templateService = templateService;
        _eventAggregatorService = eventAggregatorService;
        _databaseService = databaseService;
        _scriptService = scriptService;
        // Built even when the file does not exist yet; FileExists is then false, which keeps
        // SaveCommand disabled until SaveAs has written a file.
        _documentInfo = new DocumentInfo(new FileInfo(templateFile.FilePath));
        FileExists = _documentInfo.FileInfo?.Exists ?? false;
        _eventAggregatorService.Subscribe(this);
        // Reads the current session once here, so a connection opened before this tab was created
        // already enables the GTT commands.
        UpdateOracleConnectionState();

        TabIconKey = "TemplateDocuments";
        // For example "customer_orders.xml" becomes "customer_orders" and is humanized to
        // "Customer orders"; the fallback applies only if no file name can be taken from the path.
        Title = Path.GetFileNameWithoutExtension(_documentInfo.Name)?.Humanize() ?? "Unknown Template";
        Location = templateFile.FilePath;
        ToolTipText = string.Empty;

        // Save needs both undo history and an existing file; a template opened from a path that
        // does not exist stays unsaveable through this command even after edits.
        SaveCommand = ReactiveCommand.CreateFromTask(Save, this.WhenAnyValue(
            x => x.CanUndo, x => x.FileExists, 
            (canUndo, fileExists) => canUndo && fileExists));

        SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAs);

        FormatCommand = ReactiveCommand.Create(() =>
        {
            if (Document != null)
            {
                try
                {
                    // The history is cleared before formatting, so the reformatted text cannot be
                    // undone back to the original. If the formatter throws, the text is unchanged
                    // but the earlier history is already gone.
                    Document.UndoStack.ClearAll();
                    var formatted = XmlFormatter.Execute(Document.Text);
                    Document.Text = formatted;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to format XML");
                }
            }
        });

        CloseCommand = ReactiveCommand.CreateFromTask(async () => { await Close(true); });
        // CanUndo and CanRedo are kept in step with the undo stack by the handler attached in
        // InitializeDocument.
        UndoCommand = ReactiveCommand.Create(() => { Document?.UndoStack.Undo(); },
            this.WhenAnyValue(x => x.CanUndo));

        RedoCommand = ReactiveCommand.Create(() => { Document?.UndoStack.Redo(); },
            this.WhenAnyValue(x => x.CanRedo));

        // These four commands hold no logic of their own; the handler the view registers on each
        // Interaction does the work, and ReactiveUI's Handle throws if no handler is registered.
        CutCommand = ReactiveCommand.CreateFromTask(async () => { await CutInteraction.Handle(Unit.Default); });

        CopyCommand = ReactiveCommand.CreateFromTask(async () => { await CopyInteraction.Handle(Unit.Default); });

        PasteCommand = ReactiveCommand.CreateFromTask(async () => { await PasteInteraction.Handle(Unit.Default); });

        FindCommand = ReactiveCommand.CreateFromTask(async () => { await FindInteraction.Handle(Unit.Default); });

        // Shared by the three GTT commands; for example, with a GttSchema present but a non-Oracle
        // session, hasGtt is true and isOracle false, so all three are disabled.
        var gttCommandsCanExecute = this.WhenAnyValue(
            x => x.HasGttSchema,
            x => x.IsOracleConnected,
            (hasGtt, isOracle) => hasGtt && isOracle);

        CopyGttCommand = ReactiveCommand.CreateFromTask(CopyGttToClipboard, gttCommandsCanExecute);
        ExportGttCommand = ReactiveCommand.CreateFromTask(ExportGttToFile, gttCommandsCanExecute);
        CreateGttCommand = ReactiveCommand.CreateFromTask(CreateGttInDatabase, gttCommandsCanExecute);

    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }
    public ReactiveCommand<Unit, Unit> FormatCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> UndoCommand { get; }

    public ReactiveCommand<Unit, Unit> RedoCommand { get; }

    public ReactiveCommand<Unit, Unit> CutCommand { get; }

    public ReactiveCommand<Unit, Unit> CopyCommand { get; }

    public ReactiveCommand<Unit, Unit> PasteCommand { get; }

    public ReactiveCommand<Unit, Unit> FindCommand { get; }
    
    public ReactiveCommand<Unit, Unit> CopyGttCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportGttCommand { get; }
    public ReactiveCommand<Unit, Unit> CreateGttCommand { get; }

    /// <summary>
    /// Marked required, so it must be set when the object is created; LoadXsd overwrites it with
    /// the parsed schema information on success.
    /// </summary>
    public required List<XsdElementInformation> XsdElementInformationList { get; set; }

    public string Location
    {
        get => _location;
        set
        {
            // Backslashes become forward slashes so ShortenPath can split on one separator, for
            // example "C:\t\a.xml" becomes "C:/t/a.xml"; null is stored as an empty string.
            // ShortLocation is raised by hand because it is computed from this field.
            this.RaiseAndSetIfChanged(ref _location, value?.Replace('\\','/') ?? string.Empty);
            this.RaisePropertyChanged(nameof(ShortLocation));
        }
    }

    public string ShortLocation => ShortenPath(_location, 3);

    /// <summary>
    /// Keeps the last segments parts behind an ellipsis. With segments 3, "C:/a/b/c/file.xml"
    /// splits into five parts, 5 &gt; 4, giving "…/b/c/file.xml"; "a/b/c/d.xml" has four parts and
    /// is returned unchanged.
    /// </summary>
    private static string ShortenPath(string path, int segments)
    {
        var parts = path.Split('/');
        if (parts.Length > segments + 1) // +1 for filename
            return "…/" + string.Join("/", parts[^segments..]);
        return path;
    }

    public bool CanUndo
    {
        get => _canUndo;
        set => this.RaiseAndSetIfChanged(ref _canUndo, value);
    }

    public bool CanRedo
    {
        get => _canRedo;
        set => this.RaiseAndSetIfChanged(ref _canRedo, value);
    }

    public bool FileExists
    {
        get => _fileExists;
        set => this.RaiseAndSetIfChanged(ref _fileExists, value);
    }

    public bool HasGttSchema
    {
        get => _hasGttSchema;
        set => this.RaiseAndSetIfChanged(ref _hasGttSchema, value);
    }

    public bool IsOracleConnected
    {
        get => _isOracleConnected;
        set => this.RaiseAndSetIfChanged(ref _isOracleConnected, value);
    }

    public Interaction<Unit, Unit> CutInteraction { get; } = new();

    public Interaction<Unit, Unit> CopyInteraction { get; } = new();

    public Interaction<Unit, Unit> PasteInteraction { get; } = new();

    public Interaction<Unit, Unit> FindInteraction { get; } = new();
    
    public Interaction<string, Unit> CopyToClipboardInteraction { get; } = new();
    
    private TextDocument _document = new();

    public TextDocument Document
    {
        get => _document;
        set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    /// <summary>
    /// The schema is loaded before the content, so InitializeDocument only reloads it when the text
    /// shows a component kind different from the default DataTemplate. When the file is absent, the
    /// document keeps its empty text.
    /// </summary>
    public override async Task Initialize()
    {
        LoadXsd();

        if (File.Exists(_templateFile.FilePath))
        {
            var content = await File.ReadAllTextAsync(_templateFile.FilePath);
            InitializeDocument(content);
        }
        
        await base.Initialize();
    }

    /// <summary>
    /// Replaces the editor text with content and derives the undo state, the component kind and the
    /// GTT flag from it.
    /// </summary>
    public void InitializeDocument(string content)
    {
        Document.Text = content;
        // Clearing right after loading keeps the loaded text out of the history, so CanUndo, and
        // with it IsDirty, start as false.
        Document.UndoStack.ClearAll();

        // IsDirty follows CanUndo, so undoing every edit, or the ClearAll done after a save, marks
        // the tab clean again.
        Document.UndoStack.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Document.UndoStack.CanUndo))
            {
                CanUndo = Document.UndoStack.CanUndo;
                IsDirty = Document.UndoStack.CanUndo;
            }
            else if (args.PropertyName == nameof(Document.UndoStack.CanRedo))
            {
                CanRedo = Document.UndoStack.CanRedo;
            }
        };

        // Detection is by substring only. Text containing "<ObjectComponent" switches to an
        // ObjectTemplate and loads the object schema; the type checks prevent a reload when the
        // kind is already right.
        if (content.Contains("<DataComponent") && _templateComponent is not DataTemplate)
        {
            _templateComponent = new DataTemplate();
            LoadXsd();
        }

        if (content.Contains("<ObjectComponent") && _templateComponent is not ObjectTemplate)
        {
            _templateComponent = new ObjectTemplate();
            LoadXsd();
        }

        // Runs last; for a data component it may replace _templateComponent with the deserialized
        // template.
        ParseTemplateForGttSchema(content);
    }

    /// <summary>
    /// Parses the template XML to extract GttSchema information.
    /// Uses in-memory parsing without schema validation to handle templates
    /// that may have schema validation issues.
    /// </summary>
    private void ParseTemplateForGttSchema(string content)
    {
        // Any exception, including one from the serializer, is caught here and becomes the
        // raw-text fallback, so this method does not throw to its callers.
        try
        {
            // First, do a quick string check to avoid unnecessary parsing
            if (!content.Contains("<DataComponent"))
            {
                HasGttSchema = false;
                return;
            }

            // Parse the XML directly without schema validation
            // We use XmlSerializer with a StringReader instead of relying on XDocument validation
            using var stringReader = new StringReader(content);
            // Deserializes into DataTemplate. On success the result becomes _templateComponent, so
            // script generation works on the text as currently edited rather than as first loaded.
            var serializer = new XmlSerializer(typeof(DataTemplate));
            
            // Deserialize without schema validation
            var template = serializer.Deserialize(stringReader) as DataTemplate;
            
            if (template != null)
            {
                _templateComponent = template;
                HasGttSchema = !string.IsNullOrWhiteSpace(template.GttSchema);
                _logger.LogDebug("Parsed template for GTT: HasGttSchema={HasGttSchema}, Tables={TableCount}", 
                    HasGttSchema, template.Tables?.Count ?? 0);
            }
            else
            {
                HasGttSchema = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not parse template for GttSchema - template may have validation errors");
            // The error text is recorded only on failure and never cleared here, which is why
            // GenerateGttScript resets it first. The fallback counts GttSchema="APP" as present
            // and GttSchema="" as absent.
            _lastGttError = ex.Message;
            // Try to detect GttSchema from raw XML if deserialization fails
            HasGttSchema = content.Contains("GttSchema=\"") && !content.Contains("GttSchema=\"\"");
        }
    }

    /// <summary>
    /// Errors are logged, not rethrown; on failure XsdElementInformationList keeps its previous
    /// value.
    /// </summary>
    private void LoadXsd()
    {
        try
        {
            _schemas = new XmlSchemaSet();

            // A component type outside these two cases adds no schema, and the empty set is still
            // compiled and analysed.
            switch (_templateComponent.ComponentType)
            {
                case ComponentType.DataComponent:
                    _schemas.Add(_xmlSchemaService.DataComponentSchema);
                    break;
                case ComponentType.ObjectComponent:
                    _schemas.Add(_xmlSchemaService.ObjectComponentSchema);
                    break;
            }

            // Compile must run before XsdParser.AnalyseSchema reads the set.
            _schemas.Compile();

            var xsdParser = new XsdParser();
            XsdElementInformationList = xsdParser.AnalyseSchema(_schemas);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "XSD failed to load ");
        }
    }

    /// <summary>
    /// Shows a confirmation dialog when there are validation issues.
    /// Returns true if the user wants to proceed with saving, false to cancel.
    /// </summary>
    private async Task<bool> ConfirmSaveDespiteIssuesAsync(TemplateValidationResult validationResult)
    {
        // Returns true straight away when the result is valid or lists no issues, so a save
        // without issues never shows a dialog.
        if (validationResult.IsValid || validationResult.Issues.Count == 0)
        {
            return true; // No issues, proceed with save
        }

        var mainWindow = WindowHelper.Instance.MainWindow;
        if (mainWindow == null)
        {
            _logger.LogError("Cannot show validation dialog - no main window available");
            // With no main window the question cannot be asked, so the save goes ahead despite the
            // issues.
            return true; // Allow save even without dialog
        }

        var message = new StringBuilder();
        message.AppendLine("The template has the following validation errors:");
        message.AppendLine();

        // Show up to 10 issues to avoid huge dialogs
        var issuesToShow = validationResult.Issues.Take(10).ToList();
        foreach (var issue in issuesToShow)
        {
            var location = issue.Line.HasValue 
                ? $"Line {issue.Line}, Position {issue.Column ?? 0}: " 
                : string.Empty;
            message.AppendLine($"• {location}[{issue.Severity}] {issue.Message}");
        }

        // With 13 issues, ten are listed and "... and 3 more issue(s)" is added.
        if (validationResult.Issues.Count > 10)
        {
            message.AppendLine();
            message.AppendLine($"... and {validationResult.Issues.Count - 10} more issue(s)");
        }

        message.AppendLine();
        message.AppendLine("Do you want to save anyway?");

        var result = await MessageBoxHelper.GetQuestionMessageBox(
            "Validation Errors", 
            message.ToString())
            .ShowWindowDialogAsync(mainWindow);

        // Any answer other than the exact string "Yes", including closing the dialog, cancels the
        // save.
        if (result != "Yes")
        {
            _logger.LogInformation("Save cancelled due to validation errors");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validation and confirmation run before the file picker, so a cancelled confirmation never
    /// opens the picker. Exceptions are logged and shown in an error box, not rethrown.
    /// </summary>
    public async Task SaveAs()
    {
        try
        {
            // Validate template XML before saving with type-specific XSD
            var validationResult = await _templateService.ValidateTemplateXmlAsync(
                Document.Text, 
                _templateComponent.ComponentType);
            
            // If there are validation errors, ask user if they want to save anyway
            if (!await ConfirmSaveDespiteIssuesAsync(validationResult))
            {
                return; // User cancelled
            }

            // Checked only after validation, so without a window the save is dropped after
            // validation has run.
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow == null)
            {
                _logger.LogError("Cannot show save dialog - no main window available");
                return;
            }

            var storageProvider = mainWindow.StorageProvider;
            // The suggested folder is the current file's directory, else the first configured
            // template location, else an empty path.
            var saveOptions = new FilePickerSaveOptions
            {
                Title = "Save Template As",
                FileTypeChoices =
                [
                    new FilePickerFileType("XML Files")
                    {
                        Patterns = ["*.xml"]
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = ["*.*"]
                    }
                ],
                SuggestedFileName = Path.GetFileName(_documentInfo.Name),
                SuggestedStartLocation = await storageProvider.TryGetFolderFromPathAsync(
                    Path.GetDirectoryName(_documentInfo.Location) ?? _templateService.TemplateLocations.FirstOrDefault()?.FullName ?? string.Empty)
            };

            var file = await storageProvider.SaveFilePickerAsync(saveOptions);
            // A cancelled picker returns null and leaves the document, path and title unchanged.
            if (file != null)
            {
                var newFilePath = file.Path.LocalPath;
                _documentInfo = new DocumentInfo(new FileInfo(newFilePath));

                await _templateService.SaveTemplateAsync(newFilePath, Document.Text);
                // Clearing the history sets CanUndo to false through the undo handler, which
                // clears IsDirty and disables SaveCommand until the next edit.
                Document?.UndoStack.ClearAll();

                FileExists = _documentInfo.FileInfo?.Exists ?? false;
                Title = Path.GetFileNameWithoutExtension(_documentInfo.Name);
                Location = newFilePath;

                // The event carries validationResult.IsValid, so a save the user confirmed despite
                // issues is reported as not valid.
                _logger.LogInformation("File saved successfully as {FilePath}", newFilePath);
                
                // Fire event with validation status
                _eventAggregatorService.PublishOnBackgroundThread(
                    new TemplateSavedEvent(newFilePath, validationResult.IsValid));
            }
        }
        catch (Exception e)
        {
            // Covers validation, picker and write failures alike; the message box appears only
            // when a main window exists.
            _logger.LogError(e, "Failed to save template file as new file");
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow != null)
            {
                await MessageBoxHelper.GetErrorMessageBox("Save Error", $"Failed to save template: {e.Message}")
                    .ShowWindowDialogAsync(mainWindow);
            }
        }
    }

    /// <summary>
    /// Writes to the path held in _documentInfo, which is the opened file or the last SaveAs
    /// target.
    /// </summary>
    public async Task Save()
    {
        try
        {
            // Validate template XML before saving with type-specific XSD
            var validationResult = await _templateService.ValidateTemplateXmlAsync(
                Document.Text, 
                _templateComponent.ComponentType);
            
            // If there are validation errors, ask user if they want to save anyway
            if (!await ConfirmSaveDespiteIssuesAsync(validationResult))
            {
                return; // User cancelled
            }
            
            await _templateService.SaveTemplateAsync(_documentInfo.Location, Document.Text);
            // As in SaveAs, this clears the history so the tab reads as clean and SaveCommand
            // disables.
            Document?.UndoStack.ClearAll();
            _logger.LogInformation("File saved successfully: {FilePath}", _documentInfo.Location);
            
            // Fire event with validation status
            _eventAggregatorService.PublishOnBackgroundThread(
                new TemplateSavedEvent(_documentInfo.Location, validationResult.IsValid));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to save template file");
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow != null)
            {
                await MessageBoxHelper.GetErrorMessageBox("Save Error", $"Failed to save template: {e.Message}")
                    .ShowWindowDialogAsync(mainWindow);
            }
        }
    }

    /// <summary>
    /// Any connection event refreshes the flag, which in turn re-evaluates the can-execute state of
    /// the GTT commands.
    /// </summary>
    public void Handle(DatabaseConnectionEvent message)
    {
        UpdateOracleConnectionState();
    }

    private void UpdateOracleConnectionState()
    {
        // No session gives null, which compares unequal to Oracle and sets the flag to false.
        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        IsOracleConnected = session?.DatabaseVendor == DatabaseVendor.Oracle;
    }

    /// <summary>
    /// Updates the HasGttSchema state based on the template component.
    /// </summary>
    private void UpdateGttSchemaState()
    {
        // A DataTemplate with a non-blank GttSchema gives true; an ObjectTemplate or a blank value
        // gives false.
        if (_templateComponent is DataTemplate dataTemplate)
        {
            HasGttSchema = !string.IsNullOrWhiteSpace(dataTemplate.GttSchema);
        }
        else
        {
            HasGttSchema = false;
        }
    }

    /// <summary>
    /// Generates the Global Temporary Table DDL script for the current template.
    /// </summary>
    private string? GenerateGttScript()
    {
        try
        {
            // Reset first so the check after parsing sees only an error from this run.
            _lastGttError = null;

            // Re-validate the current template content to ensure GttSchema is parsed correctly
            if (Document?.Text != null)
            {
                // Re-parsing picks up edits made since loading; a parse failure here returns null
                // even if the raw-text fallback set HasGttSchema to true.
                ParseTemplateForGttSchema(Document.Text);
                if (_lastGttError != null)
                {
                    return null;
                }
            }

            // Repeats the command guard, since the re-parse may have changed HasGttSchema.
            if (!HasGttSchema || !IsOracleConnected)
            {
                return null;
            }

            var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            if (session == null)
            {
                _logger.LogWarning("No active database session");
                return null;
            }

            // Built from the current session and the freshly parsed template; an ObjectTemplate
            // reaches here only if HasGttSchema was set by the raw-text fallback.
            var script = _scriptService.CreateUncachedScript(session, _templateComponent);
            if (script == null)
            {
                _logger.LogWarning("Could not create script for template");
                return null;
            }

            // The script writes into the StringSqlWriter, and its ToString result is returned as
            // the whole DDL text.
            var writer = new StringSqlWriter();
            script.GetGlobalTempTableScript(writer);
            return writer.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate GTT script");
            _lastGttError = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Copies the Global Temporary Table script to the clipboard.
    /// </summary>
    private async Task CopyGttToClipboard()
    {
        try
        {
            // A null or blank script shows _lastGttError when set, otherwise a generic hint about
            // tables and the GttSchema attribute.
            var gttScript = GenerateGttScript();
            if (string.IsNullOrWhiteSpace(gttScript))
            {
                var mainWindow = WindowHelper.Instance.MainWindow;
                if (mainWindow != null)
                {
                    await MessageBoxHelper.GetErrorMessageBox(
                        "Copy Global Temporary Table DDL",
                        _lastGttError ?? "No Global Temporary Table script could be generated. Ensure the template has tables defined and the GttSchema attribute is set.")
                        .ShowWindowDialogAsync(mainWindow);
                }
                return;
            }

            // The clipboard write is left to the view's handler for CopyToClipboardInteraction;
            // the confirmation box follows only after that handler completes.
            await CopyToClipboardInteraction.Handle(gttScript);
            _logger.LogInformation("Global Temporary Table script copied to clipboard");
            var infoWindow = WindowHelper.Instance.MainWindow;
            if (infoWindow != null)
            {
                await MessageBoxHelper.GetInfoMessageBox(
                    "Copy Global Temporary Table DDL",
                    "Global Temporary Table DDL script has been copied to clipboard.")
                    .ShowWindowDialogAsync(infoWindow);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy Global Temporary Table script to clipboard");
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow != null)
            {
                await MessageBoxHelper.GetErrorMessageBox(
                    "Copy Global Temporary Table Error",
                    $"Failed to copy Global Temporary Table script: {ex.Message}")
                    .ShowWindowDialogAsync(mainWindow);
            }
        }
    }

    /// <summary>
    /// Exports the Global Temporary Table script to a file.
    /// </summary>
    private async Task ExportGttToFile()
    {
        try
        {
            // The script is generated before the picker opens, so a generation failure shows an
            // error without asking for a file.
            var gttScript = GenerateGttScript();
            if (string.IsNullOrWhiteSpace(gttScript))
            {
                var mainWindow = WindowHelper.Instance.MainWindow;
                if (mainWindow != null)
                {
                    await MessageBoxHelper.GetErrorMessageBox(
                        "Export Global Temporary Table DDL",
                        _lastGttError ?? "No Global Temporary Table script could be generated. Ensure the template has tables defined and the GttSchema attribute is set.")
                        .ShowWindowDialogAsync(mainWindow);
                }
                return;
            }

            var saveDialogOwner = WindowHelper.Instance.MainWindow;
            if (saveDialogOwner == null)
            {
                _logger.LogError("Cannot show save dialog - no main window available");
                return;
            }

            var storageProvider = saveDialogOwner.StorageProvider;
            // The suggested name comes from the template name, for example "Orders.xml" becomes
            // "Orders_GTT.sql".
            var saveOptions = new FilePickerSaveOptions
            {
                Title = "Export Global Temporary Table Script",
                FileTypeChoices =
                [
                    new FilePickerFileType("SQL Files")
                    {
                        Patterns = ["*.sql"]
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = ["*.*"]
                    }
                ],
                SuggestedFileName = Path.GetFileNameWithoutExtension(_documentInfo.Name) + "_GTT.sql"
            };

            var file = await storageProvider.SaveFilePickerAsync(saveOptions);
            if (file != null)
            {
                // Written straight to the chosen path, not through the template service.
                await File.WriteAllTextAsync(file.Path.LocalPath, gttScript);
                _logger.LogInformation("Global Temporary Table script exported to {FilePath}", file.Path.LocalPath);
                
                var exportedMessageOwner = WindowHelper.Instance.MainWindow;
                if (exportedMessageOwner != null)
                {
                    await MessageBoxHelper.GetInfoMessageBox(
                        "Export Global Temporary Table DDL",
                        $"Global Temporary Table DDL script has been exported to:\n{file.Path.LocalPath}")
                        .ShowWindowDialogAsync(exportedMessageOwner);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export Global Temporary Table script");
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow != null)
            {
                await MessageBoxHelper.GetErrorMessageBox(
                    "Export Global Temporary Table Error",
                    $"Failed to export Global Temporary Table script: {ex.Message}")
                    .ShowWindowDialogAsync(mainWindow);
            }
        }
    }

    /// <summary>
    /// Creates the Global Temporary Tables in the connected Oracle database.
    /// </summary>
    private async Task CreateGttInDatabase()
    {
        try
        {
            // Generation runs first; a missing script or a recorded error stops the command before
            // any question is asked.
            var gttScript = GenerateGttScript();
            if (string.IsNullOrWhiteSpace(gttScript))
            {
                var mainWindow = WindowHelper.Instance.MainWindow;
                if (mainWindow != null)
                {
                    await MessageBoxHelper.GetErrorMessageBox(
                        "Create Global Temporary Tables",
                        _lastGttError ?? "No Global Temporary Table script could be generated. Ensure the template has tables defined and the GttSchema attribute is set.")
                        .ShowWindowDialogAsync(mainWindow);
                }
                return;
            }

            // Anything other than "Yes" aborts; with no main window the question is skipped and
            // execution goes ahead.
            var confirmationOwner = WindowHelper.Instance.MainWindow;
            if (confirmationOwner != null)
            {
                var result = await MessageBoxHelper.GetQuestionMessageBox(
                    "Create Global Temporary Tables",
                    "This will create the Global Temporary Tables in the connected Oracle database. Do you want to continue?")
                    .ShowWindowDialogAsync(confirmationOwner);

                if (result != "Yes")
                {
                    return;
                }
            }

            // Execute the DDL statements
            var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            // Read again here, because the session may have closed between generation and
            // confirmation.
            if (session == null)
            {
                _logger.LogWarning("No active database session");
                return;
            }

            // Task.Run keeps the blocking ExecuteNonQuery calls off the UI thread. The script is
            // split on "/" terminators, with or without surrounding line breaks, for example
            // "A\n/\nB\n/" gives "A" and "B", and empty pieces are dropped.
            await Task.Run(() =>
            {
                // Split by Oracle batch terminator and execute each statement
                var statements = gttScript
                    .Split(new[] { "\n/\n", "\r\n/\r\n", "\n/", "/\n", "/" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var statement in statements)
                {
                    var trimmedStatement = statement.Trim();
                    // Blank pieces and pieces starting with "--" are skipped. The first statement
                    // that throws ends the loop and reaches the catch below.
                    if (!string.IsNullOrWhiteSpace(trimmedStatement) && !trimmedStatement.StartsWith("--"))
                    {
                        session.ExecuteNonQuery(trimmedStatement);
                    }
                }
            });

            _logger.LogInformation("Global Temporary Tables created successfully");
            var infoWindow = WindowHelper.Instance.MainWindow;
            if (infoWindow != null)
            {
                await MessageBoxHelper.GetInfoMessageBox(
                    "Create Global Temporary Tables",
                    "Global Temporary Tables created successfully in the database.")
                    .ShowWindowDialogAsync(infoWindow);
            }
        }
        catch (Exception ex)
        {
            // The error box shows the exception message from whichever step failed, including a
            // failing statement.
            _logger.LogError(ex, "Failed to create Global Temporary Tables");
            var mainWindow = WindowHelper.Instance.MainWindow;
            if (mainWindow != null)
            {
                await MessageBoxHelper.GetErrorMessageBox(
                    "Create Global Temporary Tables Error",
                    $"Failed to create Global Temporary Tables: {ex.Message}")
                    .ShowWindowDialogAsync(mainWindow);
            }
        }
    }
}
