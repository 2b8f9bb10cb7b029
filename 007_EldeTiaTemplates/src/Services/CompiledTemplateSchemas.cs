/*
 * Reads template bytes of either kind through the schema the caller's flag selects, and passes
 * each validation message to the caller's callback.
 */
using System.Xml.Schema;
using EldeTia.Common.Utils;

namespace EldeTia.Templates.Services;

/// <summary>
/// Each embedded template schema is compiled once and reused for every template read.
/// </summary>
internal static class CompiledTemplateSchemas
{
    /// <summary>
    /// Each schema is compiled on the first read of its kind, not at startup; Lazy's default mode
    /// lets only one thread compile it.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> DataComponent =
        new(() => XmlUtils.CompileSchema(TemplateService.GetDataComponentSchema()!));
    private static readonly Lazy<XmlSchemaSet> ObjectComponent =
        new(() => XmlUtils.CompileSchema(TemplateService.GetObjectComponentSchema()!));

    public static T Deserialize<T>(byte[] content, string filePath, bool isDataComponent,
        ValidationEventHandler validationCallback) =>
        XmlUtils.DeserializeFromContent<T>(content, filePath,
            (isDataComponent ? DataComponent : ObjectComponent).Value, validationCallback)!;
}
