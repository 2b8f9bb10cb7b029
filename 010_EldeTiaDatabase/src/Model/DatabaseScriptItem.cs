using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Repository.Model;

namespace EldeTia.Database.Model;

/// <summary>One script a deployment package or reversal holds: its component, its file and its place in the run.</summary>
public sealed class DatabaseScriptItem
{
    public SqlComponent Component { get; set; }

    /// <summary>Where the script file was written.</summary>
    public string FilePath { get; set; }

    /// <summary>The file's path inside the package: category, then file name.</summary>
    public string RelativePath { get; set; }

    public ScriptMetadata ScriptMetadata { get; set; }

    public int Sequence { get; set; }

    /// <summary>Whether the component was missing from the database when its script was generated.</summary>
    public bool NotFound { get; set; }

    /// <summary>The scripter that generated the script, kept to script it again.</summary>
    public IScript Script { get; set; }
}
