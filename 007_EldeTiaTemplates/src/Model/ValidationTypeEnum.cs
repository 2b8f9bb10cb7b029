/*
 * Validation severities; Warn and Error serialize to XML as "warn" and "error".
 */
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public enum ValidationTypeEnum
    {
        None,
        [XmlEnum("warn")]
        Warn,
        [XmlEnum("error")]
        Error,
    }
}
