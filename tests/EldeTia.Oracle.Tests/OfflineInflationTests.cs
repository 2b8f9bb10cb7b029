/*
 * Tests Oracle script generation with no database connection. Most tests build a DataTemplate and
 * a DataDocument in memory and run them through DataDocumentExpander, then check the PL/SQL text
 * it returns. The expander gets OneTemplate, which returns the same template for any name,
 * NoMicrosoft, which throws if it is used, and OracleScriptingProvider. Other tests call Oracle
 * helpers directly: statement splitting through the ScriptParts subclass, literal formatting,
 * query building, join filters and XPath blocks. The capture test runs a data scriptor over
 * CapturingRows, which records the SQL it is given instead of running it.
 */
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Templates;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Oracle.Tests;

public sealed class OfflineInflationTests
{
    /// <summary>
    /// The template has one table, SALES.ITEMS with Id 1 and ID as its primary key. The mixed-case
    /// column Name appears quoted as "Name" in the expected SQL, so its case is kept.
    /// </summary>
    private static DataTemplate Template() => new()
    {
        Name = "Items",
        Category = "Sales",
        OutputFormatString = "json",
        DeployModeString = "changeset",
        Tables =
        [
            new Table
            {
                Id = 1,
                TableName = "ITEMS",
                Schema = "SALES",
                Columns =
                [
                    new Column { Name = "ID", PrimaryKeyString = "true" },
                    new Column { Name = "Name" },
                    new Column { Name = "PRICE" }
                ]
            }
        ]
    };

    /// <summary>
    /// The document table's Id 1 matches the template table's Id. The logical types decide each
    /// literal: ID is written as a bare integer, Name as a quoted string, and PRICE as a decimal
    /// number.
    /// </summary>
    private static DataDocument Document(DataDocumentOperation operation, params JsonObject[] rows)
    {
        var table = new DataDocumentTable
        {
            Id = 1,
            Schema = "SALES",
            Name = "ITEMS",
            Columns =
            {
                ["ID"] = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = "NUMBER", Precision = 10, Scale = 0, PrimaryKey = true },
                ["Name"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = "VARCHAR2", Length = 50 },
                ["PRICE"] = new LogicalColumnType { Kind = LogicalTypeKind.Decimal, DataType = "NUMBER", Precision = 10, Scale = 2 }
            }
        };
        // Sync and Delete documents carry their rows here. The changeset test passes no rows and
        // sets Changes instead.
        table.Rows.AddRange(rows);
        var document = new DataDocument
        {
            Operation = operation,
            Category = "Sales",
            Name = "Items",
            Template = "Items.xml",
            SourceVendor = "Oracle"
        };
        document.Tables.Add(table);
        return document;
    }

    /// <summary>
    /// Prices are passed as strings, and the expected SQL shows "0.10" written as 0.10 with its
    /// trailing zero kept.
    /// </summary>
    private static JsonObject Row(int id, string name, string price) => new() { ["ID"] = id, ["Name"] = name, ["PRICE"] = price };

    private static ExpansionResult Inflate(DataDocument document) =>
        new DataDocumentExpander(new OneTemplate(Template()), new NoMicrosoft(), new OracleScriptingProvider())
            .Expand(document, new ExpansionOptions { TargetVendor = DatabaseVendor.Oracle });

    [Fact]
    public void DataDocumentInflatesToPlSqlWithoutAServer()
    {
        // A sync stages each row with an INSERT into the GTT_ITEMS table, then MERGEs into
        // SALES.ITEMS and emits a DELETE against it. The apostrophe in O'Brien is doubled to
        // 'O''Brien nut'. The whole script ends with END;.
        var result = Inflate(Document(DataDocumentOperation.Sync, Row(1, "Bolt", "0.25"), Row(2, "O'Brien nut", "0.10")));

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Contains("INSERT INTO \"GTT_ITEMS\" (\"ID\", \"Name\", \"PRICE\") VALUES (2, 'O''Brien nut', 0.10);", result.Sql);
        Assert.Contains("MERGE INTO \"SALES\".\"ITEMS\" \"TGT\"", result.Sql);
        Assert.Contains("DELETE FROM \"SALES\".\"ITEMS\" \"TGT\"", result.Sql);
        Assert.EndsWith("END;", result.Sql.TrimEnd());
    }

    [Fact]
    public void ScriptStillSplitsAfterALowerCasePrivateTableAndABeginWithAComment()
    {
        // Assert.Contains on the returned array compares whole elements, so each INSERT must come
        // out as its own part without its semicolon. The lower-case private temporary table and
        // the BEGIN followed by a line comment must not merge or break the parts around them.
        var parts = new ScriptParts().Split("create private temporary table ora$ptt_x (id number) on commit drop definition;\nINSERT INTO T VALUES (1);\nBEGIN -- fill\nNULL;\nEND;\nINSERT INTO T VALUES (2);");

        Assert.Contains("INSERT INTO T VALUES (1)", parts);
        Assert.Contains("INSERT INTO T VALUES (2)", parts);
    }

    [Fact]
    public void ADeclareSectionStaysWithItsBlock()
    {
        // The DECLARE section and its BEGIN ... END; stay together as one part, and the INSERT
        // forms the second part.
        var parts = new ScriptParts().Split("DECLARE\n  v_n NUMBER := 1;\nBEGIN\n  NULL;\nEND;\nINSERT INTO T VALUES (2);");

        Assert.Equal(2, parts.Length);
        Assert.StartsWith("DECLARE\n  v_n NUMBER := 1;\nBEGIN", parts[0]);
    }

    /// <summary>
    /// The subclass exists only to reach the protected GetScriptParts. It is constructed with
    /// "test" and does not need an open connection for splitting.
    /// </summary>
    private sealed class ScriptParts() : OracleBaseDatabaseSession("test")
    {
        public string[] Split(string script) => GetScriptParts(script);
    }

    [Fact]
    public void TableOptionsInsideThePlSqlBlockAreWrittenAsComments()
    {
        var template = Template();
        // DEFINE OFF is a table option that would be written as a SET command. Inside the PL/SQL
        // block it must appear only as the comment "-- SET DEFINE OFF;", and no line may start
        // with SET DEFINE.
        template.Tables[0].Options.Add(new Option { Name = "DEFINE", Value = "OFF" });
        var result = new DataDocumentExpander(new OneTemplate(template), new NoMicrosoft(), new OracleScriptingProvider())
            .Expand(Document(DataDocumentOperation.Sync, Row(1, "Bolt", "0.25")), new ExpansionOptions { TargetVendor = DatabaseVendor.Oracle });

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Contains("-- SET DEFINE OFF;", result.Sql);
        Assert.DoesNotContain(result.Sql.Split('\n'), line => line.TrimStart().StartsWith("SET DEFINE"));
    }

    [Fact]
    public void DeleteDocumentStagesNoRowsAndDeletesTheTargetRows()
    {
        // A Delete document writes no INSERT with the row's values, yet it still emits the DELETE
        // against SALES.ITEMS.
        var result = Inflate(Document(DataDocumentOperation.Delete, Row(1, "Bolt", "0.25")));

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.DoesNotContain("VALUES (1, 'Bolt'", result.Sql);
        Assert.Contains("DELETE FROM \"SALES\".\"ITEMS\"", result.Sql);
    }

    [Fact]
    public void ChangesetInflatesToChecksAgainstTheTarget()
    {
        var document = Document(DataDocumentOperation.Changeset);
        document.Changeset = new DataDocumentChangeset { WorkItem = "JIRA-7" };
        // The kind of each change is set by its images. After only is an insert, Before and After
        // together is an update, and Before only is a delete, which gives the counts 1, 1 and 1 in
        // the header comment.
        document.Tables[0].Changes =
        [
            new DataDocumentChange { After = Row(3, "Washer", "0.05") },
            new DataDocumentChange { Before = Row(1, "Bolt", "0.25"), After = Row(1, "Bolt", "0.30") },
            new DataDocumentChange { Before = Row(2, "Nut", "0.10") }
        ];

        var result = Inflate(document);

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Contains("Changeset : \"SALES\".\"ITEMS\" : Inserts 1 : Updates 1 : Deletes 1", result.Sql);
        // The Before image of the update is staged with an extra 'BEFORE' marker value after its
        // columns, so the target row can be checked against it.
        Assert.Contains("VALUES (1, 'Bolt', 0.25, 'BEFORE');", result.Sql);
        // Conflicts are counted in v_items_cc and raised once through RAISE_APPLICATION_ERROR with
        // code -20000, naming the table.
        Assert.Contains("RAISE_APPLICATION_ERROR(-20000, v_items_cc || ' Changeset Conflicts for Table \"SALES\".\"ITEMS\"", result.Sql);
    }

    [Fact]
    public void TransientJoinKeysAreReadFromTheReferencedColumn()
    {
        // ORDERS has a transient primary key ORDER_ID and an alternative key CODE. LINES points at
        // ORDERS through ORDER_REF, joined one-to-many to ORDER_ID.
        var template = new DataTemplate
        {
            Name = "Orders", Category = "Sales", OutputFormatString = "json", DeployModeString = "sync",
            Tables =
            [
                new Table { Id = 1, TableName = "ORDERS", Schema = "SALES", Alias = "O", Columns =
                    [new Column { Name = "ORDER_ID", PrimaryKeyString = "true", TransientString = "true" }, new Column { Name = "CODE", AlternativeKeyString = "true" }] },
                new Table { Id = 2, TableName = "LINES", Schema = "SALES", Alias = "L", Columns =
                    [new Column { Name = "LINE_ID", PrimaryKeyString = "true" }, new Column { Name = "ORDER_REF" }],
                    JoinTables = [new JoinTable { ReferenceId = 1, Relationship = Relationship.OneToMany, JoinColumns = [new JoinColumn { Column = "ORDER_REF", ReferenceColumn = "ORDER_ID" }] }] }
            ]
        };
        var number = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = "NUMBER", Precision = 10, Scale = 0 };
        var orders = new DataDocumentTable { Id = 1, Schema = "SALES", Name = "ORDERS", Columns = { ["ORDER_ID"] = number, ["CODE"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = "VARCHAR2", Length = 20 } } };
        orders.Rows.Add(new JsonObject { ["ORDER_ID"] = 7, ["CODE"] = "A1" });
        var lines = new DataDocumentTable { Id = 2, Schema = "SALES", Name = "LINES", Columns = { ["LINE_ID"] = number, ["ORDER_REF"] = number } };
        lines.Rows.Add(new JsonObject { ["LINE_ID"] = 1, ["ORDER_REF"] = 7 });
        var document = new DataDocument { Operation = DataDocumentOperation.Sync, Category = "Sales", Name = "Orders", Template = "Orders.xml", SourceVendor = "Oracle" };
        document.Tables.Add(orders);
        document.Tables.Add(lines);

        var result = new DataDocumentExpander(new OneTemplate(template), new NoMicrosoft(), new OracleScriptingProvider())
            .Expand(document, new ExpansionOptions { TargetVendor = DatabaseVendor.Oracle });

        Assert.True(result.Success, string.Join("\n", result.Errors));
        // The expected SQL reads the referenced columns "O"."ORDER_ID" and "O"."CODE" in a SELECT
        // DISTINCT whose FROM starts at the GTT_LINES staging table.
        Assert.Matches("SELECT DISTINCT \"O\".\"ORDER_ID\", \"O\".\"CODE\"\\s+FROM \"GTT_LINES\"", result.Sql);
    }

    [Fact]
    public void DatesAndTimeSpansByTypeBecomeOracleLiterals()
    {
        // A DateTime becomes TO_TIMESTAMP with a mask that ends in FF, and 6 milliseconds are
        // written as 006.
        Assert.Equal("TO_TIMESTAMP('2024/01/02 03:04:05:006', 'YYYY/MM/DD HH24:MI:SS:FF')",
            OracleGeneralScript.ToEscapedString(new DateTime(2024, 1, 2, 3, 4, 5, 6), typeof(DateTime), null!));
        // A TimeSpan becomes TO_DSINTERVAL, with the days first and then the time with seven
        // fractional digits, so 500 milliseconds become .5000000.
        Assert.Equal("TO_DSINTERVAL('1 02:03:04.5000000')",
            OracleGeneralScript.ToEscapedString(new TimeSpan(1, 2, 3, 4, 500), typeof(TimeSpan), null!));
    }

    [Fact]
    public void AColumnWithAnOverrideTypeAndADefaultIsAliasedOnceOutsideNvl()
    {
        // Table alias T; QTY has both a DataType override and a Default of "0".
        var table = new EldeTia.Templates.Database.TableDefinition("T", "SALES", new Table { Id = 1, TableName = "ITEMS",
            Columns = [new Column { Name = "ID", PrimaryKeyString = "true", DataType = "NUMBER" }, new Column { Name = "QTY", DataType = "NUMBER", Default = "0" }] },
            new EldeTia.Templates.Database.DatabaseTable());

        var sql = OracleQueryHelper.GetTableDataQuery(table, new EldeTia.Repository.Model.SqlComponent("Sales", "Items"), false);

        // The expected column puts the CAST inside NVL and writes the alias once, after NVL:
        // NVL(CAST("T"."QTY" AS NUMBER), 0) AS"QTY".
        Assert.Contains("NVL(CAST(\"T\".\"QTY\" AS NUMBER), 0) AS\"QTY\"", sql);
    }

    [Fact]
    public void FiltersOfTwoChildJoinsShareOneWhereClause()
    {
        // Builds a table under the given alias with one filter, KIND equal to the given value.
        static EldeTia.Templates.Database.TableDefinition Filtered(string alias, string value) => new(alias, "SALES",
            new Table { TableName = alias, Filters = [new FilterValue { Column = "KIND", Operator = "eq", Value = value }] }, new EldeTia.Templates.Database.DatabaseTable());
        var middle = new EldeTia.Templates.Database.TableDefinition("M", "SALES", new Table { TableName = "M",
            JoinTables = [new JoinTable { ReferenceTable = Filtered("A", "1") }, new JoinTable { ReferenceTable = Filtered("B", "2") }] }, new EldeTia.Templates.Database.DatabaseTable());
        using var writer = new SqlWriter();
        // The flag is passed by ref. The first filter written opens with WHERE and sets it, and
        // each filter after that uses AND. The flag stays true for the caller, as the last
        // assertion checks.
        var hasWhereClause = false;

        // The join passed in refers back to middle, and the expected output holds the filters of
        // middle's two child joins, A and B, in that order.
        OracleGeneralScript.WriteJoinFilter(writer, middle, new JoinTable { ReferenceTable = middle }, ref hasWhereClause);

        Assert.Equal(["WHERE \"A\".\"KIND\" = '1'", "AND \"B\".\"KIND\" = '2'"], writer.GetContentAsString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()));
        Assert.True(hasWhereClause);
    }

    [Fact]
    public void XpathWithoutChildrenOrLookupsClosesItsBlock()
    {
        using var writer = new SqlWriter();
        var index = 0;

        // This XPath has no child XPaths and no lookups. The index is passed by ref.
        OracleXPathColumnScript.WriteXpathSql(writer, "v_01_xml", new XmlColumnXpath { Select = "/Order/Line" }, 1, ref index, "SALES");

        var sql = writer.GetContentAsString();
        // Exactly one BEGIN line and one END; line are expected, so the block that was opened is
        // also closed.
        Assert.Equal(2, sql.Split('\n').Count(line => line.TrimStart().StartsWith("BEGIN") || line.TrimStart().StartsWith("END;")));
        Assert.EndsWith("END; -- Xpath \"/Order/Line\"", sql.TrimEnd());
    }

    [Fact]
    public void CaptureSplitsALookupOfMoreThanAThousandValuesIntoInListsOracleAccepts()
    {
        // The XML column BODY has one //code XPath with a lookup into CODES.CODE that uses a
        // criteria on NAME.
        var template = new DataTemplate
        {
            Name = "Docs",
            Category = "Sales",
            OutputFormatString = "json",
            Tables =
            [
                new Table
                {
                    Id = 1,
                    TableName = "DOCS",
                    Schema = "SALES",
                    Columns =
                    [
                        new Column { Name = "ID", PrimaryKeyString = "true" },
                        new Column
                        {
                            Name = "BODY",
                            XmlColumn = new XmlColumn
                            {
                                Xpaths = [new XmlColumnXpath { Select = "//code", Type = "Element", Lookups = [new Lookup { Table = "CODES", Column = "CODE", Criterias = [new Criteria { Column = "NAME" }] }] }]
                            }
                        }
                    ]
                }
            ]
        };
        var document = new DataDocument { Category = "Sales", Name = "Docs", SourceVendor = "Oracle" };
        var docs = new DataDocumentTable
        {
            Id = 1,
            Schema = "SALES",
            Name = "DOCS",
            Columns =
            {
                ["ID"] = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = "NUMBER", PrimaryKey = true },
                ["BODY"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = "XMLTYPE" }
            }
        };
        document.Tables.Add(docs);
        // The lookup schema types CODE as NUMBER, so the looked-up values appear unquoted in the
        // IN lists.
        document.LookupSchemas =
        [
            new DataDocumentSchemaTable
            {
                Schema = "SALES",
                Name = "CODES",
                Columns = [new DataDocumentSchemaColumn { Name = "CODE", DataType = "NUMBER" }, new DataDocumentSchemaColumn { Name = "NAME", DataType = "VARCHAR2", Length = 50 }]
            }
        ];
        // The single row's body holds 1001 code elements with the values 1 to 1001.
        var rows = new CapturingRows("<r>" + string.Concat(Enumerable.Range(1, 1001).Select(n => $"<code>{n}</code>")) + "</r>");
        var script = new OracleScriptingProvider().CreateDataScriptor(template, new DocumentDatabaseModelService(document));
        // RowDataSource is set before CaptureData, so both the table data and the lookup query
        // pass through CapturingRows.
        script.RowDataSource = rows;

        script.CaptureData(new EldeTia.Repository.Model.SqlComponent("Sales", "Docs"), new OfflineDbConnection(null), CancellationToken.None);

        var query = Assert.Single(rows.Queries);
        // Oracle accepts at most 1000 expressions in one IN list. The values are therefore split:
        // 1 to 1000 go in the first list, and 1001 goes in a second list joined with OR.
        Assert.Contains(", 1000) OR \"CODE\" IN (1001)", query);
    }

    /// <summary>
    /// GetTableData returns one row, ID 1 with the given body, whatever it is asked for.
    /// ExecuteQuery records the SQL and returns an empty table. The other members return null or do
    /// nothing.
    /// </summary>
    private sealed class CapturingRows(string body) : IRowDataSource
    {
        public List<string> Queries { get; } = [];

        public System.Data.DataTable GetTableData(EldeTia.Templates.Database.TableDefinition table, EldeTia.Repository.Model.ISqlComponent component, bool excludeData)
        {
            var data = new System.Data.DataTable();
            data.Columns.Add("ID", typeof(int));
            data.Columns.Add("BODY", typeof(string));
            data.Rows.Add(1, body);
            return data;
        }

        public System.Data.DataTable ExecuteQuery(string sql)
        {
            Queries.Add(sql);
            return new System.Data.DataTable();
        }

        public string ExecuteScalarString(string sql) => null!;

        public void ExecuteBuildTimeStatement(string sql)
        {
        }
    }

    private sealed class OneTemplate(DataTemplate template) : ITemplateProvider
    {
        public IEldeTiaTemplate GetTemplateComponent(string name) => template;
    }

    /// <summary>
    /// Each method throws, so a test fails loudly if the Oracle path ever asks for the Microsoft
    /// scripting provider.
    /// </summary>
    private sealed class NoMicrosoft : IMicrosoftScriptingProvider
    {
        public IScript CreateDataScriptor(DataTemplate dataTemplate, IDatabaseModelService databaseModelService) => throw new NotSupportedException();
        public IScript CreateObjectScriptor(ObjectTemplate objectTemplate) => throw new NotSupportedException();
    }
}
