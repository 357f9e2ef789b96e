/*
 * Checks that saved connections read back unchanged: options given to the add command come back
 * from the default store at a dotted JSON path, and options turned into variables come back from
 * the environment store.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Keysight.Gateways.Android;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The rules of the connection stores the commands rest on.
/// </summary>
public class StoreTests
{
    /// <summary>
    /// Enums serialise as their names, so Subsampling compares with the text "Chrominance420".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// An option given to "add" (nested ones too; an iOS UDID in the 25-digit form passes validation) is saved
    /// and read back by the default store.
    /// </summary>
    [Theory]
    [InlineData("ScrCpyOptions.MaxFps", "30", "add", "android", "--name", "c", "--serial", "s", "--maxFps", "30")]
    [InlineData("ClientOptions.DataCenter", "us-west-1", "add", "sauce-browser", "--name", "c", "--user", "u", "--apiKey", "k", "--dataCenter", "us-west-1")]
    [InlineData("JpegParameters.Subsampling", "Chrominance420", "add", "screenshot", "--name", "c", "--imagePath", "x.png", "--subsampling", "Chrominance420")]
    [InlineData("Udid", "00008030-001A35E22E78802E", "add", "ios", "--name", "c", "--udid", "00008030-001A35E22E78802E")]
    public async Task AddedOptionsAreReadBack(string path, string expected, params string[] args)
    {
        using var temp = new TempFolder();
        // The store built next uses the same temporary settings directory, so it reads what this
        // add wrote.
        Assert.Equal(0, (await Cli.Run([.. args, "--settings", temp.Settings])).Code);
        var store = temp.Store();
        // The short name saved with connection "c" picks the gateway, and so the options type to
        // read into.
        var gateway = Program.Gateways.Single(g => g.ShortName == store.GetGatewayName("c"));

        var options = store.GetConnection("c", gateway.OptionsType, true);

        var node = JsonSerializer.SerializeToNode(options, options.GetType(), Json);
        // Each dotted segment steps one property deeper; for example, "ScrCpyOptions.MaxFps" reads
        // node["ScrCpyOptions"]["MaxFps"].
        foreach (var part in path.Split('.'))
        {
            node = node![part];
        }

        Assert.Equal(expected, node!.ToString());
    }

    [Fact]
    public void EnvironmentStoreReadsWhatGetVariablesWrites()
    {
        var options = new AndroidOptions
        {
            GatewayName = "android",
            ConnectionName = "phone",
            Serial = "s",
            ExtensionsVersion = AndroidExtensionsVersion.v1,
            ScrCpyOptions = new() { MaxFps = 30, DisplayId = 2 },
            JpegParameters = { Subsampling = Kaponata.TurboJpeg.TJSubsamplingOption.Chrominance444 },
        };

        // DictionaryVariables serves the pairs from GetVariables in place of the process
        // environment, so the real environment is left alone.
        var store = new EnvironmentGatewaySettingsStore(new GatewaySettingsStoreOptions(), new DictionaryVariables(EnvironmentGatewaySettingsStore.GetVariables(options)));

        Assert.Equal(["phone"], store.ListConnections());
        Assert.Equal("android", store.GetGatewayName("phone"));
        // Comparing both as JSON checks every serialised property, nested ones included.
        Assert.Equal(
            JsonSerializer.Serialize(options, Json),
            JsonSerializer.Serialize(store.GetConnection("phone", typeof(AndroidOptions), true), typeof(AndroidOptions), Json));
    }
}
