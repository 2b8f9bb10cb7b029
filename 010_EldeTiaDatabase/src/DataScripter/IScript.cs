/*
 * Contract for objects that write SQL for a Component through an ISqlWriter over a connection,
 * with delete and cancellation options, and that list the components it references.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using EldeTia.Data.Model;

namespace EldeTia.Database.DataScripter
{
	public interface IScript
	{
		void Initialize(IDbConnection conn);
		void GenerateScript(ISqlWriter writer, Component itemComponent, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken);
		/// <summary>
		/// Same as the other overload apart from the extra isRollback flag.
		/// </summary>
		void GenerateScript(ISqlWriter writer, Component itemComponent, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollback, CancellationToken cancellationToken);

		List<Component> GetReferences(Component component, IDbConnection conn);
		void GetGlobalTempTableScript(ISqlWriter writer);
	}
}
