using System.IO.Abstractions;
using Keysight.Gateways.EggplantDefaults;
using Keysight.Gateways.Rdp;
using Keysight.Gateways.Service;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// "--settingStore Studio": connections in $HOME/GNUstep/Defaults/Eggplant.plist (HOME is a temporary folder).
/// </summary>
[Collection("Environment")]
public sealed class StudioTests : IDisposable
{
    internal const string Tutorial = "70e4cc8f-ec76-4b0b-86e0-604eef8f4895";

    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();

    public StudioTests()
    {
        this.environment.Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>The Studio store as the settings store binder builds it, for HOME set by the caller.</summary>
    internal static StudioSettingsStore Store(TempFolder temp)
    {
        var environment = new EggplantEnvironment(new FileSystem(), NullLogger<EggplantEnvironment>.Instance);
        var path = environment.EggplantDefaultsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict/></plist>\n");
        }

        return new StudioSettingsStore(
            new GatewaySettingsStoreOptions { ConfigurationDirectory = temp.Settings, UseWatcher = false, LogOptions = { LogDirectory = temp.Path("Logs") } },
            environment,
            new EggplantDefaultsReader(environment, new FileSystem(), NullLogger<EggplantDefaultsReader>.Instance, false),
            NullLogger<StudioSettingsStore>.Instance,
            NullLoggerFactory.Instance);
    }

    /// <summary>
    /// A connection added through the program is listed next to the tutorial connection, and its password is kept
    /// in the credential store (encrypted or obfuscated), not in the plist, and read back.
    /// </summary>
    [Theory]
    [InlineData("true")]
    [InlineData("false")]
    public async Task AddedConnectionKeepsItsPasswordOutOfThePlist(string encryption)
    {
        this.environment.Set("EPGW_ENCRYPTION", encryption);
        using var store = Store(this.temp);

        var added = await Cli.Run("add", "rdp", "--name", "desk", "--serverHostname", "h", "--username", "me", "--password", "s3cret!", "--domain", "D", "--settingStore", "Studio", "--settings", this.temp.Settings);
        var list = await Cli.Run("list", "--settingStore", "Studio", "--settings", this.temp.Settings);

        Assert.True(added.Code == 0, added.Error);
        Assert.Equal($"desk\trdp\n{Tutorial}\ttutorial", list.Out.Trim().ReplaceLineEndings("\n"));
        Assert.DoesNotContain("s3cret!", File.ReadAllText(Path.Combine(this.temp.Home, "GNUstep", "Defaults", "Eggplant.plist")));
        var options = (RdpOptions)store.GetConnection("desk", typeof(RdpOptions), true);
        Assert.Equal(("s3cret!", "D"), (options.Password, options.Domain));
    }

    /// <summary>The first Studio add into a home without the defaults file creates the file and saves the connection.</summary>
    [Fact]
    public async Task FirstAddCreatesTheDefaultsFile()
    {
        var added = await Cli.Run("add", "screenshot", "--name", "st1", "--imagePath", this.temp.RedPng(), "--settingStore", "Studio", "--settings", this.temp.Settings);
        var list = await Cli.Run("list", "--settingStore", "Studio", "--settings", this.temp.Settings);

        Assert.True(added.Code == 0, added.Error);
        Assert.Equal($"st1\tscreenshot\n{Tutorial}\ttutorial", list.Out.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task TutorialConnectionCannotBeDeleted()
    {
        var (code, _, error) = await Cli.Run("delete", Tutorial, "--settingStore", "Studio", "--settings", this.temp.Settings);

        Assert.Equal(-1, code);
        Assert.Contains("Unable to delete the default tutorial connection.", error);
    }
}
