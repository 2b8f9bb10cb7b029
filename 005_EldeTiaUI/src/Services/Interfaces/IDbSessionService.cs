using System.Collections.Generic;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using System.Threading.Tasks;
using EldeTia.UI.Models;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Interface for <see cref="DatabaseSessionService"/>
    /// </summary>
    public interface IDbSessionService
    {
        /// <summary>
        /// Gets the database session model.
        /// </summary>
        /// <value>The database session model.</value>
        DatabaseSessionModel DatabaseSessionModel { get; }

        /// <summary>
        /// Gets the database properties.
        /// </summary>
        /// <value>The database properties.</value>
        DatabaseProperties DatabaseProperties { get; }

        /// <summary>
        /// Gets the database vendors.
        /// </summary>
        /// <value>The database vendors.</value>
        List<DatabaseVendor> DatabaseVendors { get; }

        /// <summary>
        /// Saves the database properties async.
        /// </summary>
        void SaveDatabasePropertiesAsync();

        /// <summary>
        /// Shows the database session dialog async.
        /// </summary>
        /// <param name="execitionMode">if set to <c>true</c> [execition mode].</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        Task<bool> ShowDatabaseSessionDialogAsync(bool execitionMode = false);

        /// <summary>
        /// Closes the database session.
        /// </summary>
        /// <param name="dbSession">The database session.</param>
        void CloseDatabaseSession(IDatabaseSession dbSession);
    }
}
