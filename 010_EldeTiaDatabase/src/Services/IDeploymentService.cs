/*
 * Contract for running script items through a database session and for building snapshot outputs
 * from them. Every method takes a logger, an event namespace and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;

namespace EldeTia.Database.Services
{
	using EldeTia.Core.Models.Interfaces;
	using EldeTia.Database.Model;
	using EldeTia.Foundation;
	using EldeTia.Foundation.Database.Interfaces;
	using Microsoft.Extensions.Logging;

    public interface IDeploymentService
    {
	    /// <summary>
	    /// Returns a bool result; the CommitMode value is passed in alongside the session.
	    /// </summary>
	    bool DeployScripts(List<IScriptItem> scriptsItems, IDatabaseSession databaseSession, CommitMode commitMode, ILogger logger, string eventNamespace, CancellationToken cancellationToken);
	    /// <summary>
	    /// The package methods take a name and version beyond what the plain snapshot methods take.
	    /// </summary>
	    List<DatabaseScriptItem> GenerateSnapshotPackage(string path, string name, string version, List<IScriptItem> scriptsItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, CancellationToken cancellationToken);
	    /// <summary>
	    /// Takes exactly the same parameters as GenerateSnapshotPackage.
	    /// </summary>
	    List<DatabaseScriptItem> GenerateReversalSnapshotPackage(string path, string name, string version, List<IScriptItem> scriptsItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, CancellationToken cancellationToken);
	    /// <summary>
	    /// Takes only a path, with no name or version, unlike the package methods.
	    /// </summary>
	    List<DatabaseScriptItem> GenerateSnapshot(string path, List<IScriptItem> scriptsItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, CancellationToken cancellationToken);
	    /// <summary>
	    /// Same parameters as GenerateSnapshot, with the path parameter named outputDirectory.
	    /// </summary>
	    List<DatabaseScriptItem> GenerateReversalSnapshot(string outputDirectory, List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, CancellationToken cancellationToken);
	}
}
