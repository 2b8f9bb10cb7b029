/*
 * Records a saved template's file path and whether it was valid.
 */
namespace EldeTia.Client.Events;

public class TemplateSavedEvent(string templateFilePath, bool isValid)
{
    public string TemplateFilePath { get; } = templateFilePath;
    public bool IsValid { get; } = isValid;
}
