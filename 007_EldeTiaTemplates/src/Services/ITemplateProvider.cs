/*
 * Returns the IEldeTiaTemplate component for a given template string.
 */
namespace EldeTia.Templates.Services
{
    public interface ITemplateProvider
    {
        IEldeTiaTemplate GetTemplateComponent(string template);
    }
}
