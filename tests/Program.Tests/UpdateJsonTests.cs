/*
 * Runs the built net48 UpdateJson.exe under Mono and checks its printed output, the
 * appsettings.json it rewrites, and whether it kills the process whose id is passed as the first
 * argument. That process is a 60-second sleep started per instance, so the tests can observe the
 * kill. The second argument is true for validation and false for update. Each instance uses its
 * own temp root for Configuration.json, the Mono registry and the API folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Program.Tests;

public class UpdateJsonTests : IDisposable
{
    readonly string root = Programs.TempFolder();
    readonly Process batchScript = Process.Start("sleep", "60");

    // Started as the install batch script starts it: from a folder two levels below Configuration.json.
    string UpdateJson(string arguments, string secret = "s3cret")
    {
        File.WriteAllText(Path.Combine(root, "Configuration.json"), $$"""{ "SecretKeyValue": "{{secret}}", "httpPortNumber": "5100", "httpsPortNumber": "5101" }""");
        var folder = Directory.CreateDirectory(Path.Combine(root, "setup", "scripts")).FullName;
        var program = Path.Combine(Programs.Output("002_UpdateJson/src/UpdateJson", "net48"), "UpdateJson.exe");
        // MONO_IOMAP lets Windows-style paths resolve on this file system. MONO_REGISTRY_PATH
        // points Mono's registry emulation into the root, so each test plants its own uninstall
        // entries.
        return Programs.Run("mono", $"{program} {arguments}", folder, ("MONO_IOMAP", "all"), ("MONO_REGISTRY_PATH", Path.Combine(root, "registry")));
    }

    [Theory]
    [InlineData("s3cret", "Valid Data", false)]
    [InlineData("", "Invalid Data in Configuration.json file", true)]
    public void ValidateKillsTheBatchScriptOnlyWhenAValueIsEmpty(string secret, string message, bool killed)
    {
        // An empty SecretKeyValue must fail validation and kill the process. "s3cret" must pass
        // and leave it running.
        Assert.Contains(message, UpdateJson($"{batchScript.Id} true", secret));
        Assert.Equal(killed, batchScript.HasExited);
    }

    [Fact]
    public void UpdateWritesSecretAndPortsIntoTheInstalledApisSettings()
    {
        var api = Directory.CreateDirectory(Path.Combine(root, "api")).FullName + "/";
        // Mono keeps each registry key as a folder holding values.xml. This plants an uninstall
        // entry whose InstallLocation is the api folder.
        var entry = Directory.CreateDirectory(Path.Combine(root, "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/{uopcpubsub-api}")).FullName;
        File.WriteAllText(Path.Combine(entry, "values.xml"), $"""
            <values>
            <value name="DisplayName" type="string">uOPCPubSub.API</value>
            <value name="InstallLocation" type="string">{api}</value>
            </values>
            """);
        File.WriteAllText(api + "appsettings.json", """{ "PubSubBridgeAPI": { "SecretKey": "old", "Issuer": "kept" }, "WebHostingSettings": { "httpPort": "5000", "httpsPort": "5001" }, "Logging": "kept" }""");

        Assert.Contains("Updated Json Data", UpdateJson($"{batchScript.Id} false"));

        // Only SecretKey and the two ports may change; Issuer and Logging must survive. DeepEquals
        // ignores formatting.
        var expected = """{ "PubSubBridgeAPI": { "SecretKey": "s3cret", "Issuer": "kept" }, "WebHostingSettings": { "httpPort": "5100", "httpsPort": "5101" }, "Logging": "kept" }""";
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), JsonNode.Parse(File.ReadAllText(api + "appsettings.json"))));
        Assert.False(batchScript.HasExited);
    }

    [Fact]
    public void UpdateKillsTheBatchScriptWhenTheApiIsNotInstalled()
    {
        // Without an uninstall entry, the update must not report success and must kill the
        // process.
        Assert.DoesNotContain("Updated Json Data", UpdateJson($"{batchScript.Id} false"));
        Assert.True(batchScript.HasExited);
    }

    [Fact]
    public void NoArgumentsIsInvalid() => Assert.Equal("Invalid", UpdateJson("").Trim());

    public void Dispose()
    {
        // Tests that expect a kill leave the process already exited.
        if (!batchScript.HasExited)
            batchScript.Kill();
        Directory.Delete(root, true);
    }
}
