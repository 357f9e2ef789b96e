// Stand-in for the Quamotion iOS libraries (instruments and screen mirroring), which no registry
// serves: the service registrations the gateway program calls.
using Microsoft.Extensions.DependencyInjection;

namespace Quamotion.iOS.Instruments
{
    /// <summary>
    /// Registers the instruments services.
    /// </summary>
    public static class InstrumentsServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the instruments services.
        /// </summary>
        public static IServiceCollection AddInstruments(this IServiceCollection services) => services.AddSingleton<AppleDevices.ProcessControl>();
    }
}

namespace Quamotion.iOS.ScreenMirror
{
    /// <summary>
    /// Registers the H.264 screen mirroring services.
    /// </summary>
    public static class ValeriaActivatorFactory
    {
        /// <summary>
        /// Registers the H.264 screen mirroring services.
        /// </summary>
        public static IServiceCollection UseValeria(IServiceCollection services) => services.AddSingleton<AppleDevices.ScreenMirrorSwitch>();
    }
}
