using System.Net;
using System.Net.Sockets;
using EldeTia.Common.Utils;
using EldeTia.LicenseManager.Extensions;
using EldeTia.LicenseManager.Model;
using EldeTia.LicenseManager.Services;
using LicenseServer;

namespace EldeTia.LicenseManager.Tests;

public class LicenseTests {
    private static readonly string AppData;

    static LicenseTests() {
        // Every per-user folder points at a temporary home, so the tests never read or write a real licence.
        var home = Directory.CreateTempSubdirectory("eldetia-license-").FullName;
        // Both the Unix and the Windows variable names are set, so the folder lookup lands in the
        // temporary home on either platform.
        foreach (var variable in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "APPDATA", "LOCALAPPDATA" }) {
            Environment.SetEnvironmentVariable(variable, home);
        }

        AppData = PathUtils.GetApplicationDataDirectory()!;
        // Confirms the lookup really landed inside the temporary home before any test writes
        // there.
        Assert.StartsWith(home, AppData);
        // The client's logs keep this folder in place; the stored-licence lookup expects it.
        Directory.CreateDirectory(AppData);
    }

    public LicenseTests() {
        // The connection file is listed even when absent, because File.Delete does not throw for a
        // missing file.
        foreach (var file in Directory.GetFiles(AppData, "*.lkf").Append(Path.Combine(AppData, "LicenseConnectionProperties.json"))) {
            File.Delete(file);
        }
    }

    private static LicenseManagerService NewManager() => new(new LicenseConnectionService());

    private static RefusingLicenseServer StartStandIn() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new RefusingLicenseServer(port);
        server.Start();
        return server;
    }

    [Fact]
    public async Task Gates_refuse_without_a_licence() {
        LicenseDetails? verified = null;

        await NewManager().VerifyLicenseAsync(details => verified = details);

        Assert.Null(verified);
        Assert.False(License.Instance.IsLicenseValid());
        Assert.False(License.Instance.IsLicenseUsable());
        Assert.Equal(LicenseStatus.Invalid, License.Instance.Status);
        Assert.Equal(string.Empty, License.Instance.LicensedTo);
    }

    [Theory]
    [InlineData(LicenseModel.LicenseKey)]
    public void Key_entered_is_refused_and_stored_details_stay(LicenseModel model) {
        var manager = NewManager();
        manager.SaveLicenseDetails(new LicenseDetails { LicenseKey = "STORED-KEY", LicenseModel = LicenseModel.LicenseKey, UpdatedDateTime = new DateTime(2026, 1, 2, 3, 4, 5) });
        var storedFile = Directory.GetFiles(AppData, "*.lkf").Single();
        var storedContent = File.ReadAllText(storedFile);
        // The saved file does not hold the key as plain text.
        Assert.DoesNotContain("STORED-KEY", storedContent);

        var applied = manager.ApplyLicenseDetails(new LicenseDetails { LicenseKey = "ENTERED-KEY", LicenseModel = model, UpdatedDateTime = DateTime.Now });

        Assert.False(applied);
        Assert.False(License.Instance.IsLicenseValid());
        Assert.False(License.Instance.IsLicenseUsable());
        // A refused entry leaves the saved file's text unchanged and the stored key still
        // loadable.
        Assert.Equal(storedContent, File.ReadAllText(Assert.Single(Directory.GetFiles(AppData, "*.lkf"))));
        Assert.Equal("STORED-KEY", manager.LoadLicenseDetails()!.LicenseKey);
    }

    [Fact]
    public async Task Stand_in_refusal_reaches_the_error_callback() {
        using var server = StartStandIn();
        LicenseDetails? answered = null;
        Exception? error = null;

        var result = await new LicenseConnectionService().TryGetLicenseDetailsAsync(server.Url, new NetworkCredential("user", "secret"), string.Empty, 0, null!,
            details => answered = details, exception => error = exception);

        Assert.False(result);
        Assert.Null(answered);
        Assert.Equal(HttpStatusCode.Forbidden, Assert.IsType<HttpRequestException>(error).StatusCode);
    }

    [Fact]
    public async Task Refused_reverification_leaves_the_stored_server_licence_unverified() {
        using var server = StartStandIn();
        var manager = NewManager();
        // Midnight three days back: run at 15:00, this is 3 days and 15 hours ago, which the
        // licence counts as 3 days unverified.
        var updated = DateTime.Now.AddDays(-3).Date;
        manager.SaveLicenseDetails(new LicenseDetails { LicenseModel = LicenseModel.LicenseServer, UpdatedDateTime = updated });
        new LicenseConnection { LicenseServerUrl = server.Url }.SaveLicenseConnection(new NetworkCredential("user", "secret"), null);
        var connection = new LicenseConnection();
        connection.LoadLicenseConnection();
        // The credentials saved with the connection come back after a reload.
        Assert.Equal("secret", connection.GetLicenseCredentials()!.Password);

        await manager.VerifyLicenseAsync(_ => { });

        // The refused check leaves the stored update time as it was, so the server licence stays
        // unverified and is not usable.
        Assert.Equal(updated, manager.LoadLicenseDetails()!.UpdatedDateTime);
        Assert.True(License.Instance.IsServerLicense);
        Assert.Equal(3, License.Instance.DaysUnverified);
        Assert.False(License.Instance.IsLicenseUsable());
    }
}
