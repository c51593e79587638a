/*
 * End-to-end tests that run the built Migrate_Configuration program against a uOPCPubSub.API
 * process started locally, then check the backup it leaves and the log it writes. Each test
 * instance gets its own temp root, two free ports, and an API that accepts only the secret
 * "api-secret". Migrate runs the program once per test, and Dispose kills the API and deletes the
 * root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Program.Tests;

public class MigrateConfigurationTests : IDisposable
{
    readonly string root = Programs.TempFolder();
    readonly string folder;
    readonly int httpPort = FreePort(), httpsPort = FreePort();
    readonly Process api;

    public MigrateConfigurationTests()
    {
        // The API is started with root as its working folder, so it reads its ports and secret
        // from this file. The ports must match the ones Migrate writes into Configuration.json.
        File.WriteAllText(Path.Combine(root, "appsettings.json"), $$"""{ "PubSubBridgeAPI": { "SecretKey": "api-secret" }, "WebHostingSettings": { "httpPort": "{{httpPort}}", "httpsPort": "{{httpsPort}}" } }""");
        api = Programs.Start("dotnet", Path.Combine(Programs.Output("stubs/uOPCPubSub.API", "net10.0"), "uOPCPubSub.API.dll"), root);
        // Blocks until the API prints its startup line, so the program's requests don't reach a
        // server that isn't listening yet. A null line at end of output also ends the loop.
        while (api.StandardOutput.ReadLine() is { } line && !line.Contains("Application started")) { }
        folder = Directory.CreateDirectory(Path.Combine(root, "setup", "scripts")).FullName;
    }

    static int FreePort()
    {
        // Port 0 asks the OS for any unused port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Runs a copy of the program's output folder from the working folder, two levels below Configuration.json; returns its log.
    string Migrate(string secret)
    {
        File.WriteAllText(Path.Combine(root, "Configuration.json"), $$"""{ "SecretKeyValue": "{{secret}}", "httpPortNumber": "{{httpPort}}", "httpsPortNumber": "{{httpsPort}}" }""");
        var program = Directory.CreateDirectory(Path.Combine(folder, "Migrate_Configuration")).FullName;
        // Each run gets a fresh copy of the build output, so the dated log is created beside the
        // copied dll.
        foreach (var file in Directory.GetFiles(Programs.Output("001_MigrateConfiguration/src/Migrate_Configuration", "net10.0")))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        Programs.Run("dotnet", Path.Combine(program, "Migrate_Configuration.dll"), folder);
        return File.ReadAllText(Path.Combine(program, $"MigrationConfiguration{DateTime.Now:yyyyMMdd}.log"));
    }

    [Fact]
    public void MigrationBacksUpTheWorkbookAndCommitsWithTheExternalPortAndSecret()
    {
        byte[] workbook = [0x50, 0x4B, 3, 4, 42];
        File.WriteAllBytes(Path.Combine(folder, "Configuration.xlsx"), workbook);

        var log = Migrate("api-secret");

        var backup = Assert.Single(Directory.GetFiles(Path.Combine(folder, "Backup")));
        // The backup name must carry an 8-digit date and a 6-digit time, and its bytes must equal
        // the workbook's.
        Assert.Matches(@"/Configuration_backup_\d{8}_\d{6}\.xlsx$", backup);
        Assert.Equal(workbook, File.ReadAllBytes(backup));
        Assert.Contains($"Using httpsPortNumber from external config: {httpsPort}", log);
        Assert.Contains("Token received successfully.", log);
        Assert.Contains("Commit endpoint response content: {\"status\":\"Committed\",\"name\":\"Configuration\"}", log);
        Assert.Contains("Process completed successfully.", log);
    }

    [Fact]
    public void RefusedSecretStopsBeforeTheStartCall()
    {
        // No workbook is written here, so the log reports it missing. /authenticate answers 401
        // for this secret, and the program must stop before calling /start.
        var log = Migrate("wrong-secret");

        Assert.Contains("File not exists : Configuration.xlsx", log);
        Assert.Contains("Authentication failed with status code Unauthorized", log);
        Assert.DoesNotContain("Starting GET Start Endpoint", log);
    }

    public void Dispose()
    {
        api.Kill();
        api.WaitForExit();
        Directory.Delete(root, true);
    }
}
