/*
 * Finds out, once per process, which optional columns (START_TIME, END_TIME, STATUS) the audit
 * table has. It does this by splitting the audit table name into database, schema and table and
 * reading INFORMATION_SCHEMA.COLUMNS through the supplied session. Callers reach the one shared
 * object through Instance, call Initialize, and then read the Has...Column flags. The flags stay
 * false until a lookup succeeds.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.CmdLine
{
    /// <summary>
    /// Sealed, with a private constructor, so Instance is the only way to get an object and every
    /// caller sees the same flags.
    /// </summary>
    public sealed class DatabaseHelper
    {
        #region Private Properties
        private static readonly ILogger Logger = LogManager.GetLogger("ADS");
        /// <summary>
        /// Guards only the lazy creation in Instance, not the work done by Initialize.
        /// </summary>
        private static readonly object Padlock = new object();
        private static DatabaseHelper _instance = null;
        /// <summary>
        /// Set only after the column query succeeds. A failed attempt leaves it false, so a later
        /// call retries the lookup.
        /// </summary>
        private bool _initialized;
        #endregion

        #region Constructor
        private DatabaseHelper() { }

        /// <summary>
        /// Gets the singleton database helper
        /// </summary>
        public static DatabaseHelper Instance
        {
            get
            {
                // Taking the lock before the null check means two threads that both see null
                // cannot each create their own object.
                lock (Padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new DatabaseHelper();
                    }
                    return _instance;
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Once a lookup has succeeded, later calls return at once, even with a different session
        /// or table name, so the first successful table name wins.
        /// </summary>
        public void Initialize(IDatabaseSession session, string auditTableName)
        {
            if (_initialized)
            {
                return;
            }

            // Stored before the try, so the name is kept and used in the warning even when the
            // lookup fails.
            AuditTableName = auditTableName;

            try
            {
                string schemaName = string.Empty;
                string tableName = AuditTableName;
                string databaseName = string.Empty;

                // One part is a bare table name. With two parts the first is used as TABLE_SCHEMA.
                // With three parts the first names the database whose INFORMATION_SCHEMA is read.
                // For example, "[Db].[dbo].[Audit]" gives databaseName "Db", schemaName "dbo" and
                // tableName "Audit". With four or more parts, tableName stays the whole unstripped
                // string.
                string[] auditTableParts = AuditTableName.Split(new char[] { '.' });

                if (auditTableParts.Length == 1)
                {
                    tableName = auditTableParts[0].Replace("[", string.Empty).Replace("]", string.Empty);
                }
                if (auditTableParts.Length == 2)
                {
                    schemaName = auditTableParts[0].Replace("[", string.Empty).Replace("]", string.Empty);
                    tableName = auditTableParts[1].Replace("[", string.Empty).Replace("]", string.Empty);
                }
                if (auditTableParts.Length == 3)
                {
                    databaseName = auditTableParts[0].Replace("[", string.Empty).Replace("]", string.Empty);
                    schemaName = auditTableParts[1].Replace("[", string.Empty).Replace("]", string.Empty);
                    tableName = auditTableParts[2].Replace("[", string.Empty).Replace("]", string.Empty);
                }

                var builder = new StringBuilder();
                // Each SUM counts the rows whose COLUMN_NAME matches one column name, giving 1
                // when the column exists and 0 when it does not.
                builder.Append("SELECT SUM(CASE COLUMN_NAME WHEN 'START_TIME' THEN 1 ELSE 0 END), SUM(CASE COLUMN_NAME WHEN 'END_TIME' THEN 1 ELSE 0 END), SUM(CASE COLUMN_NAME WHEN 'STATUS' THEN 1 ELSE 0 END) ");

                if (string.IsNullOrWhiteSpace(databaseName))
                {
                    // Single quotes in the name are doubled, so a name like O'Log becomes 'O''Log'
                    // and stays inside the string literal.
                    builder.Append("FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + tableName.Replace("'", "''") + "' ");
                }
                else
                {
                    builder.Append("FROM [" + databaseName + "].INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + tableName.Replace("'", "''") + "' ");
                }
                
                // Without a schema, same-named tables in different schemas each give a row, and
                // only the first row is read below.
                if (!string.IsNullOrWhiteSpace(schemaName))
                {
                    builder.Append("AND TABLE_SCHEMA = '" + schemaName.Replace("'", "''") + "' ");
                }
                // If no table matches, the query returns no rows. Rows[0] then throws, the catch
                // logs a warning, and all three flags stay false.
                builder.Append("GROUP BY TABLE_NAME");

                var ds = session.ExecuteQuery(builder.ToString());

                // Values above zero mean the column exists. A count of 2 from two matching schemas
                // also counts as present.
                HasStartDateTimeColumn = Convert.ToInt32(ds.Tables[0].Rows[0][0]) > 0;
                HasEndDateTimeColumn = Convert.ToInt32(ds.Tables[0].Rows[0][1]) > 0;
                HasStatusColumn = Convert.ToInt32(ds.Tables[0].Rows[0][2]) > 0;

                _initialized = true;
            }
            catch (Exception ex)
            {
                // The exception is logged rather than rethrown, so callers go on with every flag
                // false.
                Logger.LogWarning(ex, "Failed to verify if status and start_date columns exists on '" + AuditTableName + "'");
            }
        }
        #endregion

        #region Public Properties
        public string AuditTableName { get; private set; }

        public bool HasStartDateTimeColumn { get; private set; }

        public bool HasEndDateTimeColumn { get; private set; }

        public bool HasStatusColumn { get; private set; }
        #endregion
    }
}
