/*
 * Exercises TemplateService on templates written to a temporary workspace's templates folder, plus
 * XSD checks of raw XML through ValidateTemplateXmlAsync. Files must be written before Initialize,
 * which sorts them into valid and invalid templates. A template that asks for a newer release than
 * the service's "3.0.0" goes to the unsupported list instead. The two XML constants cover most
 * data and object template elements, so one load checks their parsing; other tests change one spot
 * of DataXml with Replace.
 */
using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using System.Xml.Serialization;

namespace EldeTia.Templates.Tests;

public sealed class TemplateServiceTests : IDisposable
{
    private const string DataXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <DataComponent Name="Customer" Category="Reference" Database="Sales" Schema="dbo" Version="3" OutputFormat="Json" DeployMode="Changeset" IconColorLight="#F66">
          <Deployment Weight="100">
            <Script Path="post/refresh.sql" Weight="+10" />
          </Deployment>
          <Option Name="BatchSize" Value="500" />
          <SetUp BuildTime="true" DeployTime="false">SET NOCOUNT ON;</SetUp>
          <Table Id="1" Name="Customer" Alias="c" DeleteEnabled="true">
            <Column Name="CustomerId" PrimaryKey="true" />
            <Column Name="CountryId">
              <Lookup Table="Country" Schema="dbo" Column="IsoCode" Alias="co">
                <Criteria Column="CountryId" />
                <WhenNotFound Action="error"><IgnoreValue>UNKNOWN</IgnoreValue></WhenNotFound>
              </Lookup>
            </Column>
            <Filters>
              <Value Column="IsActive" Operator="=" Value="1" />
              <SubQuery Column="RegionId">SELECT RegionId FROM dbo.Region WHERE Code &lt;&gt; 'X'</SubQuery>
            </Filters>
          </Table>
          <Table Id="2" Name="CustomerAddress" Alias="ca">
            <Column Name="CustomerId" />
            <JoinTable ReferenceId="1" Relationship="ManyToOne">
              <JoinColumn Column="CustomerId" ReferenceColumn="CustomerId" />
            </JoinTable>
          </Table>
          <Reference Id="1" Variable="@CustomerId">CustomerId</Reference>
          <DynamicQuery>SELECT CustomerId FROM dbo.Customer</DynamicQuery>
        </DataComponent>
        """;

    private const string ObjectXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <ObjectComponent Name="Procedures" Category="Code" Database="Sales" Schema="dbo" Version="1">
          <Deployment Weight="200" />
          <SchemaObject Name="usp_Refresh" Type="StoredProcedure">
            <Option Name="IncludeIfNotExists" Value="true" />
          </SchemaObject>
          <Option Name="ScriptDrops" Value="false" />
        </ObjectComponent>
        """;

    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("eldetia-templates-");
    private readonly TemplateService _service = new("3.0.0");
    private readonly Workspace _workspace;
    private readonly string _templates;

    public TemplateServiceTests()
    {
        // The workspace sits at the temp root, and templates go in its templates subfolder.
        _workspace = Workspace.Create(_root, "Tests");
        _templates = Directory.CreateDirectory(Path.Combine(_root.FullName, "templates")).FullName;
    }

    public void Dispose()
    {
        _service.Dispose();
        _root.Delete(recursive: true);
    }

    private void Write(string name, string xml) => File.WriteAllText(Path.Combine(_templates, name), xml);

    [Fact]
    public async Task Workspace_templates_load_and_validate_against_their_xsd()
    {
        Write("Customer.xml", DataXml);
        Write("Procedures.xml", ObjectXml);

        // Only files written before this call are loaded.
        _service.Initialize(_workspace);

        var data = Assert.Single(_service.GetTemplates().OfType<DataTemplate>());
        Assert.True(data.IsValid);
        Assert.Equal(OutputFormat.Json, data.OutputFormat);
        Assert.Equal(DeployMode.Changeset, data.DeployMode);
        Assert.Equal(2, data.Tables.Count);
        // Columns[1] is CountryId, the column that carries the Lookup.
        var lookup = Assert.Single(data.Tables[0].Columns[1].Lookups);
        Assert.Equal("CountryId", Assert.Single(lookup.Criterias).Column);
        Assert.Equal(ValidationTypeEnum.Error, lookup.WhenNotFound.Action);
        Assert.Equal(2, data.Tables[0].Filters.Count);
        Assert.Equal(Relationship.ManyToOne, data.Tables[1].JoinTables[0].Relationship);
        Assert.Equal(["SELECT CustomerId FROM dbo.Customer"], data.DynamicQueries);
        // The three-digit color #F66 reads back as opaque ARGB 0xFFFF6666, each digit doubled and
        // alpha set to FF.
        Assert.Equal(0xFFFF6666u, _service.GetCategoryIconConfig("Reference")!.LightBackground);
        Assert.True(((ITemplateCatalog)_service).ArtifactIndex!.IsDocument(data.ComponentId!));

        var obj = Assert.Single(_service.GetTemplates().OfType<ObjectTemplate>());
        Assert.True(obj.IsValid);
        Assert.Equal("StoredProcedure", Assert.Single(obj.SchemaObjects).Type);

        // Both constants must also pass the raw XML check without a single issue, not even a
        // warning.
        foreach (var xml in new[] { DataXml, ObjectXml })
        {
            var result = await _service.ValidateTemplateXmlAsync(xml);
            Assert.True(result.IsValid, string.Join("; ", result.Issues.Select(i => i.Message)));
            Assert.Empty(result.Issues);
        }
    }

    [Fact]
    public async Task A_wrong_element_is_reported_with_its_line()
    {
        var xml = DataXml.Replace("<Option Name=\"BatchSize\" Value=\"500\" />", "<Optoin Name=\"BatchSize\" />");

        var result = await _service.ValidateTemplateXmlAsync(xml);

        Assert.False(result.IsValid);
        var issue = Assert.Single(result.Issues);
        Assert.Equal("Error", issue.Severity);
        Assert.Equal(6, issue.Line);
        Assert.Contains("Optoin", issue.Message);
    }

    [Fact]
    public async Task Content_that_is_no_component_is_refused()
    {
        // The root is neither DataComponent nor ObjectComponent, so the component type cannot be
        // detected.
        var result = await _service.ValidateTemplateXmlAsync("<Component />");

        Assert.False(result.IsValid);
        Assert.StartsWith("Could not detect component type", Assert.Single(result.Issues).Message);
    }

    [Fact]
    public void A_template_for_a_newer_release_is_listed_as_unsupported()
    {
        // MinEldeTiaVersion 99.0 is above the service's 3.0.0, so the template is left out of
        // GetTemplates and listed as unsupported with a reason.
        Write("Future.xml", DataXml.Replace("Version=\"3\"", "Version=\"3\" MinEldeTiaVersion=\"99.0\""));

        _service.Initialize(_workspace);

        Assert.Empty(_service.GetTemplates());
        var future = Assert.Single(_service.GetUnsupportedTemplates());
        Assert.Equal("Customer", future.Name);
        Assert.NotNull(future.UnsupportedReason);
    }

    [Fact]
    public void A_lookup_condition_holding_a_comment_makes_the_template_invalid()
    {
        // The When condition holds a -- comment; the template is still loaded but marked invalid.
        Write("Customer.xml", DataXml.Replace("Alias=\"co\"", "Alias=\"co\" When=\"co.Active = 1 -- live only\""));

        _service.Initialize(_workspace);

        Assert.False(Assert.Single(_service.GetTemplates()).IsValid);
    }

    [Fact]
    public void A_table_delete_enabled_in_code_is_kept_when_saved()
    {
        // Round-trips through XmlSerializer alone, so this checks the model's serialization, not
        // the service.
        var serializer = new XmlSerializer(typeof(DataTemplate));
        var text = new StringWriter();
        serializer.Serialize(text, new DataTemplate { Name = "Customer", Tables = [new Table { Id = 1, TableName = "Customer", DeleteEnabled = true }] });

        var read = (DataTemplate)serializer.Deserialize(new StringReader(text.ToString()))!;

        Assert.True(read.Tables[0].DeleteEnabled);
    }

    [Fact]
    public async Task Scaffolds_of_new_templates_validate()
    {
        // The scaffolds offered for new templates must pass the same validation as workspace
        // files.
        Assert.True((await _service.ValidateTemplateXmlAsync(_service.GetDataComponentScaffoldXml()!)).IsValid);
        Assert.True((await _service.ValidateTemplateXmlAsync(_service.GetObjectComponentScaffoldXml()!)).IsValid);
    }
}
