namespace EldeTia.Database.ObjectScripter;

/// <summary>How an object template's schema objects are scripted, as its options set it.</summary>
public sealed class ScripterOptions
{
    public bool Permissions { get; set; }

    public bool NoCollation { get; set; }

    public bool AnsiPadding { get; set; }

    public bool Indexes { get; set; }

    public string LineFormatting { get; set; }

    public bool IncludeDatabaseContext { get; set; }

    public string ServerVersion { get; set; }

    public bool CreateOrAlter { get; set; }

    /// <summary>Oracle: whether DBMS_OUTPUT is switched on for the script.</summary>
    public bool ServerOutput { get; set; }
}
