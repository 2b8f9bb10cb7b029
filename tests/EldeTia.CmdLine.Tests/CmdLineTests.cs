/*
 * Runs CmdLine.Execute in process with Console.Out captured in a string, then checks the exit code
 * and the printed text. Deployment with no key and deployment with a malformed key both end at
 * argument validation with exit code 1 and the deployment usage. A run with no mode prints every
 * mode's usage.
 */
namespace EldeTia.CmdLine.Tests;

public class CmdLineTests
{
    [Theory]
    [InlineData(null, "Error: Invalid license key, please provide the license key <k> parameter.")]
    [InlineData("NOT-A-KEY", "Error: Invalid license key.")]
    public void Deployment_stops_at_the_licence_check(string? key, string expected)
    {
        var manifests = Directory.CreateTempSubdirectory("cmdline-").FullName;
        var args = new List<string> { "-D", "-S", "127.0.0.1,1", "-m", manifests, "-W", "42" };
        if (key != null) args.AddRange(new[] { "-k", key });

        var output = Run(args.ToArray(), out var exitCode);
        Directory.Delete(manifests);

        Assert.Equal(1, exitCode);
        Assert.Contains(expected, output);
        Assert.Contains("DeploymentCmdLine: Argument Validation Failed", output);
        Assert.Contains("Deployment Mode", output);
    }

    [Fact]
    public void Without_a_mode_every_usage_is_shown_and_the_exit_code_is_one()
    {
        var output = Run(new[] { "-S", "127.0.0.1,1" }, out var exitCode);

        Assert.Equal(1, exitCode);
        Assert.Contains("Error: Mode option not specified.", output);
        Assert.Contains("Extract History Mode", output);
    }

    private static string Run(string[] args, out int exitCode)
    {
        // Console.Out is restored in finally, so an exception from Execute does not leave later
        // tests writing into this StringWriter.
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            exitCode = CmdLine.Execute(args);
        }
        finally
        {
            Console.SetOut(original);
        }

        return writer.ToString();
    }
}
