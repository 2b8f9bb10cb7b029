using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Schema;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using Catel.Windows.Threading;
using EldeTia.Core;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Foundation.XmlHelper;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Utils;
using Application = System.Windows.Application;
using ComponentType = EldeTia.Database.Template.ComponentType;

namespace EldeTia.UI.ViewModels;

public sealed class TemplateEditorViewModel : DocumentViewModel
{
    private static readonly Catel.Logging.ILog Log              = LogManager.GetLogger(typeof(TemplateEditorViewModel));
    private static readonly ImageSource        DirtyImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/16/TemplateDirty.png"));
    private static readonly ImageSource        CleanImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/16/TemplateClean.png"));

    /// <summary>
    ///     Register the TextDocument property so it is known in the class.
    /// </summary>
    public static readonly PropertyData TextDocumentProperty = RegisterProperty(nameof(TextDocument), typeof(TextDocument), null, null, true, true);

    /// <summary>
    ///     Register the HighlightingDefinition property so it is known in the class.
    /// </summary>
    public static readonly PropertyData HighlightingDefinitionProperty = RegisterProperty(nameof(HighlightingDefinition), typeof(IHighlightingDefinition), null, null, true, true);

    /// <summary>
    ///     Register the InitialContent property so it is known in the class.
    /// </summary>
    [GeneratedCode("Catel.Fody", "4.7.0.0")]
    public static readonly PropertyData InitialContentProperty = RegisterProperty(nameof(InitialContent), typeof(string), null, null, true, true);

    /// <summary>
    ///     Register the XsdElementInformationList property so it is known in the class.
    /// </summary>
    [GeneratedCode("Catel.Fody", "4.7.0.0")]
    public static readonly PropertyData XsdElementInformationListProperty = RegisterProperty(nameof(XsdElementInformationList), typeof(List<XsdElementInformation>), null, null, true, true);

    #region Variables

    private readonly IXmlSchemaService            _xmlSchemaService;
    private readonly ISaveFileService             _saveFileService;
    private readonly IComponentService            _componentService;
    private readonly IWorkspaceService            _workspaceService;
    private          ITemplateComponent           _templateComponent;
    private readonly Catel.MVVM.TaskCommand _saveCommand;
    private readonly Catel.MVVM.TaskCommand _saveAsCommand;

    #endregion Variables

    public TemplateEditorViewModel(
        ITemplateComponent    templateComponent,
        ICommandManager       commandManager,
        IMessageService       messageService,
        ICacheService         cacheService,
        IXmlSchemaService     xmlSchemaService,
        ISaveFileService      saveFileService,
        IComponentService     componentService,
        IWorkspaceService     workspaceService)
        : base(commandManager, messageService)
    {
        Argument.IsNotNull(nameof(templateComponent), templateComponent);
        Argument.IsNotNull(nameof(cacheService), cacheService);
        Argument.IsNotNull(nameof(xmlSchemaService), xmlSchemaService);
        Argument.IsNotNull(nameof(componentService), componentService);
        Argument.IsNotNull(nameof(workspaceService), workspaceService);
        Argument.IsNotNull(nameof(saveFileService), saveFileService);
        
        _xmlSchemaService = xmlSchemaService;
        _templateComponent = templateComponent;
        _saveFileService = saveFileService;
        _componentService = componentService;
        _workspaceService = workspaceService;
        


        //
        // These commands are dynamically discovered by the framework and put on the corresponding
        // ribbon menu.
        //
        _saveCommand = new TaskCommand(SaveAsync, () => CanSave);
        CommandDictionary.Add("Save.Save", _saveCommand);
        _saveAsCommand = new TaskCommand(SaveAsAsync);
        CommandDictionary.Add("Save.SaveAs", _saveAsCommand);
        var formatDocumentCommand = new Command(FormatDocumentAsync);
        CommandDictionary.Add("Edit.FormatDocument", formatDocumentCommand);


        HighlightingDefinition = cacheService.GetXmlHighlightingDefinition();
        DocumentInfo = new DocumentInfo(new FileInfo(templateComponent.FullFileName));
        Title = DocumentInfo.Name;
    }

    #region Properties

    public string InitialContent
    {
        get => GetValue<string>(InitialContentProperty);
        set => SetValue(InitialContentProperty, value);
    }
    
    public List<XsdElementInformation> XsdElementInformationList
    {
        get => GetValue<List<XsdElementInformation>>(XsdElementInformationListProperty);
        set => SetValue(XsdElementInformationListProperty, value);
    }

    public TextDocument TextDocument
    {
        get => GetValue<TextDocument>(TextDocumentProperty);
        private set => SetValue(TextDocumentProperty, value);
    }

    public bool CanSave => HasDirtyModel && DocumentInfo.IsFile && DocumentInfo.FileInfo.Exists;

    public override bool HasDirtyModel => TextDocument is { UndoStack: { CanUndo: true } };

    public IHighlightingDefinition HighlightingDefinition
    {
        get => GetValue<IHighlightingDefinition>(HighlightingDefinitionProperty);
        private set => SetValue(HighlightingDefinitionProperty, value);
    }

    #endregion

    #region Actions

    protected override async Task InitializeAsync()
    {
        await TaskHelper.RunAndWaitAsync(OpenFileInContext, LoadXsd);
    }

    private void LoadXsd()
    {
        try
        {
            XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
            if (_templateComponent.ComponentType.Equals(ComponentType.Data))
            {
                xmlSchemaSet.Add(_xmlSchemaService.DataComponentSchema);
            }
            else if (_templateComponent.ComponentType.Equals(ComponentType.Object))
            {
                xmlSchemaSet.Add(_xmlSchemaService.ObjectComponentSchema);
            }

            xmlSchemaSet.Compile();
            XsdParser xsdParser = new XsdParser();
            XsdElementInformationList = xsdParser.AnalyseSchema(xmlSchemaSet);
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    private void UndoStack_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if ("CanUndo".Equals(e.PropertyName))
        {
            if (HasDirtyModel)
            {
                IconSource = DirtyImageSource;
            }
            else
            {
                IconSource = CleanImageSource;
            }
            _saveCommand.RaiseCanExecuteChanged();
            _saveAsCommand.RaiseCanExecuteChanged(); 

            //update all commands
            if (CommandManager.GetCommand("Save.SaveAll") is Command cmd)
            {
                cmd.RaiseCanExecuteChanged();
            }   
        }
    }

    protected override async Task OnClosedAsync(bool? result)
    {
        if (TextDocument != null)
        {
            TextDocument.UndoStack.PropertyChanged -= UndoStack_PropertyChanged;
        }
        await base.OnClosedAsync(result);
    }

    private async Task SaveTextDocumentAsync()
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            try
            {
                //ensure directory is still there
                if (DocumentInfo.FileInfo.Directory is { Exists: false })
                {
                    Directory.CreateDirectory(DocumentInfo.FileInfo.Directory.FullName);
                }

                using (TextWriter writer = new StreamWriter(DocumentInfo.Location))
                {
                    TextDocument.WriteTextTo(writer);
                }

                // Saving clears the undo stack: this allows editing again after saving + undoing the initial changes.
                TextDocument.UndoStack.ClearAll();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save file: {0}", DocumentInfo.Location);
                throw;
            }
        }
        else
        {
            Exception saveError = null;
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    //ensure directory is still there
                    if (DocumentInfo.FileInfo.Directory is { Exists: false })
                    {
                        Directory.CreateDirectory(DocumentInfo.FileInfo.Directory.FullName);
                    }


                    using (TextWriter writer = new StreamWriter(DocumentInfo.FileInfo.FullName))
                    {
                        TextDocument.WriteTextTo(writer);
                    }

                    // Saving clears the undo stack: this allows editing again after saving + undoing the initial changes.
                    TextDocument.UndoStack.ClearAll();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to save file: {0}", DocumentInfo.FileInfo.FullName);
                    saveError = ex;
                }
            }));
            if (saveError != null)
            {
                ExceptionDispatchInfo.Capture(saveError).Throw();
            }
        }
    }

    private async Task<bool> SaveAsAsync()
    {
        DetermineSaveFileResult result = await _saveFileService.DetermineFileAsync(new DetermineSaveFileContext
        {
            Filter = "Xml File|*.xml"
        });

        if (result.Result)
        {
            //print errors
            ValidateDocument(out var errors, out _);
            if (errors.Count > 0)
            {
                var sb = new StringBuilder();
                sb.Append("The template contains the following errors, are you sure you want to save?");
                sb.Append(Environment.NewLine);
                foreach (var error in errors)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(error);
                }
                MessageResult messageResult = await MessageService.ShowAsync(sb.ToString(), "Template Errors", MessageButton.YesNoCancel, MessageImage.Warning);
                if (messageResult == MessageResult.No)
                   return true;
                if (messageResult == MessageResult.Cancel)
                    return false;
            }


            //update the title and dirty marker
            DocumentInfo = new DocumentInfo(new FileInfo(result.FileName));
            Title = DocumentInfo.Name;
            DocumentKey = DocumentInfo.HashKey;

            //save doc
            var saveResult = true;

            try
            {
                Task.WaitAll(SaveTextDocumentAsync());
                // File being saved may be the one the template is loaded with, therefore reload it afterward.
                await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RefreshTemplate));
            }
            catch (Exception ex)
            {
                await MessageService.ShowErrorAsync(ex);
                saveResult = false;
            }

            return saveResult;
        }

        _saveCommand.RaiseCanExecuteChanged();
        return false;
    }

    private void RefreshTemplate()
    {
        ITemplateComponent newTemplate = _componentService.LoadTemplate(DocumentInfo.Location);
        WorkspaceViewModel workspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
        if (workspaceViewModel != null && newTemplate != null)
        {
            workspaceViewModel.UpdateTemplate(newTemplate);
        }
    }

    protected override async Task<bool> SaveAsync()
    {
        if (!CanSave)
        {
            bool result = false;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                return await SaveAsAsync();
            }

            await Application.Current.Dispatcher.BeginInvokeAsync(new Func<Task>(async () =>
            {
                result = await SaveAsAsync();
            }));
            return result;
        }
        
        //print errors
        ValidateDocument(out var errors, out _);
        if (errors.Count > 0)
        {
            var sb = new StringBuilder();
            sb.Append("The template contains the following errors, are you sure you want to save?");
            sb.Append(Environment.NewLine);
            foreach (var error in errors)
            {
                sb.Append(Environment.NewLine);
                sb.Append(error);
            }
            MessageResult messageResult = await MessageService.ShowAsync(sb.ToString(), "Template Errors", MessageButton.YesNoCancel, MessageImage.Warning);
            if (messageResult == MessageResult.No)
               return true;
            if (messageResult == MessageResult.Cancel)
                return false;
        }
        
        //save doc
        var saveResult = true;

        try
        {
            Task.WaitAll(SaveTextDocumentAsync());
            // File being saved may be the one the template is loaded with, therefore reload it afterward.
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                RefreshTemplate();
            }));
        }
        catch (Exception ex)
        {
            await MessageService.ShowErrorAsync(ex);
            saveResult = false;
        }
            

        return saveResult;
    }

    private void ValidateDocument(out List<string> errors,
                                  out List<string> warnings)
    {
        List<string> warningsList = [];
        List<string> errorsList = [];

        try
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            if (_templateComponent.ComponentType.Equals(ComponentType.Data))
            {
                settings.Schemas.Add(_xmlSchemaService.DataComponentSchema);
            }
            else if (_templateComponent.ComponentType.Equals(ComponentType.Object))
            {
                settings.Schemas.Add(_xmlSchemaService.ObjectComponentSchema);
            }
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += (_, e) =>
            {
                if (e.Severity == System.Xml.Schema.XmlSeverityType.Warning)
                {
                    warningsList.Add(e.Message);
                }

                if (e.Severity == System.Xml.Schema.XmlSeverityType.Error)
                {
                    errorsList.Add(e.Message);
                }
            };

            XmlReader reader = XmlReader.Create(TextDocument.CreateReader(), settings);

            while (reader.Read())
            {
                //Read all the document
            }
        }
        catch (Exception ex)
        {
            errorsList.Add(ex.Flatten());
        }

        errors = errorsList;
        warnings = warningsList;
    }
    
    private void FormatDocumentAsync()
    {
        TextDocument.Text = XmlFormatter.Execute(TextDocument.Text, true);
    }


    /// <summary>
    ///     Opens the file in context: if called on a different thread then currently the dispatcher thread is used.
    /// </summary>
    private void OpenFileInContext()
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            try
            {
                OpenFile();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open file: {0}", DocumentInfo.Location);
            }
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    OpenFile();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to open file: {0}", DocumentInfo.Location);
                }
            }));
        }
    }

    /// <summary>
    ///     Loads the file into a new text document; when the file does not exist the initial content is used.
    /// </summary>
    private void OpenFile()
    {
        if (File.Exists(DocumentInfo.Location))
        {
            var textDocument = new TextDocument();
            var temp = textDocument.UndoStack.SizeLimit;
            textDocument.UndoStack.SizeLimit = 0;
            using (var stream = new FileStream(DocumentInfo.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader reader = FileReader.OpenStream(stream, Encoding.UTF8))
                {
                    textDocument.Text = reader.ReadToEnd();
                }
            }
            IconSource = CleanImageSource;
            TextDocument = textDocument;
            textDocument.UndoStack.SizeLimit = temp;
            TextDocument.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        }
        else
        {
            var textDocument = new TextDocument();
            var temp = textDocument.UndoStack.SizeLimit;
            textDocument.UndoStack.SizeLimit = 0;
            IconSource = CleanImageSource;
            if (!string.IsNullOrEmpty(InitialContent))
            {
                textDocument.Text = InitialContent;
            }
            TextDocument = textDocument;
            textDocument.UndoStack.SizeLimit = temp;
            TextDocument.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        }
        
    }

    #endregion
}
