using System.Xml.Schema;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Templates.Services;

namespace EldeTia.Client.Services;

/// <summary>
/// Hands out the component schemas embedded in the templates library.
/// </summary>
internal sealed class XmlSchemaService : IXmlSchemaService
{
    public XmlSchema DataComponentSchema => TemplateService.GetDataComponentSchema()!;

    public XmlSchema ObjectComponentSchema => TemplateService.GetObjectComponentSchema()!;
}
