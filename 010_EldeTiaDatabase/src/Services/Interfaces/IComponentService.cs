/*
 * Contract that loads a template from a file path.
 */
using EldeTia.Templates;

namespace EldeTia.Database.Services.Interfaces
{
    public interface IComponentService
    {
        IEldeTiaTemplate LoadTemplate(string filePath);
    }
}
