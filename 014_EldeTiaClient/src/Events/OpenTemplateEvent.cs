/*
 * Message carrying the file path of a template to open.
 */
namespace EldeTia.Client.Events;

public class OpenTemplateEvent(string templatePath)
{
    public string TemplatePath { get; } = templatePath;
}
