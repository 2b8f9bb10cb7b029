/*
 * Resolves a template name to a template component used to generate reversal scripts.
 */
using EldeTia.Database.Model;
using EldeTia.Data.Model;
using EldeTia.Database.Provider;
using EldeTia.Database.Template;
using EldeTia.Database.Template.Model;

namespace EldeTia.Tools.Providers
{
    public interface ITemplateProvider
    {
        ITemplateComponent GetTemplateComponent(string template);
    }
}
