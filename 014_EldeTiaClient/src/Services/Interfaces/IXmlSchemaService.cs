/*
 * Exposes two XmlSchema instances, one for data components and one for object components.
 */
using System.Xml.Schema;

namespace EldeTia.Client.Services.Interfaces;

public interface IXmlSchemaService
{
    XmlSchema DataComponentSchema { get; }

    XmlSchema ObjectComponentSchema { get; }
}
