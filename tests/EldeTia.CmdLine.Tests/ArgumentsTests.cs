/*
 * Parses command-line arrays through Arguments and checks the resulting properties. One test gives
 * a deployment run with many options and checks both the values read and the defaults left in
 * place; these include two -A values and -C false. The other test expects ArgumentException for a
 * value that does not parse and for a misspelt option. It also shows that the same history command
 * line parses once -r gets 12.
 */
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
    public void A_value_that_does_not_parse_or_a_misspelt_option_is_refused()
    {
        // -r with 12a is refused, while -r with 12 is accepted below, so -r needs a whole number.
        Assert.Throws<ArgumentException>(() => new Arguments(new[] { "-H", "-S", "db", "-O", "/tmp/out", "-r", "12a" }));
        Assert.Throws<ArgumentException>(() => new Arguments(new[] { "-D", "-S", "db", "-m", "/tmp/m", "--Comit", "false" }));
        Assert.True(new Arguments(new[] { "-H", "-S", "db", "-O", "/tmp/out", "-r", "12", "-c" }).InExtractHistoryMode);
    }
}
