/*
 * Captures an Items DataTable into a data document with DataDocumentWriter and round-trips it
 * through the serializer. DocumentRowDataSource then reads it back without a database. The test
 * checks that columns return in template order with their CLR types, that DBNull survives, that
 * the captured LicensedTo value is exposed, and that excludeData yields no rows.
 */
using System.Data;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Tests;

public sealed class OfflineRowsTests
{
    [Fact]
    public void CapturedRowsComeBackTypedFromTheirDocumentWithoutADatabase()
    {
        var template = Documents.Template();
        var component = new SqlComponent("Sales", "Items") { FileName = "Items.sql" };
        var data = new DataTable("Items");
        data.Columns.Add("Id", typeof(int));
        data.Columns.Add("Name", typeof(string));
        data.Columns.Add("Price", typeof(decimal));
        data.Rows.Add(1, "Bolt", 0.25m);
        data.Rows.Add(2, DBNull.Value, 0.10m);
        // The resolved table lists Id, Price and RowVersion but not Name; RowVersion reaches the
        // document only as a schema-only column.
        var resolved = new DatabaseTable { TableName = "Items", Schema = "dbo" };
        resolved.Columns.Add(new DatabaseColumn { Name = "Id", DataType = "int", PrimaryKey = true });
        resolved.Columns.Add(new DatabaseColumn { Name = "Price", DataType = "decimal", Precision = 10, Scale = 2 });
        resolved.Columns.Add(new DatabaseColumn { Name = "RowVersion", DataType = "timestamp" });

        var document = DataDocumentWriter.Build(template, component,
            [new CapturedTable(1, "dbo", "Items", data) { ResolvedTable = resolved }],
            "Microsoft", null, new CapturedContext { LicensedTo = "Plant 1" }, DataDocumentOperation.Sync);
        var read = DataDocumentSerializer.Deserialize(DataDocumentSerializer.Serialize(document));

        var source = new DocumentRowDataSource(read);
        var rows = source.GetTableData(new TableDefinition("AA", "dbo", template.Tables[0], resolved), component, excludeData: false);

        Assert.Equal("Plant 1", source.LicensedTo);
        // Name comes back even though the resolved table lacks it, matching the template's three
        // columns.
        Assert.Equal(["Id", "Name", "Price"], rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(decimal), rows.Columns["Price"]!.DataType);
        Assert.Equal(0.25m, rows.Rows[0]["Price"]);
        Assert.Equal(DBNull.Value, rows.Rows[1]["Name"]);
        Assert.Equal("RowVersion", Assert.Single(read.Tables[0].SchemaOnlyColumns!).Name);
        Assert.Empty(source.GetTableData(new TableDefinition("AA", "dbo", template.Tables[0], resolved), component, excludeData: true).Rows);
    }
}
