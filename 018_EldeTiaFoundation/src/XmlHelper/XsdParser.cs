using System.Xml.Schema;

namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// Lists what a compiled schema allows where: every element at every place in the tree, with its
/// child elements and attributes, for completion in the template editor.
/// </summary>
public class XsdParser
{
    /// <summary>
    /// One entry per element per place, roots (the global elements) first. A type that contains
    /// itself is expanded once per branch.
    /// </summary>
    public List<XsdElementInformation> AnalyseSchema(XmlSchemaSet schemas)
    {
        var result = new List<XsdElementInformation>();
        foreach (XmlSchemaElement element in schemas.GlobalElements.Values)
            Add(element, "/", true, result, []);
        return result;
    }

    private static XsdElementInformation Add(XmlSchemaElement element, string parentKey, bool isRoot, List<XsdElementInformation> result, HashSet<XmlSchemaType> expanding)
    {
        var info = new XsdElementInformation
        {
            Name = element.QualifiedName.Name,
            DataType = TypeName(element.ElementSchemaType),
            XPathLikeKey = parentKey + "/" + element.QualifiedName.Name,
            IsRoot = isRoot
        };
        result.Add(info);

        if (element.ElementSchemaType is XmlSchemaComplexType complexType && expanding.Add(complexType))
        {
            foreach (XmlSchemaAttribute attribute in complexType.AttributeUses.Values)
                info.Attributes.Add(Attribute(attribute));
            foreach (var child in Elements(complexType.ContentTypeParticle))
                info.Elements.Add(Add(child, info.XPathLikeKey, false, result, expanding));
            expanding.Remove(complexType);
        }
        return info;
    }

    private static IEnumerable<XmlSchemaElement> Elements(XmlSchemaParticle? particle)
    {
        switch (particle)
        {
            case XmlSchemaElement element:
                yield return element;
                break;
            case XmlSchemaGroupBase group:
                foreach (XmlSchemaParticle item in group.Items)
                    foreach (var element in Elements(item))
                        yield return element;
                break;
            case XmlSchemaGroupRef groupRef:
                foreach (var element in Elements(groupRef.Particle))
                    yield return element;
                break;
        }
    }

    private static XsdAttributeInformation Attribute(XmlSchemaAttribute attribute)
    {
        var info = new XsdAttributeInformation { Name = attribute.QualifiedName.Name, DataType = TypeName(attribute.AttributeSchemaType) };
        if (attribute.AttributeSchemaType?.Content is XmlSchemaSimpleTypeRestriction restriction)
            info.EnumValues.AddRange(restriction.Facets.OfType<XmlSchemaEnumerationFacet>().Select(f => f.Value!));
        return info;
    }

    /// <summary>
    /// Simple types by their XML type code ("String", "Boolean", ...), complex types by name.
    /// </summary>
    private static string TypeName(XmlSchemaType? type) => type switch
    {
        XmlSchemaSimpleType simpleType => simpleType.TypeCode.ToString(),
        { Name: { Length: > 0 } name } => name,
        _ => "complexType"
    };
}
