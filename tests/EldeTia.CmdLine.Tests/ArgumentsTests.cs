using EldeTia.CmdLine.Utils;

namespace EldeTia.CmdLine.Tests;

public class ArgumentsTests
{
    [Fact]
    public void Deployment_mode_reads_its_options_and_keeps_the_defaults()
    {
        var args = new Arguments(new[] { "-D", "-S", "127.0.0.1,1", "-d", "Sales", "-m", "/tmp/manifests", "-W", "42", "-V", "3",
            "-A", "a.mf", "b.mf", "-C", "false", "-x", "-T", "/tmp/templates", "-i", "30" });

        Assert.True(args.InDeploymentMode);
        Assert.False(args.InReverseMode || args.InGenerateMode || args.InExtractHistoryMode);
        Assert.Equal("127.0.0.1,1", args.DataSource);
        Assert.Equal("Sales", args.InitialCatalog);
        Assert.Equal("/tmp/manifests", args.ManifestDirectory);
        Assert.Equal("42", args.WorkItem);
        Assert.Equal(3, args.Version);
        Assert.Equal(new[] { "a.mf", "b.mf" }, args.Artifacts);
        Assert.False(args.Commit);
        Assert.True(args.ReversalEnabled);
        Assert.True(args.AuditEnabled);
        Assert.True(args.LogOutput);
        Assert.Equal(30, args.StatementTimeout);
        Assert.Null(args.AuditTable);
    }

    [Fact]
    public void Reverse_mode_takes_a_history_id_and_table_names()
    {
        var args = new Arguments(new[] { "--reverse", "-S", "srv", "-r", "7", "-W", "42", "-q", "AUDIT", "-e", "REV", "-y", "SUM", "-a", "false" });

        Assert.True(args.InReverseMode);
        Assert.Equal(7, args.HistoryId);
        Assert.Equal("AUDIT", args.AuditTable);
        Assert.Equal("REV", args.ReversalTable);
        Assert.Equal("SUM", args.SummaryTable);
        Assert.False(args.AuditEnabled);
        Assert.Equal(new[] { "*" }, args.Artifacts);
    }

    [Fact]
    public void Generate_mode_reads_template_query_and_format_options()
    {
        var args = new Arguments(new[] { "-G", "-S", "srv", "-k", "KEY", "-T", "/tmp/templates", "-z", "Table.*", "-O", "/tmp/out",
            "-Q", "SELECT name FROM sys.tables", "-j", "8", "-f", "/tmp/rules.json", "-n", "false", "-U", "sa", "-P", "pw" });

        Assert.True(args.InGenerateMode);
        Assert.Equal("KEY", args.LicenseKey);
        Assert.Equal("/tmp/templates", args.TemplateDirectory);
        Assert.Equal("Table.*", args.TemplateName);
        Assert.Equal("/tmp/out", args.OutputDirectory);
        Assert.Equal("SELECT name FROM sys.tables", args.DynamicQuery);
        Assert.Equal("8", args.MaxDop);
        Assert.Equal("/tmp/rules.json", args.Format);
        Assert.False(args.DeleteCheckEnabled);
        Assert.Equal("sa", args.Username);
        Assert.Equal("pw", args.Password);
    }

    [Fact]
    public void History_mode_defaults_and_case_sensitive_short_names()
    {
        // -d is the catalog and -h help: the options are case-sensitive, so neither sets a mode.
        var args = new Arguments(new[] { "-H", "-S", "srv", "-d", "Sales", "-O", "/tmp/out", "-l", "false", "-b", "-t" });

        Assert.True(args.InExtractHistoryMode);
        Assert.False(args.InDeploymentMode);
        Assert.False(args.InHelpMode);
        Assert.Equal("Sales", args.InitialCatalog);
        Assert.False(args.LogOutput);
        Assert.True(args.DebugEnabled);
        Assert.True(args.TraceEnabled);
        Assert.Equal(-1, args.HistoryId);
        Assert.Equal(string.Empty, args.WorkItem);
    }

    [Fact]
    public void A_value_that_does_not_parse_leaves_the_default()
    {
        var args = new Arguments(new[] { "-H", "-r", "latest", "-i", "soon" });

        Assert.Equal(-1, args.HistoryId);
        Assert.Equal(-1, args.StatementTimeout);
    }
}
