/*
 * A script with its context, target database expression and file path, plus an Errors list and an
 * OnError method for messages.
 */
namespace EldeTia.Common.Models.Interfaces;

public interface IScriptItem
{
    string Script { get; set; }
    string Context { get; set; }
    string TargetDatabaseExpression { get; set; }

    List<string> Errors { get; }

    string FilePath { get; set; }

    void OnError(string message);
}
