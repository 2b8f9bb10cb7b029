/*
 * Contract for acting on a list of script items within a database session: deploying them under a
 * commit mode and returning a summary, or generating script items under a path, optionally as a
 * named, versioned package.
 */
using EldeTia.Database.Model;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Common.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services.Interfaces
{
    public interface IDeploymentService
    {
        /// <summary>
        /// The statement timeout defaults to -1 when the caller passes none.
        /// </summary>
        DeploymentSummary DeployScripts(List<IScriptItem> scriptsItems, IDatabaseSession databaseSession, CommitMode commitMode, ILogger logger, string eventNamespace, CancellationToken cancellationToken, int statementTimeout = -1);
        
        /// <summary>
        /// Callers may pass a collection as failures to take part in generation; it defaults to
        /// null.
        /// </summary>
        List<DatabaseScriptItem> GenerateScripts(string path, 
            List<IScriptItem> scriptsItems, 
            IDatabaseSession databaseSession,
            string eventNamespace,
            ILogger logger,
            ScriptMode scriptMode,
            CancellationToken cancellationToken,
            ICollection<string>? failures = null);

        /// <summary>
        /// Takes the same inputs as GenerateScripts plus a package name and version.
        /// </summary>
        List<DatabaseScriptItem> GeneratePackage(string path,
            string name,
            string version,
            List<IScriptItem> scriptsItems,
            IDatabaseSession databaseSession,
            string eventNamespace,
            ILogger logger,
            ScriptMode scriptMode,
            CancellationToken cancellationToken,
            ICollection<string>? failures = null);
    }
}
