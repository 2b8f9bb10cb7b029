/*
 * Tests the schema helpers an XML editor relies on. A small schema with a root DataComponent, an
 * optional Deployment and a recursive TableType is compiled, and XsdParser turns it into element
 * entries keyed by XPath-like paths, each listing child elements, attribute types and enumeration
 * values. Other tests check XmlParser's caret-position queries on an unfinished document and
 * XmlFormatter's indentation.
 */
using System.Xml;
using System.Xml.Schema;
using EldeTia.Foundation.XmlHelper;

namespace EldeTia.Foundation.Tests;

public class XsdParserTests
{
    /// <summary>
    /// TableType contains an optional Table of its own type, which makes the schema recursive;
    /// Column's Type attribute is a two-value enumeration.
    /// </summary>
    private const string Xsd = """
        <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
          <xs:element name="DataComponent">
            <xs:complexType>
              <xs:sequence>
                <xs:element name="Deployment" minOccurs="0">
                  <xs:complexType><xs:attribute name="Weight" type="xs:int" /></xs:complexType>
                </xs:element>
                <xs:element name="Table" type="TableType" maxOccurs="unbounded" />
              </xs:sequence>
              <xs:attribute name="Name" type="xs:string" use="required" />
            </xs:complexType>
          </xs:element>
          <xs:complexType name="TableType">
            <xs:sequence>
              <xs:element name="Column" maxOccurs="unbounded">
                <xs:complexType>
                  <xs:attribute name="PrimaryKey" type="xs:boolean" />
                  <xs:attribute name="Type">
                    <xs:simpleType>
                      <xs:restriction base="xs:string"><xs:enumeration value="Text" /><xs:enumeration value="Number" /></xs:restriction>
                    </xs:simpleType>
                  </xs:attribute>
                </xs:complexType>
              </xs:element>
              <xs:element name="Table" type="TableType" minOccurs="0" />
            </xs:sequence>
            <xs:attribute name="DeleteEnabled" type="xs:boolean" />
          </xs:complexType>
        </xs:schema>
        """;

    /// <summary>
    /// Compiling the set before analysis resolves the named TableType reference.
    /// </summary>
    private static List<XsdElementInformation> Analyse()
    {
        var schemas = new XmlSchemaSet();
        schemas.Add(null, XmlReader.Create(new StringReader(Xsd)));
        schemas.Compile();
        return new XsdParser().AnalyseSchema(schemas);
    }

    [Fact]
    public void OffersTheChildElementsAndAttributesOfAnElement()
    {
        var elements = Analyse();

        var root = Assert.Single(elements, e => e.IsRoot);
        Assert.Equal(("DataComponent", "//DataComponent"), (root.Name, root.XPathLikeKey));
        Assert.Equal(["Deployment", "Table"], root.Elements.Select(e => e.Name));

        var table = elements.First(e => e.XPathLikeKey == "//DataComponent/Table");
        Assert.Equal("TableType", table.DataType);
        Assert.Equal(["Column", "Table"], table.Elements.Select(e => e.Name));
        // Table's only attribute is DeleteEnabled, declared xs:boolean and reported as Boolean.
        Assert.Equal("Boolean", Assert.Single(table.Attributes).DataType);

        var column = elements.First(e => e.XPathLikeKey == "//DataComponent/Table/Column");
        Assert.Equal(["Text", "Number"], column.Attributes.Single(a => a.Name == "Type").EnumValues);
    }

    [Fact]
    public void ARecursiveTypeIsExpandedOncePerBranch()
    {
        var elements = Analyse();

        // The inner Table is listed but not expanded again, so the recursion stops after one level
        // on each branch.
        var nested = elements.Single(e => e.XPathLikeKey == "//DataComponent/Table/Table");
        Assert.Empty(nested.Elements);
        Assert.DoesNotContain(elements, e => e.XPathLikeKey.EndsWith("/Table/Table/Column"));
    }

    [Fact]
    public void TheEditorsPathsLeadToTheSchemaElements()
    {
        // The fourth line holds a bare '<', leaving the document unfinished, as it would be while
        // typing.
        const string text = "<DataComponent Name=\"x\">\n  <Table>\n    <Column PrimaryKey=\"true\" />\n    <\n  </Table>\n</DataComponent>";

        // The parent path of the unfinished tag is its enclosing elements, DataComponent then
        // Table.
        var parent = XmlParser.GetParentElementPath(text);
        Assert.Equal(["DataComponent", "Table"], parent.Elements.Select(e => e.Name));

        // A caret inside Column's start tag yields the full path down to Column. Just after the
        // '>' of <Table> no start tag is active, so that path is empty.
        int caret = text.IndexOf("PrimaryKey", StringComparison.Ordinal);
        var active = XmlParser.GetActiveElementStartPath(text, caret);
        Assert.Equal(["DataComponent", "Table", "Column"], active.Elements.Select(e => e.Name));
        Assert.True(XmlParser.GetActiveElementStartPath(text, text.IndexOf("<Table>", StringComparison.Ordinal) + 7).IsEmpty);

        // IndexOf finds the '<' of </Table>, so +7 lands on its closing '>'; the same position in
        // the opening tag (+6) is not a closing element.
        int close = text.IndexOf("</Table>", StringComparison.Ordinal) + 7;
        Assert.Equal("Table", XmlParser.GetElementAtCursor(text, close));
        Assert.True(XmlParser.IsClosingElement(text, close, "Table"));
        Assert.False(XmlParser.IsClosingElement(text, text.IndexOf("<Table>", StringComparison.Ordinal) + 6, "Table"));
    }

    [Fact]
    public void FormattingKeepsTheDeclarationAndIndents()
    {
        string formatted = XmlFormatter.Execute("<?xml version=\"1.0\" encoding=\"utf-8\"?><DataComponent><Table Name=\"a\"/></DataComponent>");

        // The declaration is kept, children indent by two spaces, and the empty element gains a
        // space before '/>'; unclosed input throws.
        Assert.Equal(string.Join(Environment.NewLine, "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<DataComponent>", "  <Table Name=\"a\" />", "</DataComponent>"), formatted);
        Assert.Throws<XmlException>(() => XmlFormatter.Execute("<DataComponent>"));
    }
}
