/*
 * Serializes one DataTemplate to XML and writes one unrelated XML file into a temporary folder.
 * LoadTemplate must return the template with its full path and single table for the first file,
 * and null for the unrelated file and for a path that does not exist.
 */
using System.Xml.Serialization;
using EldeTia.Database.Services;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Tests;

public sealed class ComponentServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("eldetia-tpl-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TemplateFileLoadsAsItsKindAndAnythingElseAsNothing()
    {
        var path = Path.Combine(_folder, "Items.xml");
        using (var stream = File.Create(path))
            new XmlSerializer(typeof(DataTemplate)).Serialize(stream, Documents.Template());
        var other = Path.Combine(_folder, "Other.xml");
        File.WriteAllText(other, "<Settings />");

        var service = new ComponentService();
        var template = Assert.IsType<DataTemplate>(service.LoadTemplate(path));

        Assert.Equal(path, template.FullFileName);
        Assert.Equal("Items", Assert.Single(template.Tables).TableName);
        // Neither an unrecognised root element nor a missing file throws; both yield null.
        Assert.Null(service.LoadTemplate(other));
        Assert.Null(service.LoadTemplate(Path.Combine(_folder, "Missing.xml")));
    }
}
