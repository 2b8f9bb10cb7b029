using EldeTia.Common.Extensions;
using EldeTia.Common;
using System;
using System.Collections.Generic;
using System.Text;

namespace EldeTia.Oracle
{
	/// <summary>
	/// Provides common operations for a connection to a specific connection model.
	/// </summary> 
	public abstract class OracleBaseDatabaseSession
    {
        /// <summary>
        /// Matched against a line with all spaces removed and upper-cased, so "set serveroutput
        /// on;" is also skipped. These lines are only dropped outside BEGIN blocks and CREATE
        /// bodies.
        /// </summary>
        private static readonly List<string> IgnoredStatements = new List<string>()
        {
            "SETSERVEROUTPUTON;",
            "SETSERVEROUTPUTOFF;"
        };



        #region Fields

        /// <summary>
        /// SQL statement used to test the connection.
        /// </summary>
        protected readonly string TEST_SQL = "SELECT 1 FROM DUAL";

        /// <summary>
        /// _schemaName
        /// </summary>
        protected string _schemaName = string.Empty;

        #endregion

        public OracleBaseDatabaseSession(string connectionName, string applicationName = null)
        {
            this.ConnectionName = connectionName;
            this.ApplicationName = applicationName;
        }

        public DatabaseVendor DatabaseVendor { get { return DatabaseVendor.Oracle; } }

		/// <summary>
		/// Gets or sets the name of the database schema which owns the connections database objects.
		/// </summary>
		public string SchemaName { get { return this._schemaName; } set { this._schemaName = value; } }

        public string ApplicationName { get;  }
        public string ConnectionSummary { get; protected set; }
        public string ConnectionName { get; set; }

        #region Database access methods

		/// <summary>
		/// Parse a script file of multiple SQL statements into an array of individual SQL statements.
		/// <para/>
		/// The following rules apply.
		/// <list type="number">
		/// <item><description>The script can containt comments.<br/> e.g.   /* this is an example comment, it could be multi-line */</description></item>
		/// <item><description>The semi-colon is used to delimit multiple statements<br/> e.g <br/>     INSERT INTO TABLE_X (X) VALUES ('Y');<br/>     INSERT INTO TABLE_X (X) VALUES ('Z');<br/>     SELECT * FROM TABLE_X ;</description></item>
		/// <item><description>The semi-colon marks the end of the statement when not used to delimit multiple statements</description></item>
		/// <item><description>BEGIN ... END; blocks do not require a trailing '/' as they are self delimited.<br/> e.g.<br/>     BEGIN<br/>       INSERT INTO TABLE_X (X) VALUES ('Y');<br/>       INSERT INTO TABLE_X (X) VALUES ('Z');<br/>     END;<br/>     SELECT * FROM TABLE_X;</description></item>
		/// <item><description>BEGIN ... END; blocks can be nested to any level.<br/> e.g.<br/>     BEGIN<br/>       BEGIN<br/>         BEGIN<br/>           SELECT 'INNER-MOST' FROM DUAL;<br/>         END;<br/>         SELECT 'INNER' FROM DUAL;<br/>       END;<br/>       SELECT 'OUTER' FROM DUAL;<br/>     END;<br/>     SELECT 'OTHER' FROM DUAL;/></description></item>
		/// </list>
		/// </summary>
		/// <param name="script">The SQL multi-statement script to be parsed.</param>
		/// <returns>A string array of individual SQL statements.</returns>
		protected string[] GetScriptParts(string script)
        {
            var result = new List<string>();
            var chunk = new StringBuilder();
            int beginCount = 0;
            bool unterminatedStatement = false;
            bool declareSection = false;

            // Handles both CRLF and LF line endings. A lone CR does not split, so such a script
            // stays one line.
            var lines = script.Split(new string[]{ "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                // The trimmed copy is used only for detection. The untrimmed line is what gets
                // appended, so indentation is kept in the output.
                var nextLine = line.Trim();

                // Block BEGIN ... END
                // Begin count must be executed prior to detecting CREATE statements
                if (nextLine.Equals("BEGIN", System.StringComparison.OrdinalIgnoreCase))
                    beginCount += 1;

                // A top-level DECLARE section belongs to the block its BEGIN opens, so its ";" do
                // not end statements
                if (beginCount == 0 && nextLine.Equals("DECLARE", System.StringComparison.OrdinalIgnoreCase))
                    declareSection = true;

                // CREATE Statements that do not require a trailing '/' statement delimiter
                if (beginCount == 0 && nextLine.StartsWith("CREATE ", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The spaces around each keyword let "CREATE OR REPLACE PROCEDURE x" match.
                    // From here on, statements are only closed by a lone "/" line or by the end of
                    // the script.
                    if (nextLine.ContainsIgnoreCase(" PROCEDURE "))
                        unterminatedStatement = true;
                    else if (nextLine.ContainsIgnoreCase(" FUNCTION "))
                        unterminatedStatement = true;
                    else if (nextLine.ContainsIgnoreCase(" VIEW "))
                        unterminatedStatement = true;
                    else if (nextLine.ContainsIgnoreCase(" TRIGGER "))
                        unterminatedStatement = true;
                    else if (nextLine.ContainsIgnoreCase(" TABLE ") && (!nextLine.ContainsIgnoreCase("PRIVATE TEMPORARY TABLE")))
                        unterminatedStatement = true;
                }

                // Detect a lone statement delimiter
                if (nextLine.EndsWith("/") && (nextLine.Length == 1))
                {
                    // This line is a statement terminator
                    {
                        // Chunks that are empty or only whitespace are not emitted, so repeated
                        // "/" lines add no empty statements.
                        if (chunk.ToString().Trim().Length > 0)
                        {
                            result.Add(chunk.ToString());
                            chunk.Clear();
                        }

                        // Leaves CREATE mode so that later lines split on ";" again.
                        if (unterminatedStatement)
                            unterminatedStatement = false;
                    }
                }
                else
                {
                    // Lines starting with "--" are dropped only at top level. Inside a block or a
                    // CREATE body they are kept, because they are part of the code.
                    if ((! nextLine.StartsWith("--")) || (beginCount > 0) || unterminatedStatement)
                    {
                        // filter out unwanted lines
                        if (!unterminatedStatement && beginCount == 0)
                        {
                            if (OracleBaseDatabaseSession.IgnoredStatements.Contains(nextLine.Replace(" ", "").ToUpper()))
                                continue;
                        }

                        // This uses the untrimmed line, so ";" must be the very last character. A
                        // trailing space or comment keeps the statement open. TrimEnd removes
                        // every trailing ";", so "x;;" gives "x".
                        if ( line.EndsWith(";") && beginCount == 0 && (! unterminatedStatement) && (! declareSection))
                        {
                            chunk.Append(line.TrimEnd(new char[]{ ';' }));

							// This line is the end of a single terminated SQL statement
							result.Add(chunk.ToString());
                            chunk.Clear();
                        }
                        else
                        {
                            // This line is part of a SQL statement that is not terminated
                            chunk.Append(line);
                            // Appends a LF even when the script used CRLF.
                            chunk.Append("\n");
                        }

						// Only a line that is exactly "END;" closes a block. "END name;" or "END
						// IF;" leave the count unchanged.
						if (beginCount > 0 && nextLine.Trim().Equals("END;", System.StringComparison.OrdinalIgnoreCase))
                        {
                            beginCount -=1;
                            // Inside a CREATE body the block end does not flush. The text waits
                            // for the "/" terminator. A top-level block is emitted with its
                            // trailing ";" kept, while simple statements have it removed.
                            if (beginCount == 0 && (! unterminatedStatement))
                            {
                                // This line is the end of a non-terminated BEGIN ... END block
                                result.Add(chunk.ToString());
                                chunk.Clear();
                                declareSection = false;
                            }
                        }
                    }
                }
            }

            // Final check
            if (chunk.ToString().Trim().Length > 0)
            {
                // This line is the end of a non-terminated BEGIN ... END block
                result.Add(chunk.ToString());
                // Whatever is left unterminated at the end of the script is still returned as a
                // final statement.
                chunk.Clear();
            }

            // An empty script gives an empty array. A null script throws at Split.
            return result.ToArray();
        }

		#endregion
	}
}
