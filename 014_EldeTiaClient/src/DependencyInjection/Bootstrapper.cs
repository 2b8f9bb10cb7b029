/*
 * Builds the application's service container and wires it into Splat, so that ReactiveUI resolves
 * through Microsoft.Extensions.DependencyInjection. RegisterServices first initializes Splat and
 * ReactiveUI on the current mutable locator. It then adds the named HTTP client, the JSON
 * configuration, the application services and the view models, and last hands the collection to
 * UseMicrosoftDependencyResolver. The private extension methods only add registrations; no service
 * is constructed until it is first resolved. Almost every service registered here is a singleton,
 * so one instance is shared across the application.
 */
using System.Reflection;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.SqlServer.Database;
using EldeTia.SqlServer;
using EldeTia.Oracle.Database;
using EldeTia.Oracle;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Dapper;
using EldeTia.Client.Services.MCP;
using EldeTia.Database.Cache;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.LicenseManager.Services.Interfaces;
using ReactiveUI;
using Splat;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.DependencyInjection;

static class Bootstrapper
{
    /// <summary>
    /// Call once at startup, before anything resolves from Locator. The resolver hand-off comes
    /// last, after all registrations are in the collection, and the collection is returned to the
    /// caller.
    /// </summary>
    public static ServiceCollection RegisterServices()
    {
        var serviceCollection = new ServiceCollection();
        IMutableDependencyResolver resolver = Locator.CurrentMutable;
        // Splat and ReactiveUI register their own defaults on the locator before the container
        // takes over.
        resolver.InitializeSplat();
        resolver.InitializeReactiveUI();

        serviceCollection.ConfigureHttpClients();
        serviceCollection.ConfigureSettings();
        serviceCollection.ConfigureServices();
        serviceCollection.RegisterViewModels();

        Splat.Microsoft.Extensions.DependencyInjection.SplatMicrosoftExtensions.UseMicrosoftDependencyResolver(serviceCollection);
        return serviceCollection;
    }

    private static void ConfigureSettings(this IServiceCollection serviceCollection)
    {
        // Looks for the settings file next to the entry assembly. If the entry assembly, or its
        // directory, cannot be determined, the current working directory is used instead.
        var assemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? Directory.GetCurrentDirectory();
        var config = new ConfigurationBuilder()
            .SetBasePath(assemblyLocation)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        // Registered as a ready-built instance, so every consumer gets this same configuration
        // object.
        serviceCollection.AddSingleton<IConfiguration>(config);
    }

    private static void ConfigureHttpClients(this IServiceCollection serviceCollection)
    {
        // A client created under the name "Default" through IHttpClientFactory gets a primary
        // handler with UseProxy set to false, so its requests bypass any system or environment
        // proxy.
        serviceCollection.AddHttpClient("Default")
            .ConfigurePrimaryHttpMessageHandler(builder => new HttpClientHandler { UseProxy = false });
    }

    /// <summary>
    /// Within this method, each interface is registered once, except IHashDiscoveryService, where
    /// registration order matters.
    /// </summary>
    private static void ConfigureServices(this IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<IPreferencesService, Services.PreferenceService>();
        serviceCollection.AddSingleton<ITrayIconService, Services.TrayIconService>();
        serviceCollection.AddSingleton<ISingleInstanceService, Services.SingleInstanceService>();
        serviceCollection.AddSingleton<IWorkspaceService, Services.WorkspaceService>();
        serviceCollection.AddSingleton<IWorkspaceUserSettingsService, Services.WorkspaceUserSettingsService>();
        serviceCollection.AddSingleton<IWorkflowSettingsService, Services.WorkflowSettingsService>();
        serviceCollection.AddSingleton<Common.Services.Interfaces.IEventAggregatorService, Common.Services.EventAggregatorService>();
        serviceCollection.AddSingleton<IVisualizerService, Services.VisualizerService>();
        serviceCollection.AddSingleton<IViewLocatorService, Services.ViewLocatorService>();
        serviceCollection.AddSingleton<IViewModelFactory, Services.ViewModelFactory>();
        serviceCollection.AddSingleton<ILicenseConnectionService, LicenseManager.Services.LicenseConnectionService>();
        serviceCollection.AddSingleton<ILicenseManagerService, LicenseManager.Services.LicenseManagerService>();
        serviceCollection.AddSingleton<INotificationService, Services.NotificationService>();
        serviceCollection.AddSingleton<IInitializationService, Services.InitializationService>();
        serviceCollection.AddSingleton<Templates.Services.ITemplateService, Templates.Services.TemplateService>();
        serviceCollection.AddSingleton<Templates.Services.ITemplateProvider, Services.WorkspaceTemplateProvider>();
        serviceCollection.AddSingleton<Database.Services.Interfaces.IComponentService, Database.Services.ComponentService>();
        serviceCollection.AddSingleton<IBasketService, Services.BasketService>();
        serviceCollection.AddSingleton<IComponentProxyCache, Services.ComponentProxyCache>();
        serviceCollection.AddSingleton<IRecentlyUsedTasksService, RecentlyUsedTasksService>();
        serviceCollection.AddSingleton<IRecentlyUsedDeployFileService, RecentlyUsedDeployFileService>();
        serviceCollection.AddSingleton<IActivityService, Services.ActivityService>();
        serviceCollection.AddSingleton<IActiveTaskService, Services.ActiveTaskService>();
        serviceCollection.AddSingleton<IXmlSchemaService, Services.XmlSchemaService>();
        serviceCollection.AddSingleton<VersionControl.Interfaces.IVersionControlSessionService, Services.VersionControlSessionService>();
        serviceCollection.AddSingleton<Services.ISelectionStateService, Services.SelectionStateService>();
        serviceCollection.AddSingleton<Database.Services.Interfaces.IScriptService, Database.Services.ScriptService>();
        serviceCollection.AddSingleton<ITableSchemaCacheService, TableSchemaCacheService>();
        serviceCollection.AddSingleton<Database.Services.Interfaces.IDatabaseModelService, Database.Services.DatabaseModelService>();

        // Table builders and scripting providers are registered per database platform, one pair
        // for SQL Server and one for Oracle.
        serviceCollection.AddSingleton<EldeTia.Database.Builder.IMicrosoftTableBuilder, EldeTia.SqlServer.Database.MicrosoftTableBuilder>();
        serviceCollection.AddSingleton<Database.IMicrosoftScriptingProvider, MicrosoftScriptingProvider>();
        serviceCollection.AddSingleton<Database.IOracleScriptingProvider, OracleScriptingProvider>();
        serviceCollection.AddSingleton<EldeTia.Database.Builder.IOracleTableBuilder, OracleTableBuilder>();

        // Two implementations share IHashDiscoveryService. Resolving
        // IEnumerable<IHashDiscoveryService> yields both, Oracle first, while resolving a single
        // IHashDiscoveryService returns the last one registered, the Microsoft one.
        serviceCollection.AddSingleton<IHashDiscoveryService, OracleHashDiscoveryService>();
        serviceCollection.AddSingleton<IHashDiscoveryService, MicrosoftHashDiscoveryService>();

        serviceCollection.AddSingleton<ILiteDbService, LiteDbService>();
        serviceCollection.AddSingleton<IDeploymentHistoryQueryService, DapperDeploymentHistoryQueryService>();

        serviceCollection.AddSingleton<Client.Services.Interfaces.IDatabaseService, DatabaseService>();
        serviceCollection.AddSingleton<Client.Services.Interfaces.ITableSchemaValidationService, TableSchemaValidationService>();
        serviceCollection.AddSingleton<ITemplatePreloadService, Services.TemplatePreloadService>();
        serviceCollection.AddSingleton<IWorkspaceFileChangeService, Client.Services.WorkspaceFileChangeService>();
        serviceCollection.AddSingleton<IFolderPatternService, Client.Services.FolderPatternService>();
        serviceCollection.AddSingleton<IMCPServerService, MCPServerService>();
        serviceCollection.AddSingleton<IComponentExtractionService, ComponentExtractionService>();
        serviceCollection.AddSingleton<IComponentQueryService, ComponentQueryService>();
        serviceCollection.AddSingleton<IComponentDraftService, ComponentDraftService>();
        serviceCollection.AddSingleton<ICloneDraftService, CloneDraftService>();
        serviceCollection.AddSingleton<IComponentComparisonService, ComponentComparisonService>();
        serviceCollection.AddSingleton<IScriptExecutionService, ScriptExecutionService>();
        serviceCollection.AddSingleton<IComponentDependencyService, ComponentDependencyService>();
        serviceCollection.AddSingleton<Database.Services.Interfaces.IDeploymentService, Database.Services.DeploymentService>();

        // These two view models are transient, so each resolution creates a fresh instance instead
        // of sharing one.
        serviceCollection.AddTransient<ViewModels.SplashScreenViewModel>();
        serviceCollection.AddTransient<ViewModels.MainViewModel>();
    }
}
