using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Catel.Logging;
using EldeTia.Database;
using EldeTia.Database.Template;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Core.Scripting.Helpers {
    public static class OracleScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process the setups required before a script runs
        /// </summary>
        /// <param name="setups">The list of setups</param>
        /// <param name="conn">A connection</param>
        public static void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
        {
            ProcessSetups(null, setups, conn);
        }

        /// <summary>
        /// Process the setups required before a script runs
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="setups">The list of setups</param>
        /// <param name="conn">A connection</param>
        public static void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
        {
            // The cast throws for a non-Oracle connection before any setup runs.
            var connection = (OracleConnection)conn;

            foreach (var setup in setups)
            {
                // A setup can run against the live connection at build time, be copied into the
                // script at deploy time, or both. Build-time steps run in list order, and a
                // failing step throws and stops the steps after it.
                if (setup.BuildTime)
                {
                    var cmd = new OracleCommand
                    {
                        CommandText = setup.Setup,
                        CommandType = CommandType.Text,
                        Connection = connection
                    };

                    cmd.ExecuteNonQuery();
                }

                if (setup.DeployTime && writer != null)
                {
                    // Each line is trimmed before writing, so indentation inside the setup text is
                    // lost. A blank line follows each deploy-time setup.
                    var lines = Regex.Split(setup.Setup, "\r\n|\r|\n");
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line.Trim());
                    }

                    writer.WriteLine(String.Empty);
                }
            }
        }

        /// <summary>
        /// Process the tear downs required after a script runs
        /// </summary>
        /// <param name="teardowns">The list of tear downs</param>
        /// <param name="conn">A connection</param>
        public static void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
        {
            ProcessTearDowns(null, teardowns, conn);
        }

        /// <summary>
        /// Process the tear downs required after a script runs
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="teardowns">The list of tear downs</param>
        /// <param name="conn">A connection</param>
        public static void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
        {
            var connection = (OracleConnection)conn;

            foreach (var teardown in teardowns)
            {
                if (teardown.BuildTime)
                {
                    var cmd = new OracleCommand
                    {
                        CommandText = teardown.TearDown,
                        CommandType = CommandType.Text,
                        Connection = connection
                    };

                    cmd.ExecuteNonQuery();
                }

                if (teardown.DeployTime && writer != null)
                {
                    var lines = Regex.Split(teardown.TearDown, "\r\n|\r|\n");
                    bool containsLines = false;
                    // Regex.Split always returns at least one element, so this check is always
                    // true and a blank line is always written.
                    foreach (var line in lines)
                    {
                        containsLines = true;
                        writer.WriteLine(line.Trim());
                    }

                    if (containsLines)
                    {
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}
