/*
 * Generates SQL script files from templates for generate mode. Each template's dynamic queries run
 * against the database, every result row becomes a component with its own variables, and each
 * component is scripted to a file under the output directory on a limited-concurrency scheduler.
 * The constructor validates the license and the required arguments and exits the process on
 * failure. Initialise registers and resolves the services, and it must run before Execute. Execute
 * shares one database session across all work, waits for every task at the end, and can regenerate
 * orphaned files whose metadata names the same template.
 */
using Catel;
using Catel.IoC;
using EldeTia.CmdLine.Utils;
using EldeTia.Common;
using EldeTia.Common.Threading;
using EldeTia.Common.Utils;
using Component = EldeTia.Repository.Model.SqlComponent;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using ITemplateComponent = EldeTia.Templates.IEldeTiaTemplate;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Database.Helper;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Common.Workspace;
using EldeTia.LicenseManager;
using EldeTia.LicenseManager.Model;
using EldeTia.SqlServer;
using EldeTia.SqlServer.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.CmdLine
{
    public class ComponentCmdLine
    {
        private static readonly ILogger Logger = LogManager.GetLogger("ADS");
        private readonly Arguments _arguments;
        private readonly Authentication _authentication;
        private Catel.IoC.IServiceLocator _serviceLocator;
        private IComponentService _componentService;
        private IScriptService _scriptService;
        private string _applicationDataDirectory;
        /// <summary>
        /// Process-wide license instance; ValidateArguments may replace its stored details with a
        /// key given on the command line.
        /// </summary>
        private readonly License _license;
        private readonly FileNameFormatter _fileNameFormatter;

        /// <summary>
        /// Cache of loaded templates keyed by lowercased path. Entries are shared objects, so a
        /// change to one, such as the dynamic query override in Execute, is seen by every later
        /// lookup of that path.
        /// </summary>
        private readonly Dictionary<string, ITemplateComponent> _templateDictionary = new Dictionary<string, ITemplateComponent>();

        public ComponentCmdLine(Arguments arguments)
        {
            _arguments = arguments;

            // _arguments and _license are set before ValidateArguments runs because it reads both
            // fields.
            _license = License.Instance;

            // May call Environment.Exit(1), which ends the process from inside the constructor
            // instead of throwing.
            ValidateArguments(arguments);

            _fileNameFormatter = FileNameFormatter.Instance;

            // Password authentication is used only when both username and password are non-blank.
            // If either is missing, Windows authentication is used and CreateDatabaseSession
            // passes empty credentials.
            if (string.IsNullOrWhiteSpace(_arguments.Username) || string.IsNullOrWhiteSpace(_arguments.Password))
            {
                _authentication = Authentication.Windows;
            }
            else
            {
                _authentication = Authentication.Password;
            }
        }

        /// <summary>
        /// Returns 0 when the run completes, even if some components fail to extract; those
        /// failures are only logged and left out of the count. Returns 1 for an unusable template
        /// pattern, a missing script object, a dynamic query error, a misused query override or any
        /// other exception. Needs Initialise to have run first.
        /// </summary>
        public int Execute()
        { 
            try
            {
                if (!Directory.Exists(_arguments.OutputDirectory))
                {
                    Directory.CreateDirectory(_arguments.OutputDirectory);
                }

                // One session serves every template and every parallel extraction task;
                // ExtractComponents opens its own connection from it for each component.
                var session = CreateDatabaseSession();

                var templateFilePaths = new List<string>();

                // TemplateName parameter may consist of a path + filename or just the filename. If just the filename then the template default path will be added.
                if (System.IO.File.Exists(System.IO.Path.Combine(_arguments.TemplateDirectory, _arguments.TemplateName)))
                {
                    templateFilePaths.Add(System.IO.Path.Combine(_arguments.TemplateDirectory, _arguments.TemplateName));
                }
                else
                {
                    try
                    {
                        // Here the name is treated as a regular expression matched against each
                        // full path from GetFiles, so the directory part is matched too. Only the
                        // top-level files of the template directory are searched. Example: 'Proc'
                        // selects every file whose path contains 'Proc'. An invalid pattern throws
                        // and ends the run with 1. A pattern that matches nothing leaves the list
                        // empty, and the run reports 0 templates and returns 0.
                        var reg = new Regex(_arguments.TemplateName);

                        templateFilePaths.AddRange(System.IO.Directory.GetFiles(_arguments.TemplateDirectory).Where(path => reg.IsMatch(path)));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, string.Format("Failed to find templates using regular expression '{0}'", _arguments.TemplateName));

                        return 1;
                    }
                }

                // These are shared across all templates: tasks is awaited once after the loop, and
                // the counters change only under lockObject because tasks update them
                // concurrently.
                var tasks = new List<Task>();
                var lockObject = new object();
                var count = 0;
                var total = 0;
                var orphanedCount = 0;

                Logger.LogInformation(string.Format("Processing {0} templates.", templateFilePaths.Count));

                foreach (var templatePath in templateFilePaths)
                {
                    var templateComponent = GetTemplateComponent(templatePath);

                    //Check if output folder is there or blank , to avoid unnecessary database checks
                    var categoryPath = System.IO.Path.Combine(_arguments.OutputDirectory, templateComponent.Category);

                    // Computed before any task for this template writes files, so it describes the
                    // folder as it was at the start. A missing folder, or one with no .sql files,
                    // skips the orphan scan below.
                    var newFolder = !Directory.Exists(categoryPath) || Directory.GetFiles(categoryPath, "*.sql").Length == 0;

                    // Override existing DDQ with argument.
                    if (!string.IsNullOrWhiteSpace(_arguments.DynamicQuery))
                    {
                        // The override rewrites the queries on the cached template object, so it
                        // is refused when more than one template path is being processed.
                        if (templateFilePaths.Count > 1)
                        {
                            Logger.LogError("DynamicQuerys override specified when more than a single template is being processed.");
                            return 1;
                        }

                        templateComponent.DynamicQueries.Clear();
                        templateComponent.DynamicQueries.Add(_arguments.DynamicQuery);
                    }

                    var script = _scriptService.CreateComponentScript(session, templateComponent);

                    if (script == null)
                    {
                        Logger.LogError("Failed to create script object for template '" + templateComponent.FileName + "'");
                        return 1;
                    }

                    List<Component> templateComponents;

                    try
                    {
                        // Runs the template's queries synchronously; a query error aborts the
                        // whole run with 1.
                        templateComponents = GetTemplateComponents(session, templateComponent);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Dynamic query execution error.");
                        return 1;
                    }

                    if (templateComponents == null)
                    {
                        continue;
                    }

                    // total counts every query-derived component, and count only those extracted
                    // successfully. Example: 10 rows with 9 successful extractions log
                    // 'Successfully generated 9/10'. Orphans are counted separately.
                    total += templateComponents.Count;

                    Logger.LogInformation(string.Format("Processing '{0}' : {1} components", templateComponent.FileName, templateComponents.Count));

                    // The degree of parallelism comes from the argument first, then the MaxDOP app
                    // setting, then falls back to 1. TryParse leaves 0 on failure, and the checks
                    // below treat any value under 1 as unset. Example: argument 'x' gives 0, a
                    // setting of '4' then gives 4, and with no usable setting the value becomes 1.
                    var maxDop = 0;

                    if (!string.IsNullOrWhiteSpace(_arguments.MaxDop))
                    {
                        // The Maximum Degree of Parallelism is taken from the command line argument, otherwise from the config file.
                        int.TryParse(_arguments.MaxDop, out maxDop);
                    }

                    if (maxDop < 1)
                    {
                        int.TryParse(ConfigurationManager.AppSettings["MaxDOP"], out maxDop);
                    }

                    if (maxDop < 1)
                    {
                        maxDop = 1;
                    }

                    // A new scheduler is built for each template, using maxDop as its concurrency
                    // limit.
                    var taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(maxDop));

                    var cancellationToken = new CancellationToken();
                    // Holds the lowercased file names of components produced by the queries. The
                    // orphan scan lowercases on-disk names before looking them up, so the match
                    // ignores case.
                    var fileNames = new HashSet<string>();

                    foreach (var component in templateComponents)
                    {
                        if (fileNames.Contains(component.FileName) == false)
                        {
                            fileNames.Add(component.FileName.ToLowerInvariant());
                        }

                        if(cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // The lambda captures the foreach variable, and each C# foreach iteration
                        // has its own copy, so each task scripts its own component. A false result
                        // or an exception is logged as a warning only and leaves count unchanged.
                        var task = taskFactory.StartNew(() =>
                        {
                            try
                            {
                                if (ExtractComponents(script, component, session, _arguments.OutputDirectory, cancellationToken) == false)
                                {
                                    Logger.LogWarning("Failed to extract component: '" + component.RelativeFileName + "'");
                                }
                                else
                                {
                                    lock (lockObject)
                                    {
                                        ++count;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogWarning(ex, "Failed to extract component: '" + component.RelativeFileName + "'");
                            }
                        }, cancellationToken);

                        tasks.Add(task);
                    }

                    //orphan component check, 1. if there is a proper definition file, 2. remove orphan only if it was created by provided template
                    if (_arguments.DeleteCheckEnabled == true && newFolder == false && Directory.Exists(categoryPath))
                    {
                        var sqlFiles = Directory.GetFiles(categoryPath, "*.sql");

                        foreach (var item in sqlFiles)
                        {
                            // Only bare file names are compared; GetFiles here lists the category
                            // folder's top level only.
                            var filename = System.IO.Path.GetFileName(item);

                            //DDQ does not currently support subfolders.
                            //Added ToLower to covert case incasitive of Windows file system
                            if (fileNames.Contains(filename.ToLowerInvariant()) == false)
                            {
                                var metadata = ScriptMetadataHelper.GetScriptMetadata(item);

                                // Files with no readable metadata, or made by another template,
                                // are left as they are.
                                if (metadata != null && metadata.Template.Equals(templateComponent.FileName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var orphanedComponent = new Component(metadata.Category, metadata.Name)
                                    {
                                        TemplateName = metadata.Template,
                                        Variables = metadata.Variables
                                    };

                                    var task = taskFactory.StartNew(() =>
                                    {
                                        try
                                        {                                            
                                            if (ExtractComponents(script, orphanedComponent, session, _arguments.OutputDirectory, cancellationToken) == false)
                                            {
                                                Logger.LogWarning("Failed to extract orphaned component: '" + orphanedComponent.RelativeFileName + "'");
                                            }
                                            else
                                            {
                                                lock (lockObject)
                                                {
                                                    ++orphanedCount;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.LogWarning(ex, "Failed to extract orphaned component: '" + orphanedComponent.RelativeFileName + "'");
                                        }
                                    }, cancellationToken);

                                    tasks.Add(task);
                                }
                            }
                        }
                    }
                }

                // Waits for the tasks of every template, orphan regeneration included. Each task
                // catches its own exceptions, so extraction failures do not make WaitAll throw.
                Task.WaitAll(tasks.ToArray());

                Logger.LogInformation(string.Format("Successfully generated {0}/{1} components.", count, total));

                if (_arguments.DeleteCheckEnabled == true)
                {
                    Logger.LogInformation(string.Format("Generated {0} orphaned components.", orphanedCount));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Turns every table of every dataset returned by the template's dynamic queries into
        /// components, one per row, in query, table and row order. Each row maps column names to
        /// values as text, with database nulls stored as null. Two columns with the same name make
        /// Dictionary.Add throw, which Execute reports as a dynamic query error. For duplicates,
        /// judged by Component's equality, the first is kept and a warning is logged. A template
        /// with no queries yields an empty list.
        /// </summary>
        private List<Component> GetTemplateComponents(IDatabaseSession databaseSession, ITemplateComponent templateComponent)
        {
            Argument.IsNotNull(() => databaseSession);

            var components = new List<Component>();

            foreach (var ddq in templateComponent.DynamicQueries)
            {
                var dataSet = databaseSession.ExecuteQuery(ddq);

                foreach (DataTable dataTable in dataSet.Tables)
                {
                    // Get all the columns names from the query output.
                    var columnNames = new List<string>();

                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        columnNames.Add(dataColumn.ColumnName);
                    }

                    foreach (DataRow row in dataTable.Rows)
                    {
                        var variables = new Dictionary<string, string>(columnNames.Count);

                        foreach (var columnName in columnNames)
                        {
                            // Find variables by column name and value. Variables are case sensitive.
                            variables.Add(columnName, row.IsNull(columnName) ? null : Convert.ToString(row[columnName]));
                        }

                        var component = CreateComponent(variables, templateComponent);

                        if (components.Contains(component))
                        {
                            Logger.LogWarning("Duplicate component {0}\\{1} ignored", component.Category, component.Name);
                        }
                        else
                        {
                            components.Add(component);
                        }
                    }
                }
            }

            return components;
        }

        /// <summary>
        /// Substitutes each variable's value wherever its key, the column name, appears as text in
        /// the template's category and name. Example: name 'Schema.Object' with row values
        /// Schema='dbo' and Object='Orders' gives 'dbo.Orders'. This is plain substring replacement
        /// in the dictionary's enumeration order, so key text inside a longer word or inside an
        /// earlier substituted value is replaced as well. A null value removes the key text.
        /// </summary>
        private Component CreateComponent(Dictionary<string, string> variables, ITemplateComponent template)
        {
            var category = template.Category;
            var name = template.Name;

            //category & name can have variable hooks (e.g. %Schema).
            //Allow for replacing these dynamically - e.g. %Schema says 'dbo1', but data is actually from 'dbo_SomethingElse'
            if (variables != null)
            {
                foreach (var variable in variables)
                {
                    if (category.Contains(variable.Key))
                    {
                        category = category.Replace(variable.Key, variable.Value);
                    }

                    if (name.Contains(variable.Key))
                    {
                        name = name.Replace(variable.Key, variable.Value);
                    }
                }
            }

            return new Component(category, name)
            {
                Variables = variables,
                DefinitionId = template.ComponentId
            };
        }

        /// <summary>
        /// Scripts one component to the output directory plus its RelativeFileName, creating the
        /// folder when needed. Returns false after logging when the path has no directory or on any
        /// exception, and true otherwise. Execute uses that result to decide whether to count the
        /// component.
        /// </summary>
        private bool ExtractComponents(IScript scriptObject, Component component, IDatabaseSession session, string outputDirectory, CancellationToken cancellationToken)
        {
            Argument.IsNotNull(() => scriptObject);
            Argument.IsNotNull(() => component);
            Argument.IsNotNull(() => session);
            Argument.IsNotNull(() => outputDirectory);

            try
            {
                var fileName = System.IO.Path.Combine(outputDirectory, component.RelativeFileName);

                var fileInfo = new FileInfo(fileName);

                if (fileInfo.DirectoryName == null)
                {
                    // File exist in the root folder. Log warning but don't fail the export.
                    Logger.LogWarning("Error in component path " + fileInfo.FullName);
                    return false;
                }

                if (!System.IO.Directory.Exists(fileInfo.DirectoryName))
                {
                    System.IO.Directory.CreateDirectory(fileInfo.DirectoryName);
                }

                // The hash is used only to tell whether the regenerated bytes equal the previous
                // ones.
                using (var md5 = MD5.Create())
                {
                    // Store the original dates for restoration if the file is unchanged after regeneration.
                    var now = DateTime.UtcNow;
                    // These defaults apply only when no file exists yet; timestamps are restored
                    // only for an existing file whose content is unchanged.
                    var originalCreationTimeUtc = now;
                    var originalLastWriteTimeUtc = now;
                    var originalLastAccessTimeUtc = now;

                    var originalLength = 0L;
                    var originalHash = string.Empty;

                    if (fileInfo.Exists)
                    {
                        originalCreationTimeUtc = fileInfo.CreationTimeUtc;
                        originalLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                        originalLastAccessTimeUtc = fileInfo.LastAccessTimeUtc;

                        originalLength = fileInfo.Length;

                        using (var stream = fileInfo.OpenRead())
                        {
                            originalHash = BitConverter.ToString(md5.ComputeHash(stream));
                        }
                    }

                    using (var sqlWriter = new SqlWriter(component.Variables))
                    {
                        // Each call opens its own connection from the shared session, so parallel
                        // tasks never share one connection; it is disposed before the file is
                        // written.
                        using (var connection = session.GetConnection())
                        {
                            connection.Open();

                            scriptObject.GenerateScript(sqlWriter, component, connection, false, false, cancellationToken);
                        }

                        // Written after the connection is closed, replacing the file's previous
                        // content.
                        sqlWriter.WriteToFile(fileName);
                    }

                    // Check if the file has been updated and if so leave the new timestamps.
                    // If the file was overwritten with an identical one we'll restore the original dates.
                    fileInfo.Refresh();
                    // Old timestamps are restored only for a file that existed with nonzero length
                    // and now has the same length and MD5. Example: a 1200-byte file regenerated
                    // as the same 1200 bytes keeps its old dates. If the new file is 1201 bytes,
                    // hashing is skipped and the new dates stay. A new or previously empty file
                    // always keeps the new dates.
                    if (fileInfo.Exists && originalLength != 0L && originalLength == fileInfo.Length)
                    {
                        string newHash;

                        using (var stream = fileInfo.OpenRead())
                        {
                            newHash = BitConverter.ToString(md5.ComputeHash(stream));
                        }

                        if (newHash == originalHash)
                        {
                            fileInfo.CreationTimeUtc = originalCreationTimeUtc;
                            fileInfo.LastWriteTimeUtc = originalLastWriteTimeUtc;
                            fileInfo.LastAccessTimeUtc = originalLastAccessTimeUtc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers services in Catel's process-wide default locator and resolves the two that
        /// Execute uses, so it must run before Execute. It also ensures the application data
        /// directory exists and attaches a fresh WorkspaceConfiguration to the shared
        /// FileNameFormatter, loading formatting rules when a format file is given.
        /// </summary>
        public void Initialise()
        {
            // Create required service objects.
            _serviceLocator = Catel.IoC.ServiceLocator.Default;
            _serviceLocator.RegisterType<IComponentService, ComponentService>();

            _applicationDataDirectory = PathUtils.GetApplicationDataDirectory();

            if (!Directory.Exists(_applicationDataDirectory))
            {
                Logger.LogDebug("Creating Application Data Directory: " + _applicationDataDirectory);
                System.IO.Directory.CreateDirectory(_applicationDataDirectory);
            }

            var databaseModelService = new DatabaseModelService(new Database.Cache.TableSchemaCacheService(new MicrosoftTableBuilder(), null));
            var microsoftScriptingProvider = new MicrosoftScriptingProvider();
            // Registered as an instance, so resolving IScriptService returns this same
            // ScriptService object.
            _serviceLocator.RegisterInstance<IScriptService>(new ScriptService(databaseModelService, microsoftScriptingProvider, null));

            _componentService = _serviceLocator.ResolveType<IComponentService>();
            _scriptService = _serviceLocator.ResolveType<IScriptService>();

            var workspaceContext = new WorkspaceConfiguration();
            _fileNameFormatter.WorkspaceConfiguration = workspaceContext;

            //If format file is not provider, use default settings.
            if (!string.IsNullOrWhiteSpace(_arguments.Format))
            {
                // A path ending in .xml, in any letter case, is read as XML, and any other
                // existing file is parsed as JSON. A missing file throws here, and CmdLine.Execute
                // logs it and returns 1.
                if (File.Exists(_arguments.Format))
                {
                    //Check if given format file is xml.
                    if (_arguments.Format.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        workspaceContext.FormattingRules = XmlUtils.DeserializeFromXml<FormattingRules>(_arguments.Format, null, null);
                    }
                    else //Else file is expected to be json.
                    {
                        var jsonString = File.ReadAllText(_arguments.Format);
                        workspaceContext.FormattingRules = JsonConvert.DeserializeObject<FormattingRules>(jsonString);
                    }               
                }
                else
                {
                    throw new FileNotFoundException("File not found", _arguments.Format);
                }
            }
        }

        private IDatabaseSession CreateDatabaseSession()
        {
            var userName = string.Empty;
            var password = string.Empty;

            if (Authentication.Password.Equals(_authentication))
            {
                userName = _arguments.Username;
                password = _arguments.Password;
            }

            // The first argument is the catalog when one is given, otherwise the server name. With
            // Windows authentication the user name and password passed are empty.
            return new MicrosoftDatabaseSession(!string.IsNullOrWhiteSpace(_arguments.InitialCatalog) ? _arguments.InitialCatalog : _arguments.DataSource, _arguments.DataSource, _arguments.InitialCatalog, _authentication, false, userName, password, "EldeTia.CmdLine");
        }

        /// <summary>
        /// Loads each template once per path regardless of letter case, so 'Tpl' and 'TPL' in the
        /// same folder share one cached object.
        /// </summary>
        private ITemplateComponent GetTemplateComponent(string templatePath)
        {
            // Note: Getting components from dictionary gives us a performance improvement
            var templateKey = templatePath.ToLowerInvariant();

            if (_templateDictionary.ContainsKey(templateKey))
            {
                return _templateDictionary[templateKey];
            }

            var templateComponent = _componentService.LoadTemplate(templatePath);
            _templateDictionary.Add(templateKey, templateComponent);
            return templateComponent;
        }

        /// <summary>
        /// Exits the process with code 1 at the first failed check, after logging and, in most
        /// cases, printing usage. If the stored license is invalid, a key is mandatory; it is
        /// stored and then rechecked. If the license is already valid, a supplied key still
        /// replaces the stored details and must validate. After that, DataSource, an existing
        /// TemplateDir, TemplateName and OutputDir are required, in that order.
        /// </summary>
        private void ValidateArguments(Arguments arguments)
        {
            var isValidLicense = false;

            //Perform validation for the License Key
            if (!_license.IsLicenseValid())
            {
                if(string.IsNullOrWhiteSpace(_arguments.LicenseKey))
                {
                    Logger.LogError("Error: Invalid license key, please provide the license key <k> parameter.");
                    ShowUsage();

                    Environment.Exit(1);
                }
                else
                {
                    var licenseDetails = new LicenseDetails
                    {
                        LicenseKey = arguments.LicenseKey,
                        LicenseModel = LicenseModel.CmdLine,
                        UpdatedDateTime = System.DateTime.Now,
                    };

                    _license.UpdateLicenseDetails(licenseDetails);

                    // Marks the key as already applied, so the block below does not store it a
                    // second time.
                    isValidLicense = true;

                    if (!_license.IsLicenseValid())
                    {
                        Logger.LogError("Error: Invalid license key.");
                        ShowUsage();

                        Environment.Exit(1);
                    }
                }
            }

            if (!isValidLicense && !string.IsNullOrWhiteSpace(_arguments.LicenseKey))
            {
                var licenseDetails = new LicenseDetails
                {
                    LicenseKey = arguments.LicenseKey,
                    LicenseModel = LicenseModel.CmdLine,
                    UpdatedDateTime = System.DateTime.Now,
                };

                _license.UpdateLicenseDetails(licenseDetails);

                if (!_license.IsLicenseValid())
                {
                    Logger.LogError("Error: Invalid license key.");
                    ShowUsage();

                    Environment.Exit(1);
                }
            }

            if (string.IsNullOrWhiteSpace(arguments.DataSource))
            {
                Logger.LogError("Error: DataSource <S> parameter is required.");
                ShowUsage();

                Environment.Exit(1);
            }

            if (!string.IsNullOrWhiteSpace(arguments.TemplateDirectory))
            {
                var templateDirInfo = new DirectoryInfo(arguments.TemplateDirectory);

                // Relative paths resolve against the current directory, and FullName logs that
                // resolved path.
                if (!templateDirInfo.Exists)
                {
                    Logger.LogError("Error: TemplateDir does not exist: '" + templateDirInfo.FullName + "'");
                    Environment.Exit(1);
                }

                Logger.LogInformation("TemplateDir: '" + templateDirInfo.FullName + "'");
            }
            else
            {
                Logger.LogError("Error: TemplateDir <T> parameter is required.");
                ShowUsage();

                Environment.Exit(1);
            }

            if (!string.IsNullOrWhiteSpace(arguments.TemplateName))
            {
                Logger.LogInformation("TemplateName: '" + arguments.TemplateName + "'");
            }
            else
            {
                Logger.LogError("Error: TemplateName <z> parameter is required.");
                ShowUsage();

                Environment.Exit(1);
            }

            if (!string.IsNullOrWhiteSpace(arguments.OutputDirectory))
            {
                Logger.LogInformation("OutputDir: '" + arguments.OutputDirectory + "'");
            }
            else
            {
                Logger.LogError("Error: OutputDir <O> parameter is required.");
                ShowUsage();

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Static, so CmdLine can print it without an instance, both for generate-mode help and
        /// when no mode is given.
        /// </summary>
        internal static void ShowUsage()
        {
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine("  Generate Mode");
            Console.WriteLine("  ===============");
            Console.WriteLine("  Usage Mode: -G | --generate");
            Console.WriteLine("    EldeTia.CmdLine.exe [Mode] [options]");
            Console.WriteLine(string.Empty);
            Console.WriteLine("  Options:");
            Console.WriteLine("    -S | --DataSource     : [string] server[\\\\instance] [required]");
            Console.WriteLine("    -d | --InitialCatalog : [string] database name [optional]");
            Console.WriteLine("    -U | --Username       : [string] database username [optional]");
            Console.WriteLine("    -P | --Password       : [string] database password [optional]");
            Console.WriteLine("    -k | --key            : [string] the license key [required]");
            Console.WriteLine("    -T | --TemplateDir    : [string] template directory [required]");
            Console.WriteLine("    -z | --TemplateName   : [string] template file name [required]");
            Console.WriteLine("    -O | --OutputDir      : [string] the output directory [required]");
            Console.WriteLine("    -Q | --DynamicQuery   : [string] the template dynamic query [optional]");
            Console.WriteLine("    -f | --FormatFile     : [string] the filename formatting rules [optional]");
            Console.WriteLine("    -n | --DeleteCheck    : [bool] the delete check option [optional]");
        }
    }
}
