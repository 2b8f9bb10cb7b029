/*
 * Declares one lookup from a template string to its component.
 */
namespace EldeTia.Templates.Services
{
    public interface ITemplateProvider
    {
        IEldeTiaTemplate GetTemplateComponent(string template);
    }
} 
