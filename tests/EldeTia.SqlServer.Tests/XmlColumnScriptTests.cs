/*
 * Checks that MicrosoftXPathColumnScript writes T-SQL that the ScriptDom parser accepts for an XML
 * column whose only XPath has neither child XPaths nor lookups.
 */
using EldeTia.Database;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using TSql160Parser = Microsoft.SqlServer.TransactSql.ScriptDom.TSql160Parser;

namespace EldeTia.SqlServer.Tests;

public sealed class XmlColumnScriptTests
{
    [Fact]
    public void XpathWithNeitherChildXpathsNorLookupsStillGivesAScriptThatParses()
    {
        var xml = new XmlColumn { Xpaths = [new XmlColumnXpath { Select = "/Order/Note", Type = "Element" }] };
        var table = new Table { Id = 1, TableName = "Orders", Alias = "ORD", Columns = [new Column { Name = "Body", XmlColumn = xml }] };
        var database = new DatabaseTable { TableName = "Orders" };
        database.Columns.Add(new DatabaseColumn { Name = "Body", DataType = "xml" });
        var definition = new TableDefinition("A", "dbo", table, database);
        var writer = new StringSqlWriter();

        MicrosoftXPathColumnScript.WriteXmlColumnSql(writer, definition, definition.ColumnDefinitions[0], null, 1);

        // A declaration of the @ORD table variable, named after the table alias, is put in front
        // so the text forms a complete batch.
        var sql = "DECLARE @ORD TABLE ([BODY] XML);\n" + writer.GetContentAsString();
        new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        // On failure, the message shows each parser error followed by the full SQL.
        Assert.True(errors.Count == 0, string.Join("\n", errors.Select(e => e.Message)) + "\n" + sql);
    }
}
