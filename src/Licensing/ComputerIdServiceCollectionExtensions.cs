using System;
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.Gateways.Licensing
{
    /// <summary>
    /// Registers the <see cref="ComputerId"/> of this platform.
    /// </summary>
    public static class ComputerIdServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the <see cref="ComputerId"/> of this platform.
        /// </summary>
        public static IServiceCollection AddComputerId(this IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);

            return services.AddSingleton(sp => ComputerId.ForThisPlatform(sp.GetService<IFileSystem>() ?? new FileSystem()));
        }
    }
}
