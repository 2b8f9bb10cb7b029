/*
 * References a fixed set of types from the runtime, Microsoft.Extensions (configuration,
 * dependency injection, file providers, file globbing, logging, options, primitives),
 * Newtonsoft.Json and Serilog, each by one typeof expression in a single internal static method.
 * Resolving a type through typeof needs the assembly that defines it, so running the method brings
 * those assemblies into the process up front. The method keeps no state and returns nothing, and
 * it can run any number of times.
 */
using System;
using System.Collections.Generic;

//The following link explains why this is a step you should take with any project hosting or loading
//a dll at runtime:  https://github.com/dotnet/corefx/issues/19294
public static class LoadAssembliesOnStartup
{
    // The goal of this function is simply for us to acknowledge all the classes we use from a .dll
    // by calling them, ONCE. This is because .NET is going to "optimize" any class we don't
    // use, when our .dll is loaded up at executing.
    internal static void LoadTypesOnStartup()
    {
		// Only the typeof expression matters here; the local that receives it is never read again,
		// so its name has no effect.
		Type catel_windows_controls_BeginEditEventArgs = typeof(System.ComponentModel.BeginEditEventArgs);
		Type catel_windows_controls_AsyncIteratorMethodBuilder = typeof(System.Runtime.CompilerServices.AsyncIteratorMethodBuilder);
		// Configuration types come from several assemblies, which is why more than one is listed
		// for this group.
		Type catel_extensions_configuration_ChainedBuilderExtensions = typeof(Microsoft.Extensions.Configuration.ChainedBuilderExtensions);
		Type catel_extensions_configuration_ConfigurationExtensions = typeof(Microsoft.Extensions.Configuration.ConfigurationExtensions);
		Type catel_extensions_configuration_ConfigurationBinder = typeof(Microsoft.Extensions.Configuration.ConfigurationBinder);
		Type catel_extensions_configuration_EnvironmentVariablesExtensions = typeof(Microsoft.Extensions.Configuration.EnvironmentVariablesExtensions);
		Type catel_extensions_configuration_FileConfigurationExtensions = typeof(Microsoft.Extensions.Configuration.FileConfigurationExtensions);
		Type catel_extensions_configuration_JsonConfigurationExtensions = typeof(Microsoft.Extensions.Configuration.JsonConfigurationExtensions);
		// One type from an assembly is enough to reference that assembly, so supporting a new
		// library takes one more line with a type it defines.
		Type catel_extensions_injection_DefaultServiceProviderFactory = typeof(Microsoft.Extensions.DependencyInjection.DefaultServiceProviderFactory);
		Type catel_extensions_injection_ServiceCollectionServiceExtensions = typeof(Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions);
		// The full namespace is written out on each line, so none of these lines rely on the using
		// directives above.
		Type catel_extensions_logging_CollectionExtensions = typeof(System.Collections.Generic.CollectionExtensions);
		Type catel_extensions_logging_NotFoundDirectoryContents = typeof(Microsoft.Extensions.FileProviders.NotFoundDirectoryContents);
		Type catel_extensions_logging_PhysicalFileProvider = typeof(Microsoft.Extensions.FileProviders.PhysicalFileProvider);
		Type catel_extensions_logging_FilePatternMatch = typeof(Microsoft.Extensions.FileSystemGlobbing.FilePatternMatch);
		Type catel_extensions_logging_LoggingServiceCollectionExtensions = typeof(Microsoft.Extensions.DependencyInjection.LoggingServiceCollectionExtensions);
		Type catel_extensions_logging_EventId = typeof(Microsoft.Extensions.Logging.EventId);
		Type catel_extensions_logging_OptionsServiceCollectionExtensions = typeof(Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions);
		Type catel_extensions_logging_OptionsConfigurationServiceCollectionExtensions = typeof(Microsoft.Extensions.DependencyInjection.OptionsConfigurationServiceCollectionExtensions);
		Type catel_extensions_logging_CancellationChangeToken = typeof(Microsoft.Extensions.Primitives.CancellationChangeToken);
		// Local names keep their own grouping, which need not match the namespace of the
		// referenced type.
		Type catel_extensions_logging_RegistryAccessRule = typeof(System.Security.AccessControl.RegistryAccessRule);
		Type catel_extensions_logging_ConstructorHandling = typeof(Newtonsoft.Json.ConstructorHandling);
		// Serilog is covered through its static Log class and through its sink, app settings and
		// configuration extension classes.
		Type catel_extensions_logging_Log = typeof(Serilog.Log);
		Type catel_extensions_logging_LoggerSinkConfigurationExtensions = typeof(Serilog.LoggerSinkConfigurationExtensions);
		Type catel_extensions_logging_AppSettingsLoggerConfigurationExtensions = typeof(Serilog.AppSettingsLoggerConfigurationExtensions);
		Type catel_extensions_logging_ConfigurationLoggerConfigurationExtensions = typeof(Serilog.ConfigurationLoggerConfigurationExtensions);
	}
}
