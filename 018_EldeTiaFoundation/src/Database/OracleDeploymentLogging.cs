using System;
using System.Collections.Generic;

using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System.Text.RegularExpressions;
using System.IO;

using Catel.Logging;

namespace EldeTia.Foundation.Database
{
	/// <summary>
	/// This class helps emit log messages and record statistics for Oracle statements.
	/// The following is an example of such class used during deployment:
	/// 
	/// private void ConnectionContext_InfoMessage(Oracle.ManagedDataAccess.Client.OracleCommand cmd, OracleInfoMessageEventArgs e)
	/// {
	///		m_oracleLogging.ConnectionContext_InfoMessage(cmd, e);
	/// }
	/// 
	/// </summary>
	public class OracleDeploymentLogging
	{
		#region Constructors
		public OracleDeploymentLogging()
		{
			m_logger = LogManager.GetLogger(typeof(DeploymentLogType));
		}

		public OracleDeploymentLogging(ILog logger)
		{
			m_logger = logger;
		}
		#endregion

		#region Public Events
		public delegate void LogHandler(String message);

		public event LogHandler Log;
		#endregion

		#region Public Properties
		public DeploymentSummary DeploymentSummary
		{
			get { return m_deploySummary; }
			set { m_deploySummary = value; }
		}
		#endregion

		#region Private methods
		#region The ADO.NET code to extract messages from Oracle
		internal static List<String> FlushOracleMessages(OracleConnection conn)
		{
			List<String> oracleMesg = new List<String>();
			const String sql = 
				@"BEGIN 
					pkg_Common.pr_GetMessageQueue(:Message, :nTotal);
			   END;";

			// Output associative array of up to 8 entries, each bound at 32000 characters; the
			// procedure returns at most this many messages per call.
			OracleParameter p_MessageArray = new OracleParameter
			{
				OracleDbType = OracleDbType.Varchar2,
				Direction = System.Data.ParameterDirection.Output,
				CollectionType = OracleCollectionType.PLSQLAssociativeArray,
				Value = "",
				Size = 8,
				ArrayBindSize = new int[8],
			};

			for (int i = 0; i < 8; i++)
			{
				p_MessageArray.ArrayBindSize[i] = 32000;
			}

			// Sent in as the array capacity (8) and read back as the count actually filled, so it
			// must match Size above.
			OracleParameter p_nTotal = new OracleParameter
			{
				OracleDbType = OracleDbType.Decimal,
				Direction = System.Data.ParameterDirection.InputOutput,
				Value = 8,
			};

			using (OracleCommand cmd = new OracleCommand(sql, conn)
			{
				CommandType = System.Data.CommandType.Text,
			})
			{
				OracleParameter orl_MessageArray = cmd.Parameters.Add(p_MessageArray);	//'collection' type parameters could only be specified by ordinals
				OracleParameter orl_nTotal = cmd.Parameters.Add(p_nTotal);

				int ret = cmd.ExecuteNonQuery();
				// The procedure overwrites nTotal with the number of messages returned in this
				// batch; zero means the queue is drained and ends the loop.
				int nTotal = ((OracleDecimal)p_nTotal.Value).ToInt32();

				while (nTotal > 0)
				{
					for (int i = 0; i < nTotal; i++)
					{
						var orl_Message = p_MessageArray.Value as OracleString[];
						if (orl_Message != null)
							oracleMesg.Add(orl_Message[i].Value);
					}
					// Each call dequeues the next batch, so calls repeat until an empty batch
					// comes back.
					ret = cmd.ExecuteNonQuery();
					nTotal = ((OracleDecimal)p_nTotal.Value).ToInt32();
				}
				p_nTotal.Dispose();
				p_MessageArray.Dispose();
			}
			return oracleMesg;
		}
		#endregion

		public void Flush(OracleConnection conn)
		{
			// A null connection logs nothing and leaves the summary unchanged.
			if(conn != null)
			{
				var mesgList = OracleDeploymentLogging.FlushOracleMessages(conn);
				foreach(String mesg in mesgList)
				{
					if(mesg != null)
					{
						// Counts are collected only when a summary is set; the line is still
						// logged either way.
						if(DeploymentSummary != null 
							&& mesg.Contains(" row(s) of ") 
							&& mesg.Contains(" inserted ")
							&& mesg.Contains(" updated,") )
						{
							// The table name is taken as the text before the first space and is
							// then inserted unescaped into the pattern below.
							string tableName = mesg.Substring(0, mesg.IndexOf(' '));

							TableSummary tblSummary = DeploymentSummary.GetTableSummary(tableName);
							// The captured groups come back after the text before the match
							// (index 0), so the inserted, updated and deleted counts sit at
							// indexes 1 to 3; the total processed is matched but not captured.
							// Example: "T 5 of 10 row(s) of T inserted, 4 updated, 1 deleted."
							// adds 5, 4 and 1 to Inserted, Updated and Deleted.
							String[] split = Regex.Split(mesg,
															@"([0-9]+)\s+of\s+[0-9]+\s+row\(s\)\s+of " + tableName + @"\s+inserted,\s+([0-9]+)\s+updated,\s+([0-9]+)\s+deleted\.");
							int i = 0;
							foreach (var s in split)
							{
								int v;
								if (int.TryParse(s, out v))
								{
									// Pieces that are not numbers, for example leading text
									// before "of", are skipped but still counted.
									switch (i)
									{ 
											//0 the text before the match
											//1 is the inserted
											//2 is the updated
											//3 is the deleted
										case 1:
											tblSummary.Inserted += v;
											break;
										case 2:
											tblSummary.Updated += v;
											break;
										case 3:
											tblSummary.Deleted += v;
											break;
									}
								}
								i++;
							}
						}

						if (mesg.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
						{
							m_logger.Error(mesg);
						}
						else if (mesg.StartsWith("Warning", StringComparison.OrdinalIgnoreCase))
						{
							m_logger.Warning(mesg);
						}
						else if (mesg.StartsWith("Debug", StringComparison.OrdinalIgnoreCase))
						{
							m_logger.Debug(mesg);
						}
						else 
						{
							m_logger.Info(mesg);
						}

					}
				}
			}
		}

		protected void OnLog(String message)
		{
			if (Log != null)
			{
				Log(message);
			}
		}

		/// <summary>
		/// Queued server messages are flushed first so they are logged before the lines of this
		/// info message.
		/// </summary>
		public void ConnectionContext_InfoMessage(object sender, OracleInfoMessageEventArgs e)
		{
			OracleCommand cmd = sender as OracleCommand;
			if (cmd != null)
			{
				if (cmd.Connection != null)
				{
					Flush(cmd.Connection);
				}
			}

			using (StringReader rd = new StringReader(e.Message))
			{
				while (true)
				{
					String mesg = rd.ReadLine();

					if (null == mesg)
						break;

					// Package creation marker lines are skipped and never logged or raised.
					if (mesg.StartsWith("<!--<CreatePackage>-->"))
					{
						continue;
					}

					// Only errors and plain information lines raise the Log event; warning and
					// debug lines are only logged.
					if (mesg.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
					{
						m_logger.Error(mesg);
						OnLog(mesg);
					}
					else if (mesg.StartsWith("Warning", StringComparison.OrdinalIgnoreCase))
					{
						m_logger.Warning(mesg);
					}
					else if (mesg.StartsWith("Debug", StringComparison.OrdinalIgnoreCase))
					{
						m_logger.Debug(mesg);
					}
					else
					{
						m_logger.Info(mesg);
						OnLog(mesg);
					}
				}
			}
		}
		#endregion

		#region Private members
		private readonly ILog m_logger;

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private DeploymentSummary m_deploySummary = null;
		#endregion

	}
}
