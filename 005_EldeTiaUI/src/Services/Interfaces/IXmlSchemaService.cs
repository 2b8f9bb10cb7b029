using System.Xml.Schema;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Service for XML schemas.
    /// </summary>
    public interface IXmlSchemaService
    {
        /// <summary>
        /// Gets the data component schema.
        /// </summary>
        /// <value>The data component schema.</value>
        XmlSchema DataComponentSchema { get; }

        /// <summary>
        /// Gets the object component schema.
        /// </summary>
        /// <value>The object component schema.</value>
        XmlSchema ObjectComponentSchema { get; }
    }
}
