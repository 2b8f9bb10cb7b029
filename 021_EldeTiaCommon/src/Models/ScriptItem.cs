/*
 * Holds a script with its context and source path. OnError appends messages to Errors, which
 * always returns the same list instance.
 */
using EldeTia.Common.Models.Interfaces;

namespace EldeTia.Common.Models;

public class ScriptItem : IScriptItem
{
    public string Script { get; set; } = string.Empty;

    public string Context { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    private List<string> _errors = [];

    public string? TargetDatabaseExpression { get; set; }

    public List<string> Errors => _errors;

    public void OnError(string message)
    {
        _errors.Add(message);
    }
}
