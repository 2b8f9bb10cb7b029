using System;
using System.ComponentModel;

namespace EldeTia.Foundation
{
	// Types of how a script can be loaded	
	public enum ReversalMode
	{
		None,
		Package,
		Directory
	}

	// Types of actions a script can use
	public enum CommitMode
	{
		/// <summary>
		/// COMMIT is pinned to zero, so it is the default value of an unset field.
		/// </summary>
		COMMIT=0,
		ROLLBACK
	}

	// How to handle scripts that are in error
	public enum ExecutionType
	{
		/// <summary>
		/// Stopping on error is the zero default.
		/// </summary>
		STOP_ON_ERROR=0,
		CONTINUE_ON_ERROR
	}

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

	// Oracle connection methods
	public enum OracleConnectionType
	{
		[Description("Basic")] Basic,
		[Description("Cloud")] Cloud,
		[Description("Custom")] Custom,
		[Description("Data Source")] DataSource
	}
}
