using System.ComponentModel;

namespace EldeTia.Common;

/// <summary>
/// Description attributes hold display text, which may differ from the name, as in "Work Item".
/// </summary>
public enum VersionOption
{
    [Description("Date")]
    DATE,
    [Description("Label")]
    LABEL,
    [Description("Commit")]
    COMMIT,
    [Description("ChangeSet")]
    CHANGESET,
    [Description("Work Item")]
    WORKITEM,
    [Description("Task Id")]
    TASKID,
    [Description("Basket")]
    BASKET
}

/// <summary>
/// None is zero, so an unset value is None.
/// </summary>
public enum ActivityVendor
{
    None,
    Azure,
    Git,
    Jira
}

/// <summary>
/// Microsoft is zero and therefore the default value.
/// </summary>
public enum DatabaseVendor
{
    Microsoft,
    Oracle,
}

/// <summary>
/// VALID is zero, so default(ValidStatus) reads as VALID, not UNKNOWN.
/// </summary>
public enum ValidStatus
{
    VALID,
    INVALID,
    UNKNOWN,
    WARNING
}

public enum TemplatesType
{
    [Description("Data Template")]
    Data,
    [Description("Object Template")]
    Object,
    [Description("Views Template")]
    Views,
    [Description("Documentation Template")]
    Documentation
}

/// <summary>
/// Values are implicit ordinals; reordering or inserting members changes any stored numbers.
/// </summary>
public enum Authentication
{
    /// <summary>
    /// Windows Authentication.
    /// </summary>
    [Description("Windows Authentication")]
    Windows,

    /// <summary>
    /// Password Authentication.
    /// </summary>
    [Description("Password Authentication")] Password,

    /// <summary>
    /// Git Authentication.
    /// </summary>
    [Description("Git Authentication")] Git,

    /// <summary>
    /// Api Key Authentication.
    /// </summary>
    [Description("Api Key Authentication")]
    ApiKey,

    /// <summary>
    /// Single Sign On Authentication.
    /// </summary>
    [Description("Single Sign On Authentication")] SingleSignOn,

    /// <summary>
    /// Managed Identity Authentication.
    /// </summary>
    [Description("Managed Identity Authentication")]
    AzureManagedIdentity,

    /// <summary>
    /// Interactive Authentication.
    /// </summary>
    [Description("Interactive Authentication")] AzureInteractive,

    /// <summary>
    /// Personal Access Token.
    /// </summary>
    [Description("Personal Access Token")] PersonalAccessToken,

    /// <summary>
    /// Integrated Security.
    /// </summary>
    [Description("Integrated Security")] IntegratedSecurity,

    /// <summary>
    /// Kerberos.
    /// </summary>
    [Description("Kerberos")] Kerberos,

    /// <summary>
    /// Azure Service Principal.
    /// </summary>
    [Description("Service Principal")] AzureServicePrincipal
}
