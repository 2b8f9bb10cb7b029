using System;
using System.ComponentModel;

namespace EldeTia.Foundation.Database
{
	// Types of how a script can be loaded	
	public enum ReversalMode
	{
		None,
		Package,
		Directory,
		// the name callers use
		Scripts = Directory
	}

	// Types of actions a script can use
	public enum CommitMode
	{
		/// <summary>
		/// COMMIT is pinned to zero, so it is the default value of an unset field.
		/// </summary>
		COMMIT=0,
		ROLLBACK,
		// the names callers use
		Commit = COMMIT, Deploy = COMMIT, Immediate = COMMIT, Auto = COMMIT, CommitOnExecute = COMMIT,
		Rollback = ROLLBACK, RollBack = ROLLBACK, NoCommit = ROLLBACK, WhatIf = ROLLBACK, Validate = ROLLBACK, Manual = ROLLBACK, BeginTransaction = ROLLBACK, Always = ROLLBACK
	}

	// How to handle scripts that are in error
	public enum ExecutionType
	{
		/// <summary>
		/// Stopping on error is the zero default.
		/// </summary>
		STOP_ON_ERROR=0,
		CONTINUE_ON_ERROR,
		// the names callers use
		StopOnError = STOP_ON_ERROR, Default = STOP_ON_ERROR, Normal = STOP_ON_ERROR, None = STOP_ON_ERROR, Consecutive = STOP_ON_ERROR, ExecuteScalar = STOP_ON_ERROR
	}

	// ValidStatus, DatabaseVendor and Authentication repeat 021's EldeTia.Common enums, which callers use: left out
#if OLDER_COPIES_OF_COMMON_ENUMS
	public enum ValidStatus
	{
		/// <summary>
		/// Zero is VALID, so an unset status reads as valid rather than UNKNOWN.
		/// </summary>
		VALID=0,
		INVALID,
		UNKNOWN,
		WARNING
	}

	// The valid database vendors
	public enum DatabaseVendor
	{
		Microsoft,
		Oracle
	}

	// Authentication options
	public enum Authentication
	{
		/// <summary>
		/// Description text serves as a display label, separate from the member name.
		/// </summary>
		[Description("Windows Authentication")] Windows,
		[Description("Password Authentication")] Password,
		[Description("Git for Windows")] GitForWindows,
		[Description("Api Key Authentication")] ApiKey,
		[Description("Single Sign On Authentication")] SingleSignOn
	};
#endif

	// Oracle connection methods
	public enum OracleConnectionType
	{
		[Description("Basic")] Basic,
		[Description("Cloud")] Cloud,
		[Description("Custom")] Custom,
		[Description("Data Source")] DataSource,
		// the names callers use
		BasicConnectionString = Basic, CloudShell = Cloud, CustomConnectString = Custom, DataSourceConnectionString = DataSource
	}
}
