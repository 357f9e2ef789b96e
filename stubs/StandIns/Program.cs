// Stand-in host programs, one verb each: runscript (the test tool's runscript), sauce and appium (the Sauce Labs hosts and an
// Appium server), dai (a DAI server and its token authority), ios-device (iOS devices behind usbmuxd) and adb (adb with a device).
namespace StandIns;

/// <summary>
/// Entry point: the first argument names the stand-in host to run, the rest are its arguments.
/// </summary>
public static class Program
{
    /// <summary>
    /// Dispatches to the stand-in named by <c>args[0]</c>.
    /// </summary>
    public static int Main(string[] args)
    {
        var verb = args.Length > 0 ? args[0] : string.Empty;
        switch (verb)
        {
            case "runscript":
                return new RunscriptStandIn().Run(args[1..]);
            case "sauce": return new SauceStandIn().Run(args[1..]);
            case "appium": return new SauceStandIn(anonymous: true).Run(args[1..]);
            case "dai": return new DaiStandIn().Run(args[1..]);
            case "ios-device": return iOSDeviceStandIn.Run(args[1..]);
            case "adb": return new AdbStandIn().Run(args[1..]);
            default:
                Console.Error.WriteLine($"Unknown stand-in '{verb}'. Usage: StandIns <verb> [args...]; verbs: runscript, sauce, appium, dai, ios-device, adb");
                return 2;
        }
    }
}
