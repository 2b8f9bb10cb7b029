/*
 * Runs GenerateScripts in snapshot mode on one custom script. The script's first line carries
 * METADATA JSON and its second line starts with a lower-case --switch marker. The generated file
 * must have that line switched on: "--switch DELETE FROM Items" becomes " DELETE FROM
 * Items--SWITCH", with the statement active and the marker moved to the end in upper case.
 */
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Database.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace EldeTia.Database.Tests;

public sealed class DeploymentServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("eldetia-deploy-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void CustomScriptLineWithALowerCaseSwitchMarkerIsSwitchedOn()
    {
        var source = Path.Combine(_folder, "Fix.sql");
        File.WriteAllLines(source,
        [
            "-- METADATA {\"Custom\": true, \"Name\": \"Fix\", \"Category\": \"custom\"}",
            "--switch DELETE FROM Items"
        ]);
        var output = Path.Combine(_folder, "out");

        var service = new DeploymentService(null!, new EventAggregatorService(), null!, NullLogger<DeploymentService>.Instance);
        var items = service.GenerateScripts(output, [new ScriptItem { FilePath = source }], null!, "test",
            NullLogger.Instance, ScriptMode.Snapshot, CancellationToken.None);

        Assert.Contains(" DELETE FROM Items--SWITCH", File.ReadAllLines(Assert.Single(items).FilePath));
    }
}
